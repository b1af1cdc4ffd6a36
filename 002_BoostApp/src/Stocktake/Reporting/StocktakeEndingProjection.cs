using System;
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Stocktake.Reporting
{
    /// <summary>
    /// Projects a brand's ending warehouse inventory from its starting snapshot plus the last
    /// committed review action per item. Pure: no persistence, no UI. A move changes a line's
    /// location. A quantity adjustment or write-off sets the line's quantity from the variance,
    /// or from the counted quantity when there is no variance. A quantity move does both. Found
    /// items are added as their own lines only when resolved to add a new record.
    /// </summary>
    public static class StocktakeEndingProjection
    {
        /// <summary>
        /// Found-branch resolutions that put the found stock on the ending read as its own record.
        /// </summary>
        private static readonly HashSet<string> FoundResolutions =
            new(StringComparer.OrdinalIgnoreCase) { "FOUND-ADD-NEW-RECORD" };

        /// <summary>
        /// Starting rows come out in their input order, followed by qualifying found rows. An item
        /// with no committed resolution passes through unchanged, and an unrecognized resolution
        /// code does the same.
        /// </summary>
        public static IReadOnlyList<InventoryRow> Project(
            IReadOnlyList<InventoryRow> startingRows,
            IReadOnlyList<InventoryRow> foundRows,
            IReadOnlyList<CommittedResolution> resolutions)
        {
            // When an item has several resolutions, the last one in list order wins, so callers
            // must pass them oldest first. Entries with a null or empty ItemId are dropped.
            // Matching on ItemId ignores case.
            var byItem = resolutions
                .Where(r => !string.IsNullOrEmpty(r.ItemId))
                .GroupBy(r => r.ItemId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

            var projected = new List<InventoryRow>();
            foreach (var row in startingRows)
            {
                if (!byItem.TryGetValue(row.ItemId, out var res))
                {
                    projected.Add(row);
                    continue;
                }

                // Resolution codes are compared after upper-casing, so "move" and "MOVE" are
                // treated alike.
                switch (res.AcceptedResolution.ToUpperInvariant())
                {
                    case "QTY-ADJ":
                    case "WRITE-OFF":
                        projected.Add(WithQty(row, EndingQty(row, res), row.Location));
                        break;
                    case "MOVE":
                        // A move with no destination keeps the row's current location, so quantity
                        // and location both stay as they were.
                        projected.Add(row with { Location = res.DestinationLocation ?? row.Location });
                        break;
                    case "MOVE-QTY":
                        projected.Add(WithQty(row, EndingQty(row, res), res.DestinationLocation ?? row.Location));
                        break;
                    default:
                        projected.Add(row);
                        break;
                }
            }

            // Found items join the ending read only when resolved to add a new record, each as its
            // own line with the counted quantity; anything handled on the primary location adds nothing.
            foreach (var row in foundRows)
            {
                // A found row is added only if its item has a committed resolution. The same
                // dictionary serves starting and found rows, so an id that appears in both lists
                // is driven by one resolution.
                if (!byItem.TryGetValue(row.ItemId, out var res))
                    continue;
                var resolution = res.AcceptedResolution.ToUpperInvariant();
                if (resolution == "HANDLED-ON-PRIMARY"
                    || !FoundResolutions.Contains(resolution))
                    continue;
                // The found line takes the counted quantity directly, never the variance. For
                // example, counting 5 found units gives On Hand 5 on a new line marked
                // IsFoundLine.
                projected.Add(WithQty(row,
                        res.CountedQty,
                        row.Location)
                    with { IsFoundLine = true });
            }

            return projected;
        }

        /// <summary>
        /// A variance takes precedence over the counted quantity. For example, On Hand 10 with a
        /// variance of -3 ends at 7, even when the counted quantity differs.
        /// </summary>
        private static decimal EndingQty(InventoryRow row, CommittedResolution res)
            => res.VarianceQty.HasValue ? row.OnHand + res.VarianceQty.Value : res.CountedQty;

        /// <summary>Replaces location, On Hand, Available, Reserved and gross value. Reserved is kept
        /// as a positive amount and Available is On Hand less Reserved.</summary>
        private static InventoryRow WithQty(InventoryRow row, decimal countedQty, string location)
        {
            // The sign of Reserved is dropped before subtracting. For example, a count of 8 with
            // Reserved of -2 gives Reserved 2 and Available 6, and Available goes negative if the
            // count is below Reserved.
            var reserved = Math.Abs(row.Reserved);
            var available = countedQty - reserved;
            return row with
            {
                Location = location,
                OnHand = countedQty,
                Available = available,
                Reserved = reserved,
                GrossValue = decimal.Round(countedQty * row.GrossCost, 2)
            };
        }
    }
}
