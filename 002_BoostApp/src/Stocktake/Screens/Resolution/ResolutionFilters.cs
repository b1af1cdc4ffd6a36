/*
 * Sorts each resolution row into a display group by its variance type, matched ignoring case, and
 * supplies the heading text for groups and status buckets. GroupFor takes a lookup by resolution
 * id so a move-destination row can inspect its paired source row.
 */
using Boost.App.Stocktake.Screens.Resolution;

namespace Boost.App.Stocktake.Screens.Resolution;

public static class ResolutionFilters
{
    public static ResolutionClassGroup GroupFor(ResolutionData data, System.Func<string, ResolutionData?> findById)
    {
        // A null variance type becomes empty, matches none of the checks below, and so lands in
        // Other.
        var vt = data.VarianceType ?? string.Empty;
        if (Is(vt, "MOVE-DEST"))
        {
            // An empty or null pair id skips the lookup. If the lookup returns null, the row falls
            // back to a plain inventory move.
            var paired = string.IsNullOrEmpty(data.PairedResolutionId) ? null : findById(data.PairedResolutionId);
            return paired != null && Is(paired.VarianceType, "MOVE-QTY-SRC")
                ? ResolutionClassGroup.MoveWithQtyDiff
                : ResolutionClassGroup.InventoryMove;
        }

        if (Is(vt, "MOVE-SRC")) return ResolutionClassGroup.InventoryMove;
        if (Is(vt, "MOVE-QTY-SRC")) return ResolutionClassGroup.MoveWithQtyDiff;
        if (Is(vt, "SPLIT-A") || Is(vt, "SPLIT-B")) return ResolutionClassGroup.SplitInventory;
        if (Is(vt, "FOUND")) return ResolutionClassGroup.FoundInventory;
        if (Is(vt, "NOT-FOUND")) return ResolutionClassGroup.NotFoundInventory;
        if (Is(vt, "QTY")) return ResolutionClassGroup.QuantityVariance;
        return ResolutionClassGroup.Other;
    }

    public static string Label(ResolutionClassGroup group) => group switch
    {
        ResolutionClassGroup.InventoryMove => "Inventory Move",
        ResolutionClassGroup.MoveWithQtyDiff => "Move w/ Qty Diff",
        ResolutionClassGroup.SplitInventory => "Split Inventory",
        ResolutionClassGroup.FoundInventory => "Found Inventory",
        ResolutionClassGroup.NotFoundInventory => "Not-Found Inventory",
        ResolutionClassGroup.QuantityVariance => "Quantity Variance",
        _ => "Other"
    };

    /// <summary>
    /// Any bucket not listed here, including Submitted itself, is labelled "Submitted".
    /// </summary>
    public static string Label(ResolutionStatusBucket bucket) => bucket switch
    {
        ResolutionStatusBucket.Ready => "Ready",
        ResolutionStatusBucket.NotReady => "Not Ready",
        ResolutionStatusBucket.NotRecognized => "Not Recognized",
        ResolutionStatusBucket.Failed => "Failed",
        _ => "Submitted"
    };

    /// <summary>
    /// A null value simply compares unequal rather than throwing.
    /// </summary>
    private static bool Is(string value, string expected)
        => string.Equals(value, expected, System.StringComparison.OrdinalIgnoreCase);
}
