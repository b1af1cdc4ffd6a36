// App/Stocktake/ResolutionLabels.cs
// Friendly display labels for the cloud stocktake API's stored identifiers.
// The stored values stay legacy codes, so the labels are presentation-only.
// One table shared by the variance pages, the archive detail panel, and the
// cloud activity log: the API returns the raw codes in all three places.

namespace Boost.App.Stocktake;

public static class ResolutionLabels
{
    /// <summary>
    /// This label has no code mapped to it in ForOutcome, so callers use it directly.
    /// </summary>
    public const string MoveSuccessfulAdjustmentManual = "Move Successful; Adjustment Manual";

    /// <summary>
    /// Matching ignores case, but an unknown code is returned exactly as given, so new cloud codes
    /// still display rather than blanking. Null becomes an empty string.
    /// </summary>
    public static string ForResolution(string? resolution) => (resolution ?? string.Empty).ToUpperInvariant() switch
    {
        "MOVE" => "Move Inventory",
        "HANDLED-ON-PRIMARY" => "Handled on Primary",
        "MOVE-QTY" => "Move Inventory (Qty Diff)",
        "QTY-ADJ" => "Quantity Adjustment",
        "WRITE-OFF" => "Write Off",
        "FOUND-ADD-NEW-RECORD" => "Receive Found Inventory",
        // Legacy ManualAdjustment code; the cloud retired this value.
        "OTHER-ADJ" or "MANUAL" => "Manual Adjustment",
        _ => resolution ?? string.Empty
    };

    /// <summary>
    /// Unknown variance types pass through unchanged, in their original casing.
    /// </summary>
    public static string ForVarianceType(string? varianceType) => (varianceType ?? string.Empty).ToUpperInvariant() switch
    {
        "MOVE-SRC" => "Inventory Move (Expected Location)",
        "MOVE-QTY-SRC" => "Move w/ Qty Diff (Expected Location)",
        "MOVE-DEST" => "Inventory Move (Found Location)",
        "SPLIT-A" => "Split Inventory (Expected Location)",
        "SPLIT-B" => "Split Inventory (Found Location)",
        "FOUND" => "Found Inventory",
        "NOT-FOUND" => "Not-Found Inventory",
        "QTY" => "Quantity Variance",
        "OTHER" => "Other",
        _ => varianceType ?? string.Empty
    };

    /// <summary>
    /// Only these two outcome codes get labels; any other outcome, including the one
    /// MoveSuccessfulAdjustmentManual describes, is shown as the raw stored value.
    /// </summary>
    public static string ForOutcome(string? outcome) => (outcome ?? string.Empty).ToUpperInvariant() switch
    {
        "NOTPROCESSED" => "Not Processed",
        "MOVESUCCESSFULADJUSTMENTNOTPROCESSED" => "Move Successful; Adjustment Not Processed",
        _ => outcome ?? string.Empty
    };
}
