/*
 * Keeps a set of selected values for each filterable grid column and for any added row-level
 * filters, plus a trimmed search text. It pushes this state into a ColumnFilterEngine built from
 * the current source table and copies the matching source rows into a cloned table that the grid
 * displays. Selection changes from the bar, popup option toggles, column visibility watchers and
 * the SearchText setter all go through RequestRecompute. RequestRecompute coalesces requests while
 * a compute is running. Nothing filters and no popup opens until SetSource has created an engine
 * and a first computation has been applied. Popups close whenever the grid scrolls, a column is
 * reordered or a column's width changes.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Reports.Components.ColumnFilter;

/// <summary>
///   Wires a DataGrid to the shared filter UI. The grid's ItemsSource becomes a filtered copy that
///   the coordinator maintains. Recomputation runs off the UI thread.
/// </summary>
public sealed class ColumnFilterCoordinator : IDisposable
{
    // A click on the same button right after its popup closed (the click that dismissed it) is
    // swallowed here rather than reopening the popup.
    private const long ReopenGuardMs = 250;

    /// <summary>
    /// One registered button per key; a later registration replaces the earlier one. Used to
    /// refresh IsFilterActive after each computation and IsChecked when a popup closes.
    /// </summary>
    private readonly Dictionary<string, ColumnFilterButton> _buttons = new(StringComparer.Ordinal);
    private readonly ColumnFilterBar _bar;
    private readonly System.Windows.Controls.DataGrid _grid;
    /// <summary>
    /// Column header text, or the label of an added filter; LabelFor falls back to the key itself
    /// when no label exists.
    /// </summary>
    private readonly Dictionary<string, string> _labels = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty set means the key has no active filter. Only keys created in the constructor or
    /// AddSyntheticFilter exist here, and the public methods silently ignore any other key.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _selections = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in two forms: the list feeds SetSource and SyncEngineState, and the key set lets
    /// UpdateChips leave these filters out.
    /// </summary>
    private readonly List<(string Key, string Label, Func<DataRow, object?> Selector)> _syntheticFilters = new();
    private readonly HashSet<string> _syntheticKeys = new(StringComparer.Ordinal);

    // Column visibility and width have no change events, so observe them through the DP itself
    // (DependencyPropertyDescriptor); the handlers are removed again in Dispose.
    private readonly List<(DataGridColumn Column, string Key,
        DependencyPropertyDescriptor VisibilityWatcher, EventHandler VisibilityHandler,
        DependencyPropertyDescriptor WidthWatcher, EventHandler WidthHandler)> _watchedColumns = new();
    /// <summary>
    /// _computing and _pendingCompute together ensure only one compute loop runs at a time;
    /// requests made during a run just set _pendingCompute.
    /// </summary>
    private bool _computing;
    private bool _disposed;
    private ColumnFilterEngine? _engine;
    private DataTable? _filtered;
    /// <summary>
    /// Null after SetSource until the first computation is applied; ToggleFilterPopup and
    /// GetOptionItems do nothing without it.
    /// </summary>
    private FilterComputation? _lastComputation;
    /// <summary>
    /// Key and tick count of the last popup close, read by the reopen guard in ToggleFilterPopup.
    /// </summary>
    private string? _lastClosedKey;
    private long _lastClosedTicks;
    private bool _pendingCompute;
    private string _searchText = "";
    private DataTable? _source;

    public ColumnFilterCoordinator(System.Windows.Controls.DataGrid grid, ColumnFilterBar bar)
    {
        _grid = grid;
        _bar = bar;
        // Registers this coordinator on the grid through ColumnFilterHost; Dispose sets it back to
        // null.
        ColumnFilterHost.SetCoordinator(grid, this);
        bar.Attach(this);

        // Layout changes invalidate the popup: close on scroll and on column reorder.
        // Column resize is handled per-column via the ActualWidth descriptor below.
        _grid.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnGridScrollChanged));
        _grid.ColumnReordered += OnColumnReordered;

        // A column's SortMemberPath is its filter key, and SetSource later matches that key
        // against the source table's column names.
        foreach (DataGridColumn column in grid.Columns)
        {
            string key = column.SortMemberPath;
            if (string.IsNullOrEmpty(key))
            {
                continue;                // column can't be filtered
            }

            // Falls back to the key when the column has no header.
            _labels[key] = column.Header?.ToString() ?? key;
            _selections[key] = new HashSet<string>(StringComparer.Ordinal);

            DataGridColumn col = column;
            string colKey = key;
            var visibilityWatcher = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.VisibilityProperty, column.GetType());
            // The handler delegates are stored in _watchedColumns so Dispose can remove exactly
            // these instances.
            EventHandler visibilityHandler = (_, _) => OnColumnVisibilityChanged(col, colKey);
            visibilityWatcher.AddValueChanged(column, visibilityHandler);
            var widthWatcher = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.ActualWidthProperty, column.GetType());
            // Any change to the column's actual width closes the open popup, whichever column it
            // belongs to.
            EventHandler widthHandler = (_, _) => _bar.ClosePopup();
            widthWatcher.AddValueChanged(column, widthHandler);

            _watchedColumns.Add((column, key, visibilityWatcher, visibilityHandler, widthWatcher, widthHandler));
        }
    }

    /// <summary>
    /// Null before the first SetSource and after Dispose.
    /// </summary>
    public System.Data.DataTable FilteredTable => _filtered!;

    public int MatchedRowCount { get; private set; }

    /// <summary>
    ///   True when grid cells present values through the display format (displayed strings).
    ///   UseDisplayText routes <see cref="SetSource" /> option extraction through
    ///   <see cref="ColumnDisplayFormatter" />. Default false (raw DataRow values).
    /// </summary>
    public bool UseDisplayText { get; set; }

    /// <summary>
    /// Zero until SetSource has been called.
    /// </summary>
    public int TotalRowCount => _source?.Rows.Count ?? 0;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Because the value is trimmed before comparing, setting "abc " when the text is
            // already "abc" triggers no recompute.
            string trimmed = value.Trim();
            if (_searchText == trimmed)
            {
                return;
            }

            _searchText = trimmed;
            RequestRecompute();
        }
    }

    public event EventHandler? FiltersChanged;

    public event EventHandler<Exception>? ComputeFailed;

    public void Dispose()
    {
        // Makes Dispose idempotent. The flag also stops visibility callbacks, RequestRecompute and
        // any compute loop that is still awaiting.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _bar.ClosePopup();
        _bar.Detach();
        foreach ((DataGridColumn column, _, DependencyPropertyDescriptor visWatcher,
            EventHandler visHandler, DependencyPropertyDescriptor widthWatcher, EventHandler widthHandler)
            in _watchedColumns)
        {
            visWatcher.RemoveValueChanged(column, visHandler);
            widthWatcher.RemoveValueChanged(column, widthHandler);
        }

        _watchedColumns.Clear();
        _grid.RemoveHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnGridScrollChanged));
        _grid.ColumnReordered -= OnColumnReordered;
        ColumnFilterHost.SetCoordinator(_grid, null);

        _buttons.Clear();
        _engine = null;
        _lastComputation = null;
        _source = null;
        // Disposes the filtered table the grid is bound to; the grid's ItemsSource is not reset
        // here.
        _filtered?.Dispose();
        _filtered = null;
    }

    /// <summary>
    ///   Append a computed, non-selectable filter (e.g. a header search). It participates in the
    ///   filter group like any column, but has no chip, column picker entry or filter button of
    ///   its own. Must be called before <see cref="SetSource" />.
    /// </summary>
    public void AddSyntheticFilter(string key, string label, Func<DataRow, object?> valueSelector)
    {
        // SetSource builds engine sources from this list, so a filter added later is not in the
        // current engine until the next SetSource.
        _syntheticFilters.Add((key, label, valueSelector));
        _syntheticKeys.Add(key);
        _labels[key] = label;
        _selections[key] = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    ///   Adopt a new source table: a filtered copy becomes the grid's ItemsSource, all
    ///   selections reset, and the filtered grid recomputes. Data refreshes call this too.
    /// </summary>
    public void SetSource(DataTable source)
    {
        // The open popup lists options from the old data, so it is closed first.
        _bar.ClosePopup();

        _source = source;

        // Sets are emptied rather than removed, so every key stays valid.
        foreach (HashSet<string> selection in _selections.Values)
        {
            selection.Clear();
        }

        var sources = new List<ColumnFilterSource>();
        // Only keyed columns that also exist in the new table get a source. Each source reads a
        // cell by row index on demand instead of copying the column.
        foreach ((DataGridColumn column, string key, _, _, _, _) in _watchedColumns)
        {
            if (!source.Columns.Contains(key))
            {
                continue;
            }

            // The formatter is chosen here, so a change to UseDisplayText only takes effect at the
            // next SetSource.
            Func<object?, string>? formatter = UseDisplayText ? ColumnDisplayFormatter.FromColumn(column) : null;
            sources.Add(new ColumnFilterSource(key,
                rIndex => source.Rows[rIndex][key],
                true,
                formatter));
        }

        // Synthetic filters (header search) read the whole row; they need no column support.
        foreach ((string Key, string Label, Func<DataRow, object?> Selector) syntheticFilter in _syntheticFilters)
        {
            string key = syntheticFilter.Key;
            Func<DataRow, object?> selector = syntheticFilter.Selector;
            sources.Add(new ColumnFilterSource(key, rIndex => selector(source.Rows[rIndex]),
                false, null));
        }

        // A new engine replaces the old one; a compute loop still running against the old engine
        // notices this and runs again.
        _engine = new ColumnFilterEngine(sources, source.Rows.Count);
        _lastComputation = null;

        _filtered?.Dispose();
        // Clone copies only the schema; ApplyComputation fills in the rows.
        _filtered = source.Clone();
        _grid.ItemsSource = _filtered.DefaultView;
        RequestRecompute();
    }

    /// <summary>
    /// Replaces the whole selection for the key. An empty collection clears the filter, and an
    /// unknown key is ignored without recomputing.
    /// </summary>
    public void SetFilter(string key, IReadOnlyCollection<string> values)
    {
        if (!_selections.TryGetValue(key, out HashSet<string>? selection))
        {
            return;
        }

        selection.Clear();
        foreach (string value in values)
        {
            selection.Add(value);
        }

        RequestRecompute();
    }

    public bool HasActiveFilter(string key)
    {
        return _selections.TryGetValue(key, out HashSet<string>? selection) && selection.Count > 0;
    }

    public void ClearColumn(string key)
    {
        // Skips the recompute when there is nothing to clear.
        if (!_selections.TryGetValue(key, out HashSet<string>? selection) || selection.Count == 0)
        {
            return;
        }

        selection.Clear();
        RequestRecompute();
    }

    public void ClearAll()
    {
        // Every set is cleared, but a recompute is requested only if at least one set was
        // non-empty.
        bool anySelection = false;
        foreach (HashSet<string> selection in _selections.Values)
        {
            anySelection |= selection.Count > 0;
            selection.Clear();
        }

        if (anySelection)
        {
            RequestRecompute();
        }
    }

    /// <summary>
    ///   Build a short text summary of the search text and the active filters.
    /// </summary>
    public string BuildFilterSummary()
    {
        var parts = new List<string>();
        // For search "abc" and one filter labelled Region with East and West selected, the result
        // is "Search: abc\nRegion: East, West". Unlike the chips, this summary also includes added
        // filters.
        if (_searchText.Length > 0)
        {
            parts.Add($"Search: {_searchText}");
        }

        if (_engine != null)
        {
            IReadOnlyList<ActiveFilterSummary> filters = _engine.GetActiveFilters();
            foreach (ActiveFilterSummary filter in filters)
            {
                parts.Add($"{LabelFor(filter.Key)}: {string.Join(", ", filter.SelectedDisplays)}");
            }
        }

        return string.Join("\n", parts);
    }

    internal void RegisterButton(string key, ColumnFilterButton button)
    {
        _buttons[key] = button;
        button.IsFilterActive = HasActiveFilter(key);
        // The button starts checked only if the popup for its key is open right now.
        button.IsChecked = _bar.OpenKey == key;
    }

    internal void UnregisterButton(string key, ColumnFilterButton button)
    {
        // Removes the entry only if it is still this button, so an old button unregistering cannot
        // drop its replacement.
        if (_buttons.TryGetValue(key, out ColumnFilterButton? registered) && ReferenceEquals(registered, button))
        {
            _buttons.Remove(key);
        }
    }

    internal void ToggleFilterPopup(string key, ColumnFilterButton button)
    {
        // Popups cannot open until a computation exists to supply their options.
        if (_disposed || _engine == null || _lastComputation == null)
        {
            return;
        }

        if (_bar.OpenKey == key)
        {
            _bar.ClosePopup();
            return;
        }

        // Example: the popup for a key closed at tick 1000 and the button is clicked at 1100.
        // Since 100 < 250 the click is swallowed, and the guard is cleared so the next click
        // opens. A click at 1300 (300 ≥ 250) opens the popup directly.
        if (key == _lastClosedKey && Environment.TickCount64 - _lastClosedTicks < ReopenGuardMs)
        {
            _lastClosedKey = null;
            return;
        }

        _bar.OpenPopup(key, LabelFor(key), button);
    }

    internal IReadOnlyList<FilterOptionItem> GetOptionItems(string key, string optionSearch)
    {
        if (_engine == null || _lastComputation == null)
        {
            return Array.Empty<FilterOptionItem>();
        }

        // Options come from the last applied computation, so they reflect the previous state until
        // a pending recompute finishes.
        return _engine.GetOptions(key, _lastComputation, optionSearch)
            .Select(option => new FilterOptionItem(option.Value, option.Display, option.Count, option.IsSelected))
            .ToList();
    }

    internal string GetSelectionSummary(string key)
    {
        int selectedCount = _selections.TryGetValue(key, out HashSet<string>? selection) ? selection.Count : 0;
        if (selectedCount == 0)
        {
            return "Showing all values";
        }

        // For example, "3 of 12 selected". The option count is 0 when no computation exists yet.
        int optionCount = _engine != null && _lastComputation != null
            ? _engine.GetOptions(key, _lastComputation, null).Count
            : 0;
        return $"{selectedCount} of {optionCount} selected";
    }

    internal void OnOptionToggled(string key, string value, bool isSelected)
    {
        if (!_selections.TryGetValue(key, out HashSet<string>? selection))
        {
            return;
        }

        if (isSelected)
        {
            selection.Add(value);
        }
        else
        {
            selection.Remove(value);
        }

        // Each toggle requests a recompute; quick successive toggles are merged by
        // RequestRecompute.
        RequestRecompute();
    }

    internal void OnBulkSelect(string key, IReadOnlyList<string> values, bool select)
    {
        if (!_selections.TryGetValue(key, out HashSet<string>? selection))
        {
            return;
        }

        foreach (string value in values)
        {
            if (select)
            {
                selection.Add(value);
            }
            else
            {
                selection.Remove(value);
            }
        }

        // Applies every value first, then requests a single recompute.
        RequestRecompute();
    }

    internal void OnPopupClosed(string key)
    {
        // Recorded for the reopen guard in ToggleFilterPopup.
        _lastClosedKey = key;
        _lastClosedTicks = Environment.TickCount64;
        if (_buttons.TryGetValue(key, out ColumnFilterButton? button))
        {
            button.IsChecked = false;
        }
    }

    private void OnGridScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged also reports extent and viewport changes; only a real change in scroll
        // offset closes the popup.
        if (e.HorizontalChange != 0 || e.VerticalChange != 0)
        {
            _bar.ClosePopup();
        }
    }

    private void OnColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        _bar.ClosePopup();
    }

    private void OnColumnVisibilityChanged(DataGridColumn column, string key)
    {
        if (_disposed)
        {
            return;
        }

        // Hiding a column clears its selection, so a column shown again starts unfiltered.
        // SyncEngineState then disables the hidden column in the engine.
        if (column.Visibility != Visibility.Visible)
        {
            if (_bar.OpenKey == key)
            {
                _bar.ClosePopup();
            }

            _selections[key].Clear();
        }

        RequestRecompute();
    }

    private void RequestRecompute()
    {
        if (_disposed || _engine == null)
        {
            return;
        }

        if (_computing)
        {
            _pendingCompute = true;
            return;
        }

        // Fire-and-forget: RunComputeLoopAsync catches its own exceptions and reports them through
        // ComputeFailed.
        _ = RunComputeLoopAsync();
    }

    private async Task RunComputeLoopAsync()
    {
        _computing = true;
        try
        {
            do
            {
                // Cleared before syncing, so any request that arrives while Compute runs forces
                // another pass with the newer state.
                _pendingCompute = false;
                ColumnFilterEngine? engine = _engine;
                if (engine == null)
                {
                    break;
                }

                // The engine state is set on the calling thread before Task.Run, and only Compute
                // runs on the thread pool. The await then resumes on the caller's context before
                // results are applied.
                SyncEngineState(engine);
                FilterComputation computation = await Task.Run(() => engine.Compute());
                if (_disposed)
                {
                    return;
                }

                if (!ReferenceEquals(engine, _engine))
                {
                    // The source changed while computing; run again against the new engine.
                    _pendingCompute = true;
                }
                else
                {
                    ApplyComputation(computation);
                }
            }
            while (_pendingCompute && !_disposed);
        }
        catch (Exception ex)
        {
            // A failure ends the loop. Because _computing is reset in finally, the next request
            // starts a fresh loop.
            Trace.TraceError($"Column filter recompute failed: {ex}");
            ComputeFailed?.Invoke(this, ex);
        }
        finally
        {
            _computing = false;
        }
    }

    private void SyncEngineState(ColumnFilterEngine engine)
    {
        engine.SetSearchText(_searchText);
        foreach ((DataGridColumn column, string key, _, _, _, _) in _watchedColumns)
        {
            // Watched columns missing from the current source have no engine source, so they are
            // skipped.
            if (_source == null || !_source.Columns.Contains(key))
            {
                continue;
            }

            bool enabled = column.Visibility == Visibility.Visible;
            engine.SetColumnEnabled(key, enabled);
            if (enabled)
            {
                // A hidden column is disabled, and its selection is not pushed to the engine.
                engine.SetSelection(key, _selections[key]);
            }
        }

        foreach ((string Key, string Label, Func<DataRow, object?> Selector) syntheticFilter in _syntheticFilters)
        {
            // Added filters are always synced, with no visibility check.
            engine.SetSelection(syntheticFilter.Key, _selections[syntheticFilter.Key]);
        }
    }

    private void ApplyComputation(FilterComputation computation)
    {
        _lastComputation = computation;
        if (_filtered != null && _source != null)
        {
            // Bulk reload: the filtered table is emptied, then refilled in source order. Mask
            // index i is the source row index, so the mask [true, false, true] imports source rows
            // 0 and 2.
            _filtered.BeginLoadData();
            _filtered.Rows.Clear();
            bool[] mask = computation.RowMask;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    _filtered.ImportRow(_source.Rows[i]);
                }
            }
            _filtered.EndLoadData();
        }

        MatchedRowCount = computation.MatchedRowCount;
        // Refreshes the active marker on every registered button from the current selections.
        foreach ((string key, ColumnFilterButton button) in _buttons)
        {
            button.IsFilterActive = HasActiveFilter(key);
        }

        UpdateChips();
        _bar.UpdateFooter();
        // Raised last, after rows, counts, buttons, chips and footer have all been updated.
        FiltersChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateChips()
    {
        if (_engine == null)
        {
            _bar.UpdateChips(Array.Empty<FilterChipItem>());
            return;
        }

        var chips = new List<FilterChipItem>();
        foreach (ActiveFilterSummary filter in _engine.GetActiveFilters())
        {
            // Added filters have no chip, as set by _syntheticKeys.
            if (_syntheticKeys.Contains(filter.Key))
            {
                continue;
            }

            // Up to two values are listed, such as "East, West"; three or more show as a count,
            // such as "3 selected".
            string display = filter.SelectedDisplays.Count <= 2
                ? string.Join(", ", filter.SelectedDisplays)
                : $"{filter.SelectedDisplays.Count} selected";
            chips.Add(new FilterChipItem(filter.Key, LabelFor(filter.Key), display));
        }

        _bar.UpdateChips(chips);
    }

    private string LabelFor(string key)
    {
        return _labels.GetValueOrDefault(key, key);
    }
}
