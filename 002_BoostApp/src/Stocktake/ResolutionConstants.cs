/*
 * String constants for why a resolution is blocked and for two outcome values. Each constant's
 * text matches its name exactly, so string comparisons must use that same text.
 */
namespace Boost.App.Stocktake
{
    public static class ResolutionBlockerReasons
    {
        public const string OutcomeUnknown = "OutcomeUnknown";
        public const string Processing = "Processing";
        public const string PurchaseOrderSaved = "PurchaseOrderSaved";
        public const string ZenlavoLockHeld = "ZenlavoLockHeld";
    }

    public static class ResolutionOutcomes
    {
        public const string NotProcessed = "NotProcessed";
        public const string MoveSuccessfulAdjustmentNotProcessed = "MoveSuccessfulAdjustmentNotProcessed";
    }
}
