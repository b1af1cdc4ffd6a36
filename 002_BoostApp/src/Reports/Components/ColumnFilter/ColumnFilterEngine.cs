/*
 * Encodes each column's values into small integer codes once at construction, then filters rows by
 * per-column selections and a global search text and counts how many rows carry each value. The
 * setters only change per-column state: SetSelection and SetColumnEnabled edit the selections, and
 * SetSearchText rebuilds a per-code search mask. Compute reads that state in one pass over all
 * rows and returns a FilterComputation, which GetOptions then turns into dropdown entries. Counts
 * are faceted. A row that fails exactly one column's selection still counts toward that column's
 * own values, so each dropdown shows what picking another value there would add.
 */
using System.Globalization;

namespace Boost.App.Reports.Components.ColumnFilter;

public sealed class ColumnFilterEngine
{
    public const string BlankDisplay = "(blank)";

    private readonly ColumnState[] _columns;
    private readonly Dictionary<string, ColumnState> _columnsByKey;
    private readonly int _rowCount;
    private string _searchText = "";

    /// <summary>
    /// The column accessors are called once for each row from 0 to rowCount - 1 here and never
    /// again. Two sources with the same key make ToDictionary throw.
    /// </summary>
    public ColumnFilterEngine(IReadOnlyList<ColumnFilterSource> columns, int rowCount)
    {
        _rowCount = rowCount;

        _columns = columns.Select(c => BuildColumn(c, rowCount)).ToArray();
        _columnsByKey = _columns.ToDictionary(c => c.Key, StringComparer.Ordinal);
    }

    // ------ Public API ------

    public void SetColumnEnabled(string key, bool enabled)
    {
        // An unknown key throws KeyNotFoundException. Clearing the selection on disable means a
        // re-enabled column starts unfiltered. Compute ignores disabled columns anyway.
        var column = _columnsByKey[key];
        column.Enabled = enabled;
        if (!enabled) column.Selected.Clear();
    }

    /// <summary>
    /// Values are trimmed and matched ordinally against the column's distinct texts, and values not
    /// present are dropped. A null value maps to the blank entry. For formatted columns the match
    /// is against the formatted text, which is FilterOption.Value.
    /// </summary>
    public void SetSelection(string key, IReadOnlyCollection<string> selected)
    {
        var column = _columnsByKey[key];
        column.Selected.Clear();

        foreach (var value in selected)
        {
            var normalized = value?.Trim() ?? "";
            if (column.CodeByValue.TryGetValue(normalized, out var code))
                column.Selected.Add(code);
        }
    }

    public void ClearColumn(string key) => _columnsByKey[key].Selected.Clear();

    public void ClearAll()
    {
        foreach (var column in _columns) column.Selected.Clear();
    }

    /// <summary>
    /// Search is resolved per distinct code here, not per row, so Compute only has to look up an
    /// array entry for each row.
    /// </summary>
    public void SetSearchText(string? text)
    {
        _searchText = text?.Trim() ?? "";

        foreach (var column in _columns)
        {
            if (_searchText.Length == 0 || !column.IncludeInSearch)
            {
                // A null mask means this column can never make a row match the search.
                column.CodeMatchesSearch = null;
            }
            else
            {
                var mask = new bool[column.Distinct.Length];

                for (var code = 0; code < column.Distinct.Length; code++)
                    mask[code] = column.UsesDisplayText
                        ? MatchesDisplayText(column.Distinct[code], _searchText)
                        : column.Distinct[code].Contains(_searchText, StringComparison.CurrentCultureIgnoreCase);

                column.CodeMatchesSearch = mask;
            }
        }
    }

    /// <summary>
    /// Call this again after any setter, because the returned counts and mask are a snapshot.
    /// </summary>
    public FilterComputation Compute()
    {
        var enabled = _columns.Where(c => c.Enabled).ToArray();
        var selecting = enabled
            .Where(c => c.Selected.Count > 0)
            .Select(c => (Column: c, Set: new HashSet<int>(c.Selected)))
            .ToArray();
        var searching = _searchText.Length > 0;
        // The masks are aligned by index with enabled, so searchMasks[i] belongs to enabled[i].
        var searchMasks = enabled.Select(c => c.CodeMatchesSearch).ToArray();

        var rowMask = new bool[_rowCount];
        var matchedRowCount = 0;

        var counts = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var column in enabled) counts[column.Key] = new int[column.Distinct.Length];

        for (var row = 0; row < _rowCount; row++)
        {
            // Global row search.
            if (searching)
            {
                var matched = false;
                for (var i = 0; i < enabled.Length; i++)
                {
                    var mask = searchMasks[i];
                    // A row passes the search if any enabled, searchable column's value matches.
                    // If every column has a null mask, no row passes while search text is set.
                    if (mask != null && mask[enabled[i].RowCodes[row]]) { matched = true; break; }
                }
                if (!matched) continue;
            }

            // Classify against each selecting column, capping at two misses.
            int missCount = 0;
            ColumnState? single = null;

            foreach (var (candidate, set) in selecting)
            {
                if (!set.Contains(candidate.RowCodes[row]))
                {
                    missCount++;
                    if (missCount > 1) break;
                    single = candidate;
                }
            }

            if (missCount == 0)
            {
                rowMask[row] = true;
                matchedRowCount++;

                // A fully matching row counts toward every enabled column, including columns that
                // have no selection.
                foreach (var column in enabled) counts[column.Key][column.RowCodes[row]]++;
            }
            else if (missCount == 1 && single != null)
            {
                counts[single.Key][single.RowCodes[row]]++;
            }
        }

        return new FilterComputation(rowMask, matchedRowCount, counts);
    }

    /// <summary>
    /// Only codes with a nonzero count are listed, plus selected ones so a selection stays visible
    /// at zero. A column that was disabled when Compute ran has no counts and yields an empty list.
    /// The option search matches Displays, so "blank" finds the blank entry.
    /// </summary>
    public IReadOnlyList<FilterOption> GetOptions(string key, FilterComputation computation, string? optionSearch = null)
    {
        var column = _columnsByKey[key];
        if (!computation.Counts.TryGetValue(key, out var counts))
            return Array.Empty<FilterOption>();

        var filter = optionSearch?.Trim();
        var options = new List<FilterOption>();

        for (var code = 0; code < column.Distinct.Length; code++)
        {
            var isSelected = column.Selected.Contains(code);
            if (counts[code] == 0 && !isSelected) continue;

            if (!string.IsNullOrEmpty(filter)
                && !column.Displays[code].Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                continue;

            options.Add(new FilterOption(column.Distinct[code], column.Displays[code], counts[code], isSelected));
        }

        return options;
    }

    public IReadOnlyList<ActiveFilterSummary> GetActiveFilters()
    {
        var active = new List<ActiveFilterSummary>();

        foreach (var column in _columns)
        {
            if (!column.Enabled || column.Selected.Count == 0) continue;

            var displays = new List<string>();
            // Labels come out in sorted code order, not in the order they were selected.
            for (var code = 0; code < column.Distinct.Length; code++)
                if (column.Selected.Contains(code)) displays.Add(column.Displays[code]);

            active.Add(new ActiveFilterSummary(column.Key, displays));
        }

        return active;
    }

    // ------ Column construction ------

    private sealed class ColumnState
    {
        public required string Key { get; init; }
        public required string[] Distinct { get; init; }
        public required string[] Displays { get; init; }
        public required int[] RowCodes { get; init; }
        public required Dictionary<string, int> CodeByValue { get; init; }
        public bool IncludeInSearch { get; init; } = true;

        /// <summary>True when <see cref="Distinct"/> holds formatted display text.</summary>
        public bool UsesDisplayText { get; init; }

        public HashSet<int> Selected { get; } = new();
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Indexed by code and set only by SetSearchText.
        /// </summary>
        public bool[]? CodeMatchesSearch { get; set; }
    }

    /// <summary>
    /// Example with "," as separator: display "1,234,567" and search "1234" fail the direct check.
    /// With separators stripped, "1234567" contains "1234", so it matches.
    /// </summary>
    private static bool MatchesDisplayText(string display, string search)
    {
        if (display.Contains(search, StringComparison.CurrentCultureIgnoreCase)) return true;

        // Users type plain digits, but the display may use the culture's grouped separators.
        var groupSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        if (groupSeparator.Length == 0) return false;

        var digits = search.Replace(groupSeparator, "");
        return digits.Length > 0 && display.Replace(groupSeparator, "").Contains(digits, StringComparison.CurrentCultureIgnoreCase);
    }

    // Distinct entries are keyed on the *formatted display text*, not the raw value — otherwise values
    // that differ only in raw format (date-times with different seconds) would each get a row here with
    // an identical displayed label. The first non-blank raw value of each text drives ordering.
    private static ColumnState BuildDisplayTextColumn(ColumnFilterSource source, int rowCount)
    {
        var format = source.DisplayFormatter!;

        // The first pass gives each text a provisional index in first-seen order. Codes are
        // reassigned after sorting.
        var textIndexByText = new Dictionary<string, int>(StringComparer.Ordinal);
        var rowTextIndex = new int[rowCount];
        var texts = new List<string>();
        var sortKeys = new List<object?>();

        for (var row = 0; row < rowCount; row++)
        {
            var raw = source.ValueAccessor(row);
            var text = FormatOrRaw(format, raw);

            if (!textIndexByText.TryGetValue(text, out var textIndex))
            {
                textIndex = texts.Count;
                textIndexByText.Add(text, textIndex);
                texts.Add(text);
                sortKeys.Add(null);
            }

            // Only the first non-null, non-DBNull raw value becomes the sort key, so a text
            // produced only from nulls keeps a null key.
            if (sortKeys[textIndex] == null && raw is not null && raw is not DBNull)
                sortKeys[textIndex] = raw;

            rowTextIndex[row] = textIndex;
        }

        // Blank text comes first, then texts sorted by raw value, then by text as a tiebreaker.
        // Dates formatted "02/01" and "01/15" therefore sort chronologically.
        var ordered = Enumerable
            .Range(0, texts.Count)
            .OrderBy(i => texts[i].Length != 0 ? 1 : 0)
            .ThenBy(i => sortKeys[i], Comparer<object?>.Create(CompareRawValues))
            .ThenBy(i => texts[i], StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        var distinct = new string[ordered.Length];
        var displays = new string[ordered.Length];
        var codeByValue = new Dictionary<string, int>(StringComparer.Ordinal);
        // This is the inverse of ordered: it maps a provisional index to its final code, and the
        // loop below uses it to rewrite each row's code.
        var ordinalOfTextIndex = new int[ordered.Length];

        for (var ordinal = 0; ordinal < ordered.Length; ordinal++)
        {
            distinct[ordinal] = texts[ordered[ordinal]];
            displays[ordinal] = distinct[ordinal].Length == 0 ? BlankDisplay : distinct[ordinal];
            codeByValue.Add(distinct[ordinal], ordinal);
            ordinalOfTextIndex[ordered[ordinal]] = ordinal;
        }

        for (var row = 0; row < rowCount; row++)
            rowTextIndex[row] = ordinalOfTextIndex[rowTextIndex[row]];

        return new ColumnState
        {
            Key = source.Key,
            Distinct = distinct,
            Displays = displays,
            RowCodes = rowTextIndex,
            CodeByValue = codeByValue,
            IncludeInSearch = source.IncludeInSearch,
            UsesDisplayText = true
        };
    }

    // A throwing formatter degrades to the normalized raw value rather than failing column construction.
    private static string FormatOrRaw(Func<object?, string> format, object? raw)
    {
        // A null formatter result becomes the blank entry.
        try { return (format(raw) ?? "").Trim(); }
        catch (Exception) { return Normalize(raw); }
    }

    // For non-string raw values: relational, so DateTime ordering, not lexicographic.
    private static int CompareRawValues(object? a, object? b)
    {
        // Null sorts before any value.
        if (a is null) return b is null ? 0 : -1;
        if (b is null) return 1;

        if (a.GetType() == b.GetType() && a is IComparable comparable)
            return comparable.CompareTo(b);

        // Mixed numeric types compare as doubles: int 2 against decimal 1.5 gives 2.0 > 1.5.
        // Anything else falls back to culture string comparison.
        if (IsNumeric(a) && IsNumeric(b))
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));

        return string.Compare(
            Convert.ToString(a, CultureInfo.CurrentCulture),
            Convert.ToString(b, CultureInfo.CurrentCulture),
            StringComparison.CurrentCultureIgnoreCase);
    }

    private static bool IsNumeric(object value) => value
        is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>
    /// Without a formatter, each distinct normalized string is its own entry.
    /// </summary>
    private static ColumnState BuildColumn(ColumnFilterSource source, int rowCount)
    {
        if (source.DisplayFormatter != null)
            return BuildDisplayTextColumn(source, rowCount);

        var codeByValue = new Dictionary<string, int>(StringComparer.Ordinal);
        var rowCodes = new int[rowCount];
        var values = new List<string>();

        for (var row = 0; row < rowCount; row++)
        {
            var value = Normalize(source.ValueAccessor(row));

            // Codes are first assigned in first-seen order and renumbered after sorting.
            if (!codeByValue.TryGetValue(value, out var code))
            {
                code = values.Count;
                codeByValue.Add(value, code);
                values.Add(value);
            }

            rowCodes[row] = code;
        }

        // Blank first, then culture-aware case-insensitive order.
        var distinct = values
            .OrderBy(v => v.Length != 0 ? 1 : 0)
            .ThenBy(v => v, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // remap gives each value its sorted code and also serves as CodeByValue.
        var remap = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < distinct.Length; i++) remap[distinct[i]] = i;

        var orderedCodes = new int[values.Count];
        // Example: values seen in the order "b", "", "A" get codes 0, 1, 2. After sorting to "",
        // "A", "b", orderedCodes is [2, 0, 1], and each row's code is rewritten through it.
        for (var i = 0; i < values.Count; i++) orderedCodes[i] = remap[values[i]];
        for (var row = 0; row < rowCount; row++) rowCodes[row] = orderedCodes[rowCodes[row]];

        return new ColumnState
        {
            Key = source.Key,
            Distinct = distinct,
            Displays = distinct.Select(v => v.Length == 0 ? BlankDisplay : v).ToArray(),
            RowCodes = rowCodes,
            CodeByValue = remap,
            IncludeInSearch = source.IncludeInSearch
        };
    }

    /// <summary>
    /// Null, DBNull, empty and whitespace-only values all collapse to "", so they share one blank
    /// entry.
    /// </summary>
    private static string Normalize(object? value)
    {
        if (value is null or DBNull) return "";
        return Convert.ToString(value, CultureInfo.CurrentCulture)?.Trim() ?? "";
    }
}
