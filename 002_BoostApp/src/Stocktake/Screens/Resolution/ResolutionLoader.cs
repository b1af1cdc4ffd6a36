/*
 * Declares the async source of the ResolutionDefaultsContext used by the resolution screen. The
 * enums group resolution rows by kind of change, bucket them by readiness, failure or submission,
 * and track whether a lock is held here, held elsewhere, lost, or could not be checked.
 */
using System.Threading.Tasks;
using Boost.App.Stocktake.Screens.Setup;

namespace Boost.App.Stocktake.Screens.Resolution
{
    /// <summary>
    /// Supplies the defaults context used by the resolution screen.
    /// </summary>
    public interface IResolutionDefaultsProvider
    {
        Task<ResolutionDefaultsContext> LoadAsync();
    }

    public enum ResolutionClassGroup
    {
        InventoryMove,
        MoveWithQtyDiff,
        SplitInventory,
        FoundInventory,
        NotFoundInventory,
        QuantityVariance,
        Other
    }

    public enum ResolutionStatusBucket
    {
        Ready,
        NotReady,
        NotRecognized,
        Failed,
        Submitted
    }

    public enum ResolutionLockState
    {
        Checking,
        Held,
        HeldElsewhere,
        Lost,
        Error
    }
}
