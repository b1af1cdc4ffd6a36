/*
 * Compares a starting inventory snapshot with an ending one, matching rows by item id without
 * regard to case. Each ending row that is absent from the start, or whose quantity, gross value or
 * location differs, yields one change entry, in ending-row order. Starting rows with no ending
 * match yield no entry. Totals come from sums over both full row lists, while the item counts come
 * only from the accepted codes on the committed resolutions.
 */
namespace Boost.App.Stocktake.Reporting;

public static class StocktakeComparisonBuilder
{
    public static ComparisonResult Build(
        IReadOnlyList<InventoryRow> starting,
        IReadOnlyList<InventoryRow> ending,
        IReadOnlyList<CommittedResolution> resolutions)
    {
        // Starting rows sharing an item id, including ids that differ only by case, are matched
        // by the first of those rows.
        var startByKey = starting
            .GroupBy(r => r.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var changes = new List<ComparisonChange>();

        foreach (var e in ending)
        {
            // An unmatched ending row is treated as added, with zero starting quantity and value
            // and an empty starting location.
            if (!startByKey.TryGetValue(e.ItemId, out var s))
            {
                changes.Add(new ComparisonChange
                {
                    Key = e.ItemId, ProdCode = e.ProdCode, RollItemNum = e.RollItemNum, StyleDesc = e.StyleDesc, Color = e.Color,
                    StartLocation = string.Empty, EndLocation = e.Location,
                    StartOnHand = 0m, EndOnHand = e.OnHand, StartValue = 0m, EndValue = e.GrossValue,
                    QtyDelta = e.OnHand, ValueDelta = e.GrossValue, LocationChanged = false, IsAdded = true
                });
                continue;
            }

            var qtyChanged = s.OnHand != e.OnHand;
            var valueChanged = s.GrossValue != e.GrossValue;
            // Locations that differ only by case count as unchanged, e.g. A1 versus a1.
            var locationChanged = !string.Equals(s.Location, e.Location, StringComparison.OrdinalIgnoreCase);

            // Example: a start of 10 on hand worth 50 and an end of 7 worth 35 give QtyDelta -3
            // and ValueDelta -15; a matched row with nothing changed is skipped.
            if (qtyChanged || valueChanged || locationChanged)
            {
                changes.Add(new ComparisonChange
                {
                    Key = e.ItemId, ProdCode = e.ProdCode, RollItemNum = e.RollItemNum, StyleDesc = e.StyleDesc, Color = e.Color,
                    StartLocation = s.Location, EndLocation = e.Location,
                    StartOnHand = s.OnHand, EndOnHand = e.OnHand, StartValue = s.GrossValue, EndValue = e.GrossValue,
                    QtyDelta = e.OnHand - s.OnHand, ValueDelta = e.GrossValue - s.GrossValue,
                    LocationChanged = locationChanged, IsAdded = false
                });
            }
        }

        // Sums cover every row, including duplicate-id starting rows that the key lookup ignored,
        // so totals need not equal the sum of the change deltas.
        var totals = new ComparisonTotals
        {
            StartOnHand = starting.Sum(r => r.OnHand),
            EndOnHand = ending.Sum(r => r.OnHand),
            OnHandDelta = ending.Sum(r => r.OnHand) - starting.Sum(r => r.OnHand),
            StartValue = starting.Sum(r => r.GrossValue),
            EndValue = ending.Sum(r => r.GrossValue),
            ValueDelta = ending.Sum(r => r.GrossValue) - starting.Sum(r => r.GrossValue),
            StartLineCount = starting.Count,
            EndLineCount = ending.Count,
            LineCountDelta = ending.Count - starting.Count,
            ItemsChanged = resolutions.Count(r => Eq(r.AcceptedResolution, "QTY-ADJ")),
            ItemsAdded = resolutions.Count(r => Eq(r.AcceptedResolution, "FOUND-ADD-NEW-RECORD")),
            ItemsWrittenOff = resolutions.Count(r => Eq(r.AcceptedResolution, "WRITE-OFF")),
            ItemsMoved = resolutions.Count(r => Eq(r.AcceptedResolution, "MOVE") || Eq(r.AcceptedResolution, "MOVE-QTY"))
        };

        return new ComparisonResult(changes, totals);
    }

    /// <summary>
    /// A null resolution code matches none of the literal codes.
    /// </summary>
    private static bool Eq(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
