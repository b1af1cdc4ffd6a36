/*
 * Types passed into and out of ColumnFilterEngine: a column source describing how to read each
 * row's value and optionally format it, the option and active-filter results, and the computation
 * snapshot whose counts stay internal.
 */
namespace Boost.App.Reports.Components.ColumnFilter;

public sealed class ColumnFilterSource
{
    /// <summary>
    /// Supplying displayFormatter makes the engine group values by their formatted text instead of
    /// the raw string.
    /// </summary>
    public ColumnFilterSource(string key, Func<int, object?> valueAccessor, bool includeInSearch = true, Func<object?, string>? displayFormatter = null)
    {
        Key = key;
        ValueAccessor = valueAccessor;
        IncludeInSearch = includeInSearch;
        DisplayFormatter = displayFormatter;
    }

    public string Key { get; }
    internal Func<int, object?> ValueAccessor { get; }
    internal bool IncludeInSearch { get; }
    internal Func<object?, string>? DisplayFormatter { get; }
}

/// <summary>
/// Value is the text to pass back to SetSelection. Display shows "(blank)" for empty values.
/// </summary>
public sealed record FilterOption(string Value, string Display, int Count, bool IsSelected);

public sealed record ActiveFilterSummary(string Key, IReadOnlyList<string> SelectedDisplays);

public sealed class FilterComputation
{
    internal FilterComputation(
        bool[] rowMask,
        int matchedRowCount,
        Dictionary<string, int[]> counts)
    {
        RowMask = rowMask;
        MatchedRowCount = matchedRowCount;
        Counts = counts;
    }

    /// <summary>
    /// Indexed by row. An entry is true when the row passed both the search and every selection.
    /// </summary>
    public bool[] RowMask { get; }
    public int MatchedRowCount { get; }
    internal Dictionary<string, int[]> Counts { get; }
}
