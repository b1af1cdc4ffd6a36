/*
 * Filters the rows of a DataGrid bound to a DataView by store, and combines that with named extra
 * filter expressions into one RowFilter. Store names are read as the distinct, non-empty values of
 * the store column, and each is wrapped in a SelectableItem whose change events drive a running
 * selected-store count. The popup takes a snapshot of the selections when it opens. Closing it
 * without Apply restores that snapshot, while Apply keeps the new selections, rewrites the
 * RowFilter and raises FiltersApplied. Callers set extra filters by name, and these take effect
 * only on the next apply.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Boost.App.UI.Windows;

namespace Boost.App.Reports.Components;
/// <summary>
/// Wraps a value with a selection flag. Item is fixed at construction; only IsSelected can change
/// and raise PropertyChanged.
/// </summary>
public sealed class SelectableItem<T>(T item) : INotifyPropertyChanged
{
    private bool _isSelected;
    public T Item { get; } = item;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no event. The control's count update adds or subtracts
            // one per event, so a no-op set must stay silent or the count would drift.
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        if (propertyName != null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// HasAnyFilters is true when either the store selection or at least one extra filter is active.
/// </summary>
public class StoreFilterAppliedEventArgs(bool hasActiveStoreFilters, bool hasAdditionalFilters) : EventArgs
{
    public bool HasActiveStoreFilters { get; } = hasActiveStoreFilters;
    public bool HasAdditionalFilters { get; } = hasAdditionalFilters;
    public bool HasAnyFilters => HasActiveStoreFilters || HasAdditionalFilters;
}

public sealed partial class StoreFilterControl : INotifyPropertyChanged
{
    /// <summary>
    /// The DataContext is this control, so XAML bindings resolve to its own properties.
    /// PreviewMouseDown on the popup catches presses that land over the filter button while the
    /// popup is open.
    /// </summary>
    public StoreFilterControl()
    {
        InitializeComponent();
        DataContext = this;
        StoreFilterPopup.PreviewMouseDown += OnStoreFilterPopupPreviewMouseDown;
    }

    #region Dependency Properties

    public static readonly DependencyProperty TargetDataGridProperty = DependencyProperty.Register(
        nameof(TargetDataGrid), typeof(DataGrid), typeof(StoreFilterControl),
        new PropertyMetadata(null, OnTargetDataGridChanged));

    public static readonly DependencyProperty StoreColumnNameProperty = DependencyProperty.Register(
        nameof(StoreColumnName), typeof(string), typeof(StoreFilterControl),
        new PropertyMetadata("Store"));

    /// <summary>
    /// Hides the base IsEnabled. Its change handler enables or disables only StoreFilterButton, not
    /// the rest of the control.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
        nameof(IsEnabled), typeof(bool), typeof(StoreFilterControl),
        new PropertyMetadata(true, OnIsEnabledChanged));

    #endregion

    #region Properties

    public DataGrid? TargetDataGrid
    {
        get => (DataGrid?)GetValue(TargetDataGridProperty);
        set => SetValue(TargetDataGridProperty, value);
    }

    public string StoreColumnName
    {
        get => (string)GetValue(StoreColumnNameProperty);
        set => SetValue(StoreColumnNameProperty, value);
    }

    public new bool IsEnabled
    {
        get => (bool)GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// The setter raises PropertyChanged because population replaces the whole collection rather
    /// than editing it in place.
    /// </summary>
    public ObservableCollection<SelectableItem<string>> Stores
    {
        get;
        private set
        {
            field = value;
            OnPropertyChanged();
        }
    } = [];

    /// <summary>
    /// True when at least one store is unchecked. An empty collection gives false, so no store
    /// clause is built.
    /// </summary>
    public bool HasActiveFilters => Stores.Any(store => !store.IsSelected);

    private readonly Dictionary<string, string> _additionalFilters = [];
    /// <summary>
    /// Snapshot of each store's IsSelected, keyed by store name, taken when the popup opens and
    /// again on Apply.
    /// </summary>
    private readonly Dictionary<string, bool> _originalStoreSelections = [];
    /// <summary>
    /// Reused set that collects the checked store names for the IN clause, dropping duplicates.
    /// </summary>
    private readonly HashSet<string> _selectedStoreCache = [];
    private bool _applyButtonClicked;
    private bool _isClosingFromButtonClick;

    /// <summary>
    /// Adjusted by one on each single toggle and recounted after bulk changes or a revert.
    /// </summary>
    public int SelectedStoreCount { get; private set; }

    public IReadOnlyDictionary<string, string> AdditionalFilters => _additionalFilters;

    #endregion

    #region Events

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<StoreFilterAppliedEventArgs>? FiltersApplied;

    #endregion

    #region Public Methods

    /// <summary>
    /// Does nothing when the grid has no DataView source.
    /// </summary>
    public async Task PopulateStoresAsync()
    {
        if (TargetDataGrid?.ItemsSource is not DataView dataView) return;
        await PopulateStoresFromDataViewAsync(dataView);
    }

    public List<string> GetSelectedStores()
    {
        return Stores.Where(s => s.IsSelected).Select(s => s.Item).ToList();
    }

    /// <summary>
    /// A blank expression removes the named entry, so every value stored through this method is
    /// non-blank. Nothing is refreshed until an apply runs.
    /// </summary>
    public void SetAdditionalFilter(string filterName, string filterExpression)
    {
        if (string.IsNullOrWhiteSpace(filterExpression))
        {
            _ = _additionalFilters.Remove(filterName);
            return;
        }

        _additionalFilters[filterName] = filterExpression;
    }

    public void ClearAdditionalFilter(string filterName)
    {
        _ = _additionalFilters.Remove(filterName);
    }

    private void ClearAdditionalFilters()
    {
        _additionalFilters.Clear();
    }

    public async Task ApplyAllFiltersAsync()
    {
        if (TargetDataGrid == null) return;
        await ApplyAllFiltersInternalAsync();
    }

    private async Task ClearFiltersAsync()
    {
        if (TargetDataGrid == null) return;
        SelectAllStoresInternal();
        await ApplyAllFiltersInternalAsync();
    }

    /// <summary>
    /// Filters are applied twice. The first pass selects all stores and applies them with the
    /// current extra filters; the second runs after the extra filters are cleared, leaving an empty
    /// RowFilter.
    /// </summary>
    public async Task ClearAllFiltersAsync()
    {
        await ClearFiltersAsync();
        ClearAdditionalFilters();
        await ApplyAllFiltersInternalAsync();
    }

    /// <summary>
    /// Empty or "ALL" removes the filter. Single quotes are doubled for DataColumn expression
    /// syntax, so O'Neil becomes SalesRep = 'O''Neil'.
    /// </summary>
    public void SetSalesRepFilter(string salesRep)
    {
        if (string.IsNullOrEmpty(salesRep) || salesRep == "ALL")
        {
            ClearAdditionalFilter("SalesRep");
            return;
        }

        var filter = $"SalesRep = '{salesRep.Replace("'", "''")}'";
        SetAdditionalFilter("SalesRep", filter);
    }

    #endregion

    #region Dependency Property Change Handlers

    private static void OnTargetDataGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StoreFilterControl control) control.OnTargetDataGridChanged();
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StoreFilterControl control) return;
        control.StoreFilterButton.IsEnabled = (bool)e.NewValue;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// The click point is converted to button coordinates. Only a press inside the button's bounds
    /// closes the popup, sets the flag that StoreFilterButton_Click checks, and marks the event
    /// handled.
    /// </summary>
    private void OnStoreFilterPopupPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        System.Windows.Point point = e.GetPosition(StoreFilterButton);
        if (!IsPointInBounds(point, StoreFilterButton)) return;
        _isClosingFromButtonClick = true;
        StoreFilterPopup.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// When the flag is set, it is consumed and the popup is not opened again.
    /// </summary>
    private void StoreFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosingFromButtonClick)
        {
            _isClosingFromButtonClick = false;
            return;
        }

        ToggleStoreFilterPopup();
    }

    private void StoreFilterPopup_Opened(object sender, EventArgs e)
    {
        // The new baseline is recorded and the apply flag is reset, so a later close without Apply
        // reverts to this state.
        CaptureOriginalSelections();
        _applyButtonClicked = false;
    }

    private void StoreFilterPopup_Closed(object sender, EventArgs e)
    {
        _isClosingFromButtonClick = false;
        // The button-click flag is also cleared here, and selections revert unless Apply set
        // _applyButtonClicked.
        if (!_applyButtonClicked) RevertToOriginalSelections();
    }

    private void StoreSelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        SelectAllStoresInternal();
    }

    private void StoreDeselectAllButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DeselectAllStoresInternal();
    }

    /// <summary>
    /// An exception escaping an async void handler would be rethrown on the dispatcher, so
    /// everything is caught here and shown in a message box.
    /// </summary>
    private async void StoreApplyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await StoreApplyButton_ClickAsync();
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Unexpected error: {ex.Message}");
        }
    }

    private async Task StoreApplyButton_ClickAsync()
    {
        if (TargetDataGrid == null) return;
        try
        {
            // The flag is set before the popup closes so the Closed handler does not revert. The
            // snapshot is retaken so the applied selections become the baseline.
            _applyButtonClicked = true;
            CaptureOriginalSelections();
            await ApplyAllFiltersInternalAsync();
            StoreFilterPopup.IsOpen = false;
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Error applying filters: {ex.Message}");
        }
    }

    private void StoreItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to IsSelected changes from string items.
        if (e.PropertyName != nameof(SelectableItem<object>.IsSelected) || sender is not SelectableItem<string> store) return;
        UpdateSelectedStoreCount(store);
    }

    /// <summary>
    /// Stores are filled only if the new grid already has a DataView. The work is queued back onto
    /// the dispatcher, and this method returns without waiting; otherwise ToggleStoreFilterPopup
    /// fills the stores on demand.
    /// </summary>
    private void OnTargetDataGridChanged()
    {
        if (TargetDataGrid?.ItemsSource is not DataView) return;
        _ = Task.Run(async () =>
        {
            await Dispatcher.InvokeAsync(async () => await PopulateStoresAsync());
        });
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Clauses are joined with AND, for example Store IN ('A','B') AND SalesRep = 'X'. An empty
    /// list sets an empty RowFilter, which shows every row.
    /// </summary>
    private async Task ApplyAllFiltersInternalAsync()
    {
        if (TargetDataGrid?.ItemsSource is not DataView dataView) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var filterList = BuildFilterList();
            dataView.RowFilter = filterList.Count > 0 ? string.Join(" AND ", filterList) : string.Empty;
            // Awaiting an empty operation at ContextIdle priority lets the dispatcher finish
            // higher-priority work, such as layout, before the event is raised and the cursor is
            // reset.
            await Dispatcher.InvokeAsync(() =>
            {
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            OnFiltersApplied();
            UpdateStoreFilterButtonStyle();
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            ShowErrorMessage($"Error applying filters: {ex.Message}");
            // After a failure the row filter is cleared so the grid shows all rows rather than a
            // partial result.
            if (TargetDataGrid?.ItemsSource is DataView fallbackView) fallbackView.RowFilter = string.Empty;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private List<string> BuildFilterList()
    {
        List<string> filterList = [];
        // When every store is checked no store clause is added, so rows with an empty store value
        // are not excluded.
        if (HasActiveFilters)
        {
            var storeFilter = BuildStoreFilter();
            if (!string.IsNullOrEmpty(storeFilter)) filterList.Add(storeFilter);
        }

        filterList.AddRange(_additionalFilters.Values.Where(additionalFilter => !string.IsNullOrWhiteSpace(additionalFilter)));
        return filterList;
    }

    /// <summary>
    /// Builds the store clause from checked, non-empty names. For checked stores A and B's it gives
    /// Store IN ('A','B''s'). StoreColumnName is inserted without quoting.
    /// </summary>
    private string BuildStoreFilter()
    {
        _selectedStoreCache.Clear();
        foreach (var selectedStore in Stores.Where(s => s.IsSelected && !string.IsNullOrEmpty(s.Item))
                                            .Select(s => s.Item))
            _ = _selectedStoreCache.Add(selectedStore);
        if (_selectedStoreCache.Count == 0) return string.Empty;
        var escapedStores = string.Join("','", _selectedStoreCache.Select(s => s.Replace("'", "''")));
        return $"{StoreColumnName} IN ('{escapedStores}')";
    }

    /// <summary>
    /// Despite the name, this only ever opens the popup; closing happens through the popup events
    /// and the Apply button.
    /// </summary>
    private void ToggleStoreFilterPopup()
    {
        try
        {
            if (!ValidateDataForFiltering()) return;
            // With no stores loaded yet, they are populated first and the popup opens only after
            // population finishes on the dispatcher.
            if (Stores.Count == 0)
            {
                _ = Task.Run(async () =>
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        var dataView = (DataView)TargetDataGrid!.ItemsSource;
                        await PopulateStoresFromDataViewAsync(dataView);
                        StoreFilterPopup.IsOpen = true;
                    });
                });
                return;
            }

            StoreFilterPopup.IsOpen = true;
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Error showing store filter: {ex.Message}");
        }
    }

    private bool ValidateDataForFiltering()
    {
        // Requires a DataView whose Table has at least one row. A null Table also fails this
        // pattern.
        if (TargetDataGrid?.ItemsSource is not DataView { Table.Rows.Count: > 0 })
        {
            ShowInfoMessage("Please ensure the report has been run and contains data before filtering.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The column is read on the thread pool. Field&lt;string&gt; throws if the column is missing
    /// or not text, and the catch reports that. Names are deduplicated and sorted with the default
    /// string comparer.
    /// </summary>
    private async Task PopulateStoresFromDataViewAsync(DataView dataView)
    {
        try
        {
            if (dataView.Table == null)
            {
                ShowWarningMessage("DataView does not contain a valid table.");
                return;
            }

            var columnName = StoreColumnName;
            var uniqueStores = await Task.Run(() => dataView.Table
                                                            .AsEnumerable()
                                                            .Select(row => row.Field<string>(columnName))
                                                            .Where(s => !string.IsNullOrEmpty(s))
                                                            .Cast<string>().Distinct()
                                                            .OrderBy(store => store)
                                                            .ToList());
            // When no names are found, the existing Stores collection is kept unchanged.
            if (uniqueStores.Count == 0)
            {
                ShowWarningMessage($"No store data found in column '{StoreColumnName}'.");
                return;
            }

            var newStores = new ObservableCollection<SelectableItem<string>>();
            // Each new item starts checked and is subscribed before it is added, so the count
            // begins at the total number of stores.
            foreach (var storeItem in uniqueStores.Select(store => new SelectableItem<string>(store) { IsSelected = true }))
            {
                storeItem.PropertyChanged += StoreItem_PropertyChanged;
                newStores.Add(storeItem);
            }

            SelectedStoreCount = newStores.Count;
            Stores = newStores;
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Error populating stores: {ex.Message}");
        }
    }

    /// <summary>
    /// Handlers are detached so the per-item adjust-by-one logic does not run for every item; the
    /// count is recomputed once afterwards.
    /// </summary>
    private void SelectAllStoresInternal()
    {
        if (Stores.Count == 0) return;
        SuspendStoreEventHandlers();
        foreach (var store in Stores) store.IsSelected = true;
        UpdateSelectedStoreCountAndNotify();
        ResumeStoreEventHandlers();
    }

    private void DeselectAllStoresInternal()
    {
        if (Stores.Count == 0) return;
        SuspendStoreEventHandlers();

        // At least one store stays selected, which matches the rule enforced in
        // UpdateSelectedStoreCount.
        for (var i = 0; i < Stores.Count; i++)
            Stores[i].IsSelected = (i == 0); // First item selected, rest deselected

        UpdateSelectedStoreCountAndNotify();
        ResumeStoreEventHandlers();
    }

    /// <summary>
    /// Adjusts the count by one per toggle. If an uncheck drops it to zero or below, the count is
    /// set back to 1 and the item is rechecked with its handler detached to avoid re-entry. For
    /// example, with one store checked, unchecking it gives 0, which is then restored to 1.
    /// </summary>
    private void UpdateSelectedStoreCount(SelectableItem<string> store)
    {
        SelectedStoreCount += store.IsSelected ? 1 : -1;
        if (!store.IsSelected && SelectedStoreCount <= 0)
        {
            SelectedStoreCount = 1;
            store.PropertyChanged -= StoreItem_PropertyChanged;
            store.IsSelected = true;
            store.PropertyChanged += StoreItem_PropertyChanged;
        }

        OnPropertyChanged(nameof(SelectedStoreCount));
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    private void UpdateSelectedStoreCountAndNotify()
    {
        SelectedStoreCount = Stores.Count(s => s.IsSelected);
        OnPropertyChanged(nameof(SelectedStoreCount));
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    private void CaptureOriginalSelections()
    {
        _originalStoreSelections.Clear();
        // Keys are store names, and population deduplicates them, so each store has one entry.
        foreach (var store in Stores) _originalStoreSelections[store.Item] = store.IsSelected;
    }

    private void RevertToOriginalSelections()
    {
        // Stores missing from the snapshot keep their current state. Handlers are detached so the
        // restore does not adjust the count item by item; it is recounted after the loop.
        foreach (var store in Stores)
            if (_originalStoreSelections.TryGetValue(store.Item, out var originalSelection))
            {
                store.PropertyChanged -= StoreItem_PropertyChanged;
                store.IsSelected = originalSelection;
                store.PropertyChanged += StoreItem_PropertyChanged;
            }

        SelectedStoreCount = Stores.Count(s => s.IsSelected);
    }

    private void SuspendStoreEventHandlers()
    {
        foreach (var store in Stores) store.PropertyChanged -= StoreItem_PropertyChanged;
    }

    private void ResumeStoreEventHandlers()
    {
        foreach (var store in Stores) store.PropertyChanged += StoreItem_PropertyChanged;
    }

    private void UpdateStoreFilterButtonStyle()
    {
        try
        {
            // A red border marks an unchecked store. Otherwise the local brush and thickness are
            // cleared so the style's values apply. Extra filters do not affect the border.
            if (HasActiveFilters)
                StoreFilterButton.BorderBrush = new SolidColorBrush(Colors.Red);
            else
            {
                StoreFilterButton.ClearValue(Control.BorderBrushProperty);
                StoreFilterButton.ClearValue(Control.BorderThicknessProperty);
            }
        }
        catch (Exception)
        {
            // Silently handle any UI update issues - not critical for functionality
        }
    }

    private void OnFiltersApplied()
    {
        // Extra filters count as present whenever the dictionary has any entry.
        StoreFilterAppliedEventArgs eventArgs = new(HasActiveFilters, _additionalFilters.Count > 0);
        FiltersApplied?.Invoke(this, eventArgs);
    }

    private static bool IsPointInBounds(Point point, FrameworkElement element)
    {
        // The point is relative to the element, and both edges count as inside, so bounds run from
        // 0 to ActualWidth and from 0 to ActualHeight.
        return point is { X: >= 0, Y: >= 0 } &&
               point.X <= element.ActualWidth &&
               point.Y <= element.ActualHeight;
    }

    private static void ShowErrorMessage(string message)
    {
        _ = BoostMessageBox.Show(
            message,
            "Error",
            BoostMessageBoxType.Error,
            BoostMessageBoxButtons.OK);
    }

    private static void ShowInfoMessage(string message)
    {
        _ = BoostMessageBox.Show(
            message,
            "No Data Available",
            BoostMessageBoxType.Information,
            BoostMessageBoxButtons.OK);
    }

    private static void ShowWarningMessage(string message)
    {
        _ = BoostMessageBox.Show(
            message,
            "Invalid Data",
            BoostMessageBoxType.Warning,
            BoostMessageBoxButtons.OK);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        if (propertyName != null)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
