/*
 * Records carry the result of a stocktake comparison: one entry per item whose ending state is new
 * or differs from its starting state, plus aggregate totals, bundled together in a result record.
 */
namespace Boost.App.Stocktake.Reporting;

public sealed record ComparisonChange
{
    public string Key { get; init; } = string.Empty;
    public string ProdCode { get; init; } = string.Empty;
    public string RollItemNum { get; init; } = string.Empty;
    public string StyleDesc { get; init; } = string.Empty;
    public string Color { get; init; } = string.Empty;
    public string StartLocation { get; init; } = string.Empty;
    public string EndLocation { get; init; } = string.Empty;
    public decimal StartOnHand { get; init; }
    public decimal EndOnHand { get; init; }
    public decimal StartValue { get; init; }
    public decimal EndValue { get; init; }
    /// <summary>
    /// End minus start; for an added item the start is zero, so this equals the ending figure.
    /// </summary>
    public decimal QtyDelta { get; init; }
    public decimal ValueDelta { get; init; }
    /// <summary>
    /// Ignores case differences and is always false when IsAdded is true.
    /// </summary>
    public bool LocationChanged { get; init; }
    public bool IsAdded { get; init; }
}

public sealed record ComparisonTotals
{
    public decimal StartOnHand { get; init; }
    public decimal EndOnHand { get; init; }
    public decimal OnHandDelta { get; init; }
    public decimal StartValue { get; init; }
    public decimal EndValue { get; init; }
    public decimal ValueDelta { get; init; }
    /// <summary>
    /// Counts rows, not distinct items, so repeated item ids each count.
    /// </summary>
    public int StartLineCount { get; init; }
    public int EndLineCount { get; init; }
    public int LineCountDelta { get; init; }
    public int ItemsChanged { get; init; }
    public int ItemsAdded { get; init; }
    public int ItemsWrittenOff { get; init; }
    public int ItemsMoved { get; init; }
}

public sealed record ComparisonResult(IReadOnlyList<ComparisonChange> Changes, ComparisonTotals Totals);
