/*
 * Runs an inventory adjustments report inside a WPF user control. Saved parameters are restored,
 * validated on Run, and passed to a database call on the context. The dictionary rows that call
 * returns are turned into a DataTable and enriched with a store code column. That table is kept as
 * the unfiltered original. A change to sort, grouping or the transfers toggle, and a committed
 * search, rebuilds a filtered copy from the original and rebinds the grid, store summary and
 * totals. Excel export reads the filtered copy and CSV export reads the original.
 * InitializeControlAsync must run after construction, and Dispose saves view settings and releases
 * the tables and event hooks.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;

using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Reports.Components;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;

using ClosedXML.Excel;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;


namespace Boost.App.Reports;

/// <summary>
///     Inventory Adjustments Report Control
///
///     STANDARD DATE FORMATS:
///     - UI Display: DD/MM/YY (31/12/79, 01/01/80, dd/MM/yyyy for report headers)
///     - DateVar Storage: YYYYMMDD format (19791231, 19800101)
/// </summary>
public sealed partial class AdjustmentsReportControl : IReportControl, IDisposable
{
    #region Class-Level Declarations

    private readonly BoostDbContext _boostDbContext;
    private readonly ReportExportService _exportService;
    private readonly IOrganizationApiClient _organizationApiClient;
    /// <summary>
    /// One settings manager per control instance. It is also handed to the column visibility
    /// control, so parameters and grid layout are persisted through the same object and flushed
    /// together in Dispose.
    /// </summary>
    private readonly UserSettingsManager _settingsManager = new();
    /// <summary>
    /// Last non-empty store selection seen by GetSelectedStoreValues or CacheSelectedStores.
    /// SaveParameters writes this instead of an empty selection, so a momentarily empty selector
    /// does not overwrite the saved stores.
    /// </summary>
    private string _cachedSelectedStores = string.Empty;
    private bool _disposed;
    /// <summary>
    /// Result of ApplyFiltersAndSort and the source for the grid, grand total, summary and Excel
    /// export. It stays null until a run returns rows.
    /// </summary>
    private DataTable _filteredDataTable;
    private ILoadingService _globalLoadingService;
    /// <summary>
    /// Enriched copy of the last non-empty query result before any filtering. While it is null, the
    /// sort, group, transfer and search handlers do nothing.
    /// </summary>
    private DataTable _originalDataTable;
    /// <summary>
    /// Filled by LoadSettings before the selector lists load. LoadStoresAsync and
    /// LoadAdjustmentTypesAsync apply these values only after their lists have loaded; an empty
    /// value means select all.
    /// </summary>
    private string _savedAdjustmentTypesValue = string.Empty;
    private string _savedStoresValue = string.Empty;
    private CollectionViewSource _viewSource;
    /// <summary>
    /// Key for the parameter settings. The grid column layout is stored separately under
    /// "AdjustmentsReport/Grid" in InitializeColumnVisibility.
    /// </summary>
    private const string SettingsIdentifier = "AdjustmentsReport/Settings";

    #endregion

    #region Constructor and Initialization

    public AdjustmentsReportControl(BoostDbContext boostDbContext, IOrganizationApiClient organizationApiClient)
    {
        // Both dependencies are required, and construction fails with ArgumentNullException when
        // either is null.
        _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
        _organizationApiClient = organizationApiClient ?? throw new ArgumentNullException(nameof(organizationApiClient));
        _exportService = new ReportExportService();

        // InitializeComponent creates the named XAML elements, so it must run before
        // InitializeEventHandlers attaches to ParametersExpander and AdjustmentsGrid.
        InitializeComponent();
        // Bindings in the XAML resolve against this control's own members.
        DataContext = this;
        InitializeEventHandlers();
    }

    /// <summary>
    /// Must be called once after construction. Call SetGlobalLoadingService first if the loading
    /// overlay should show; with no service, every loading call is skipped through the
    /// null-conditional operator.
    /// </summary>
    public async Task InitializeControlAsync()
    {
        try
        {
            _globalLoadingService?.ShowLoading("Initializing report...");

            ParametersExpander.IsExpanded = true;
            ToggleArrowText.Text = "▲";

            // The selectors receive the API client before LoadStoresAsync and
            // LoadAdjustmentTypesAsync ask them to load.
            StoreSelector.Initialize(_organizationApiClient);
            AdjustmentTypeSelector.Initialize(_organizationApiClient);

            // Dates, sort and checkboxes are applied here at once, while store and type selections
            // are only stashed in fields for the load tasks. Setting SortByComboBox or the
            // checkboxes can raise their change handlers, but those return early because no report
            // has run yet.
            LoadSettings();

            // The two loads run concurrently. Each catches and reports its own exceptions, so one
            // failing list does not stop the other from finishing.
            await Task.WhenAll(
                LoadStoresAsync(),
                LoadAdjustmentTypesAsync());

            // Runs only after both lists have loaded, so the selectors assign tab indices to their
            // populated state.
            ConfigureTabOrder();

            // Only hands over the settings manager. The full column setup needs a bound grid and
            // happens in InitializeColumnVisibility after a successful run.
            InitializeColumnVisibilityWithSettings();
        }
        catch (Exception ex)
        {
            // The overlay is reset before the message box opens so it does not sit over the
            // warning. The finally block resets it again on every path.
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"Error initializing Adjustments report: {ex.Message}",
                "Error", BoostMessageBoxType.Warning);
        }
        finally
        {
            _globalLoadingService?.Reset();
        }
    }

    /// <summary>
    /// Stores the shared loading overlay. It may be replaced or left null; every use is
    /// null-conditional.
    /// </summary>
    public void SetGlobalLoadingService(ILoadingService globalLoadingService)
    {
        _globalLoadingService = globalLoadingService;
    }

    #endregion

    #region Data Loading and Configuration

    private async Task LoadStoresAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following selection calls
            // need because they touch WPF controls.
            await StoreSelector.LoadStoresAsync().ConfigureAwait(true);

            // A saved selection wins. With nothing saved, such as on the first use, every store is
            // selected.
            if (!string.IsNullOrEmpty(_savedStoresValue))
                StoreSelector.SelectStoresByValue(_savedStoresValue);
            else
                StoreSelector?.SelectAll();
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error loading stores: {ex.Message}",
                "Store Loading Error", BoostMessageBoxType.Warning);
        }
    }

    private async Task LoadAdjustmentTypesAsync()
    {
        try
        {
            // Resumes on the UI thread for the same reason as LoadStoresAsync before touching the
            // selector's selection.
            await AdjustmentTypeSelector.LoadTypesAsync().ConfigureAwait(true);

            // Same rule as stores: restore the saved types if there are any, otherwise select all.
            if (!string.IsNullOrEmpty(_savedAdjustmentTypesValue))
                AdjustmentTypeSelector.SelectTypesByValue(_savedAdjustmentTypesValue);
            else
                AdjustmentTypeSelector?.SelectAll();
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error loading adjustment types: {ex.Message}",
                "Adjustment Type Loading Error", BoostMessageBoxType.Warning);
        }
    }

    /// <summary>
    /// Numbers focusable controls in visual order. Each selector's AssignTabOrder takes the next
    /// free index and returns the index after its own controls. For example, if the selectors hand
    /// back 5, From gets 5, To 6, Run 7, Sort 8, Group 9, Transfers 10, Search 11, Export 12 and
    /// Raw export 13.
    /// </summary>
    private void ConfigureTabOrder()
    {
        int tabIndex = 0;
        tabIndex = StoreSelector.AssignTabOrder(tabIndex);
        tabIndex = AdjustmentTypeSelector.AssignTabOrder(tabIndex);

        // A date control whose inner input is missing takes no index, and the following controls
        // shift down by one.
        if (AdjFromDate?.DateInputControl != null)
        {
            AdjFromDate.DateInputControl.TabIndex = tabIndex++;
            AdjFromDate.DateInputControl.IsTabStop = true;
        }

        if (AdjToDate?.DateInputControl != null)
        {
            AdjToDate.DateInputControl.TabIndex = tabIndex++;
            AdjToDate.DateInputControl.IsTabStop = true;
        }

        RunButton.TabIndex = tabIndex++;
        SortByComboBox.TabIndex = tabIndex++;
        GroupByStoreCheckBox.TabIndex = tabIndex++;
        IncludeTransfersCheckBox.TabIndex = tabIndex++;
        SearchTextBox.TabIndex = tabIndex++;
        ExportButton.TabIndex = tabIndex++;
        // Last stop, so the counter is not advanced.
        ExportRawButton.TabIndex = tabIndex;
    }

    #endregion

    #region Event Handler Initialization

    /// <summary>
    /// These four subscriptions are the ones Dispose removes. Keep both lists in step when adding
    /// handlers here.
    /// </summary>
    private void InitializeEventHandlers()
    {
        Unloaded += AdjustmentsReportControl_Unloaded;
        ParametersExpander.Expanded += ParametersExpander_Expanded;
        ParametersExpander.Collapsed += ParametersExpander_Collapsed;
        AdjustmentsGrid.ColumnDisplayIndexChanged += AdjustmentsGrid_ColumnDisplayIndexChanged;
    }

    #endregion

    #region Settings Management

    /// <summary>
    /// Applies each saved value only if it is present, is a string and passes its own check. A bad
    /// entry is skipped without affecting the others. Returns false when nothing is saved or
    /// reading throws.
    /// </summary>
    private bool LoadSettings()
    {
        try
        {
            var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);

            // An empty dictionary means nothing has been saved yet, and the control keeps its XAML
            // defaults.
            if (settings.Count == 0)
                return false;

            // Dates are restored as display text in the control rather than as DateVar, and blank
            // text is ignored.
            if (settings.TryGetValue("AdjFromDate", out object? adjFromDateObj) &&
                adjFromDateObj is string adjFromDate && !string.IsNullOrWhiteSpace(adjFromDate))
                AdjFromDate?.SetText(adjFromDate);

            if (settings.TryGetValue("AdjToDate", out object? adjToDateObj) &&
                adjToDateObj is string adjToDate && !string.IsNullOrWhiteSpace(adjToDate))
                AdjToDate?.SetText(adjToDate);

            if (settings.TryGetValue("SelectedStores", out object? storesObj) &&
                storesObj is string storesValue && !string.IsNullOrEmpty(storesValue))
                _savedStoresValue = storesValue;

            if (settings.TryGetValue("SelectedAdjustmentTypes", out object? typesObj) &&
                typesObj is string typesValue && !string.IsNullOrEmpty(typesValue))
                _savedAdjustmentTypesValue = typesValue;

            // Only indices 0 to 2 are accepted, matching the three sort columns chosen in
            // ApplyFiltersAndSort. A value such as "3" or "x" leaves the combo box untouched.
            if (settings.TryGetValue("SortBy", out object? sortByObj) &&
                sortByObj is string sortByStr && int.TryParse(sortByStr, out int sortByIndex) &&
                sortByIndex >= 0 && sortByIndex <= 2)
                SortByComboBox.SelectedIndex = sortByIndex;

            // Only the exact string "True" checks the box; any other stored string unchecks it.
            // This matches the "True"/"False" strings SaveParameters writes.
            if (settings.TryGetValue("GroupByStore", out object? groupByObj) &&
                groupByObj is string groupByStr)
                GroupByStoreCheckBox.IsChecked = groupByStr == "True";

            if (settings.TryGetValue("IncludeTransfers", out object? includeTransfersObj) &&
                includeTransfersObj is string includeTransfersStr)
                IncludeTransfersCheckBox.IsChecked = includeTransfersStr == "True";

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the current parameters under SettingsIdentifier. Run_Click calls it before each run,
    /// and the sort, group and transfer handlers call it after each change. Any exception is
    /// swallowed, so a failed save leaves the previous stored values.
    /// </summary>
    private void SaveParameters()
    {
        try
        {
            // This call also refreshes _cachedSelectedStores whenever the selector returns a
            // non-empty value.
            string storeValues = GetSelectedStoreValues();

            if (string.IsNullOrEmpty(storeValues) && !string.IsNullOrEmpty(_cachedSelectedStores))
                storeValues = _cachedSelectedStores;

            // Saves the text as shown in the date input. If the input is missing, it uses the
            // control's default display, then the fixed literal.
            string adjFromDateToSave = AdjFromDate?.DateInputControl?.Text ?? AdjFromDate?.DefaultDisplay ?? "01/01/80";
            string adjToDateToSave = AdjToDate?.DateInputControl?.Text ?? AdjToDate?.DefaultDisplay ?? "31/12/79";

            var settings = new Dictionary<string, object>
            {
                ["AdjFromDate"] = adjFromDateToSave,
                ["AdjToDate"] = adjToDateToSave,
                ["SelectedStores"] = storeValues,
                ["SelectedAdjustmentTypes"] = AdjustmentTypeSelector?.GetSelectedTypes() ?? string.Empty,
                ["SortBy"] = SortByComboBox.SelectedIndex.ToString(),
                ["GroupByStore"] = GroupByStoreCheckBox.IsChecked == true ? "True" : "False",
                ["IncludeTransfers"] = IncludeTransfersCheckBox.IsChecked == true ? "True" : "False"
            };

            // After a successful write, _savedStoresValue is kept in step with what was stored.
            _settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
            _savedStoresValue = storeValues;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Column order and visibility are owned by the column visibility control. This is triggered on
    /// unload, on column reorder and in Dispose.
    /// </summary>
    private void SaveViewSettings()
    {
        AdjustmentsColumnVisibilityControl?.SaveSettings();
    }

    #endregion

    #region Store Selection Management

    /// <summary>
    /// Reads the selector's store values and caches any non-empty result as a side effect. A
    /// throwing selector yields an empty string, which ValidateInputs reports as no store selected.
    /// </summary>
    private string GetSelectedStoreValues()
    {
        try
        {
            var selectedStores = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;

            if (!string.IsNullOrEmpty(selectedStores))
                _cachedSelectedStores = selectedStores;

            return selectedStores;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Refreshes the cache without the try/catch of GetSelectedStoreValues, so an exception here
    /// propagates to Run_Click's handler.
    /// </summary>
    private void CacheSelectedStores()
    {
        string selectedStores = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;

        if (!string.IsNullOrEmpty(selectedStores))
            _cachedSelectedStores = selectedStores;
    }

    /// <summary>
    /// Maps a location key to its display code and name through the store selector. The enrichment,
    /// group headers, summary and Excel sheets all use this one lookup.
    /// </summary>
    private (string gui_Store, string gui_StoreName) LookupStoreDisplay(string storeLoc) =>
        StoreSelector.LookupStoreDisplay(storeLoc);

    #endregion

    #region Input Validation

    /// <summary>
    /// Checks run in order and the first failure is returned with its message. Stores, then types,
    /// then presence of both DateVar values, then their yyyyMMdd format, then their order.
    /// </summary>
    private (bool valid, string message) ValidateInputs()
    {
        if (string.IsNullOrWhiteSpace(GetSelectedStoreValues()))
            return (false, "Please select at least one store before proceeding.");

        if (string.IsNullOrWhiteSpace(AdjustmentTypeSelector?.GetSelectedTypes() ?? string.Empty))
            return (false, "Please select at least one adjustment type before proceeding.");

        // DateVar holds the yyyyMMdd form of each date control, separate from the displayed text.
        if (string.IsNullOrWhiteSpace(AdjFromDate.DateVar) || string.IsNullOrWhiteSpace(AdjToDate.DateVar))
            return (false, "Adjustment dates are not properly defined.");

        if (!DateTime.TryParseExact(AdjFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            return (false, "Please enter a valid 'From' date.");

        if (!DateTime.TryParseExact(AdjToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            return (false, "Please enter a valid 'To' date.");

        // An ordinal string comparison is enough here. Both values have passed the fixed-width,
        // year-first format check, so character order equals calendar order. Equal dates are
        // allowed.
        if (string.Compare(AdjToDate.DateVar, AdjFromDate.DateVar, StringComparison.Ordinal) < 0)
            return (false, "'To' date cannot be before 'From' date.");

        return (true, string.Empty);
    }

    #endregion

    #region Event Handlers - Main Actions

    /// <summary>
    /// Being async void, any exception escaping here would reach the dispatcher. Both catch blocks
    /// therefore turn failures into warnings instead.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            (bool valid, string message) = ValidateInputs();

            if (!valid)
            {
                BoostMessageBox.Show(message, "Input Error", BoostMessageBoxType.Warning);
                return;
            }

            // Caching precedes SaveParameters so the save can fall back to the cache. The old
            // results are then cleared before the new query runs.
            CacheSelectedStores();
            SaveParameters();
            await ResetAsync();
            await ExecuteReportAsync();
        }
        catch (SqlException sqlEx)
        {
            HandleDatabaseError(sqlEx);
        }
        catch (Exception ex)
        {
            HandleGeneralError(ex);
        }
    }

    /// <summary>
    /// Opens the connection, queries, then enriches, stores and displays the rows. Null or zero
    /// rows go to the no-results path instead. On any exception the overlay is reset and the
    /// exception is rethrown to Run_Click.
    /// </summary>
    private async Task ExecuteReportAsync()
    {
        try
        {
            _globalLoadingService?.ShowLoading("Fetching data and performing calculations...");

            await EnsureDatabaseConnectionIsOpen();
            DataTable? finalTable = await ExecuteReportQueryAsync();

            // ExecuteReportQueryAsync returns an empty table for no data, so both the null and the
            // zero-row case reach ShowNoResults.
            if (finalTable != null && finalTable.Rows.Count > 0)
            {
                _globalLoadingService?.ShowLoading("Processing results...");

                // Enrichment runs before the copy, so the stored original already carries the
                // GuiStore column used by later filtering and exports.
                EnrichDataTable(finalTable);

                _originalDataTable = finalTable.Copy();

                DisplayParameterInfo();
                ResultsContainer.Visibility = Visibility.Visible;

                // The parameters panel collapses to make room for results; ShowNoResults and
                // ResetAsync expand it again.
                ParametersExpander.IsExpanded = false;

                ApplyFiltersAndSort();
                // Column visibility is initialized after ApplyFiltersAndSort has bound the grid,
                // and this repeats on every successful run.
                InitializeColumnVisibility();
                UpdateAllEmptyStates();
            }
            else
            {
                ShowNoResults();
            }

            _globalLoadingService?.Reset();
        }
        catch (Exception)
        {
            _globalLoadingService?.Reset();
            throw;
        }
    }

    /// <summary>
    /// Calls the database routine with the store list, both yyyyMMdd dates and the type list. The
    /// returned objects are copied into a new DataTable whose schema comes from the first row.
    /// </summary>
    private async Task<DataTable?> ExecuteReportQueryAsync()
    {
        try
        {
            string selectedStores = GetSelectedStoreValues();
            string typesStr = AdjustmentTypeSelector.GetSelectedTypes();
            // When every type is selected, null is passed in place of the type list.
            string? selectedInvTypes = AdjustmentTypeSelector.AreAllTypesSelected()
                ? null
                : typesStr;

            var data = await _boostDbContext.InvAdj_Execute(
                selectedStores,
                AdjFromDate.DateVar,
                AdjToDate.DateVar,
                selectedInvTypes
            );

            var dataTable = new DataTable();

            // A table with no columns is returned when there are no items or the first item is not
            // a string-keyed dictionary. The caller treats it as no results.
            if (data.Count <= 0 || data[0] is not IDictionary<string, object> firstRow)
                return dataTable;

            // Column types are inferred from the first row's values. For example, a string
            // Store_Loc and a decimal CalcGrossMat give string and decimal columns. A null value
            // in the first row gives a column of type object.
            foreach (KeyValuePair<string, object> kv in firstRow)
            {
                Type type = kv.Value?.GetType() ?? typeof(object);
                dataTable.Columns.Add(kv.Key, Nullable.GetUnderlyingType(type) ?? type);
            }

            // Items that are not dictionaries are skipped, and null values are stored as DBNull. A
            // key that did not appear in the first row throws, and that error is wrapped by the
            // catch below.
            foreach (object? obj in data)
            {
                if (obj is not IDictionary<string, object> row) continue;

                DataRow dr = dataTable.NewRow();
                foreach (KeyValuePair<string, object> kv in row)
                    dr[kv.Key] = kv.Value ?? DBNull.Value;

                dataTable.Rows.Add(dr);
            }

            return dataTable;
        }
        catch (Exception ex)
        {
            // Errors whose message mentions no data or no records become an empty table and reach
            // the no-results path. Every other error is rethrown with the original as the inner
            // exception.
            if (ex.Message.Contains("No data found") || ex.Message.Contains("No records found"))
                return new DataTable();

            throw new Exception($"Database query failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Adds a GuiStore string column holding each row's store code, looked up from Store_Loc. The
    /// table must have a Store_Loc column; an empty table returns before the column is added.
    /// </summary>
    private void EnrichDataTable(DataTable dataTable)
    {
        if (dataTable.Rows.Count == 0)
            return;

        dataTable.Columns.Add("GuiStore", typeof(string));

        foreach (DataRow row in dataTable.Rows)
        {
            string storeLoc = row["Store_Loc"].ToString() ?? "";
            string storeCode = LookupStoreDisplay(storeLoc).gui_Store;
            row["GuiStore"] = storeCode;
        }
    }

    /// <summary>
    /// Opens the context's connection only when it is not already open. If the context has been
    /// disposed, the user is told to restart and the exception is rethrown so the run stops.
    /// </summary>
    private async Task EnsureDatabaseConnectionIsOpen()
    {
        try
        {
            if (_boostDbContext.Database.GetDbConnection().State != ConnectionState.Open)
                await _boostDbContext.Database.OpenConnectionAsync();
        }
        catch (ObjectDisposedException)
        {
            BoostMessageBox.Show(
                "There was an issue with the database connection. " +
                "Please restart the application.",
                "Database Connection Error", BoostMessageBoxType.Warning);
            throw;
        }
    }

    #endregion

    #region Display and Processing Methods

    /// <summary>
    /// Rebuilds the view of the original table from the transfers flag, search text, sort choice
    /// and grouping, then refreshes the totals, summary and empty state. Before the first non-empty
    /// run it does nothing.
    /// </summary>
    private void ApplyFiltersAndSort()
    {
        if (_originalDataTable == null)
            return;

        try
        {
            // The rules class builds a DataTable filter expression from the transfers flag and
            // search text. An empty expression means every row is kept.
            string filterExpression = AdjustmentsReportRules.BuildFilterExpression(IncludeTransfersCheckBox.IsChecked == true, SearchTextBox.Text);

            if (string.IsNullOrEmpty(filterExpression))
            {
                _filteredDataTable = _originalDataTable.Copy();
            }
            else
            {
                // Select returns the matching rows. Clone copies only the schema, and ImportRow
                // then adds those rows to the new table. An invalid expression throws here and is
                // reported by the catch below.
                DataRow[] filteredRows = _originalDataTable.Select(filterExpression);
                _filteredDataTable = _originalDataTable.Clone();

                foreach (DataRow row in filteredRows)
                    _filteredDataTable.ImportRow(row);
            }

            // Apply sorting
            string sortExpression = SortByComboBox.SelectedIndex switch
            {
                1 => "Pr_Code",
                2 => "AdjustmentID",
                _ => "Adj_Date"
            };

            // When grouping, Store_Loc sorts first so each store's rows stay contiguous under its
            // group header. For example, index 1 with grouping gives "Store_Loc ASC, Pr_Code ASC",
            // and index 0 without grouping gives "Adj_Date ASC".
            _filteredDataTable.DefaultView.Sort = GroupByStoreCheckBox.IsChecked == true
                ? $"Store_Loc ASC, {sortExpression} ASC"
                : $"{sortExpression} ASC";

            // Update grouping
            _viewSource = (CollectionViewSource)Resources["AdjustmentsViewSource"];
            // Binding to DefaultView makes the sort string above apply to what the grid shows.
            _viewSource.Source = _filteredDataTable.DefaultView;

            if (GroupByStoreCheckBox.IsChecked == true)
            {
                // Existing descriptions are cleared before adding, so repeated calls never stack a
                // second grouping level.
                _viewSource.GroupDescriptions.Clear();
                _viewSource.GroupDescriptions.Add(new PropertyGroupDescription("Store_Loc"));
            }
            else
            {
                _viewSource.GroupDescriptions.Clear();
            }

            AdjustmentsGrid.ItemsSource = _viewSource.View;

            UpdateGrandTotal();
            UpdateSummary();
            UpdateAllEmptyStates();
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error applying filters: {ex.Message}",
                "Filter Error", BoostMessageBoxType.Warning);
        }
    }

    /// <summary>
    /// Fills each store group's header once its GroupItem loads. The group name is the Store_Loc
    /// value, which is mapped to a code and name and shown with the group's material cost total.
    /// </summary>
    private void GroupItem_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not GroupItem groupItem) return;
        if (groupItem.Content is not CollectionViewGroup group) return;

        string groupName = group.Name?.ToString() ?? "";

        (string gui_Store, string gui_StoreName) = LookupStoreDisplay(groupName);

        // Sums CalcGrossMat over the group's rows and skips DBNull values. For example, 12.5,
        // DBNull and 7.25 total 19.75, shown with N2 formatting in the current culture.
        decimal totalCost = group.Items.Cast<DataRowView>()
            .Where(item => item["CalcGrossMat"] != DBNull.Value)
            .Sum(item => Convert.ToDecimal(item["CalcGrossMat"]));

        string displayText = $"Total material cost for store location '{gui_Store}' ({gui_StoreName}): {totalCost:N2}";

        // Looks for the header TextBlock by name in the group's visual tree. If none is found, the
        // header is left unchanged.
        if (FindVisualChild<TextBlock>(groupItem, "GroupHeaderText") is { } textBlock)
            textBlock.Text = displayText;
    }

    /// <summary>
    /// The grand total shows only in grouped mode and is hidden for an empty or missing table. It
    /// uses the same non-null CalcGrossMat sum as the group headers.
    /// </summary>
    private void UpdateGrandTotal()
    {
        if (_filteredDataTable == null || _filteredDataTable.Rows.Count == 0)
        {
            GrandTotalTextBlock.Visibility = Visibility.Collapsed;
            return;
        }

        if (GroupByStoreCheckBox.IsChecked == true)
        {
            decimal grandTotal = _filteredDataTable.AsEnumerable()
                .Where(r => r["CalcGrossMat"] != DBNull.Value)
                .Sum(r => Convert.ToDecimal(r["CalcGrossMat"]));

            GrandTotalTextBlock.Text = $"Grand Total Material Cost: {grandTotal:N2}";
            GrandTotalTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
            GrandTotalTextBlock.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Binds the per-store summary built by the rules class from the filtered rows and the store
    /// lookup. It is hidden when there are no filtered rows.
    /// </summary>
    private void UpdateSummary()
    {
        if (_filteredDataTable == null || _filteredDataTable.Rows.Count == 0)
        {
            SummaryGroupBox.Visibility = Visibility.Collapsed;
            return;
        }

        var storeGroups = AdjustmentsReportRules.BuildStoreSummary(_filteredDataTable.AsEnumerable(), LookupStoreDisplay);

        SummaryGrid.ItemsSource = storeGroups;
        SummaryGroupBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes the stores, date range and types line above the results, with bold labels. If either
    /// DateVar fails to parse, the exception is swallowed before the inlines are touched, leaving
    /// the text block as it was.
    /// </summary>
    private void DisplayParameterInfo()
    {
        try
        {
            DateTime fromDate = DateTime.ParseExact(AdjFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime toDate = DateTime.ParseExact(AdjToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
            string dateRange = $"{fromDate:dd/MM/yyyy} to {toDate:dd/MM/yyyy}";

            // A full selection is summarized as "All Stores" rather than listing every store code.
            string storeDisplay = StoreSelector.AreAllStoresSelected()
                ? "All Stores"
                : StoreSelector.GetSelectedGuiStoreValues();

            string typeDisplay = AdjustmentTypeSelector.AreAllTypesSelected()
                ? "All Types"
                : AdjustmentTypeSelector.GetSelectedTypeNames();

            ParameterInfoTextBlock.Inlines.Clear();

            var inlines = new List<Inline>
            {
                new Run("Stores: ") { FontWeight = FontWeights.Bold },
                new Run(storeDisplay),
                new Run(" | Date Range: ") { FontWeight = FontWeights.Bold },
                new Run(dateRange),
                new Run(" | Adjustment Types: ") { FontWeight = FontWeights.Bold },
                new Run(typeDisplay)
            };

            ParameterInfoTextBlock.Inlines.AddRange(inlines);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Clears the grids, hides the results and reopens the parameters panel. The overlay is reset
    /// before the message box, which is owned by this control's window.
    /// </summary>
    private void ShowNoResults()
    {
        ClearDataGrid();
        ResultsContainer.Visibility = Visibility.Collapsed;

        ParametersExpander.IsExpanded = true;

        _globalLoadingService?.Reset();

        BoostMessageBox.Show(
            $"No records were found that match the specified criteria.\n\n" +
            $"Please adjust your search parameters and try again.",
            "No Results Found",
            BoostMessageBoxType.Warning,
            BoostMessageBoxButtons.OK,
            Window.GetWindow(this)
        );
    }

    /// <summary>
    /// Shows either the grid or the no-data message and enables both exports only when the grid has
    /// items. With a null grid, the lifted comparison null &gt; 0 is false, so everything reads as
    /// empty.
    /// </summary>
    private void UpdateAllEmptyStates()
    {
        bool hasContent = AdjustmentsGrid?.Items.Count > 0;

        if (AdjustmentsGrid != null) AdjustmentsGrid.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        if (NoDataMessage != null) NoDataMessage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
        if (ExportButton != null) ExportButton.IsEnabled = hasContent;
        if (ExportRawButton != null) ExportRawButton.IsEnabled = hasContent;
    }

    /// <summary>
    /// Only the grid bindings are cleared; the original and filtered tables are kept.
    /// </summary>
    private void ClearDataGrid()
    {
        AdjustmentsGrid.ItemsSource = null;
        SummaryGrid.ItemsSource = null;
    }

    /// <summary>
    /// Puts the view back to its pre-run state on the dispatcher thread. Clearing the search box
    /// means a new run starts without a search filter.
    /// </summary>
    private async Task ResetAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            ClearDataGrid();
            ResultsContainer.Visibility = Visibility.Collapsed;
            SearchTextBox?.Clear();
            // Assigning Text also removes the bold inlines written by DisplayParameterInfo.
            ParameterInfoTextBlock.Text = string.Empty;
            GrandTotalTextBlock.Visibility = Visibility.Collapsed;
            SummaryGroupBox.Visibility = Visibility.Collapsed;
            ParametersExpander.IsExpanded = true;
            ToggleArrowText.Text = "▲";
            UpdateAllEmptyStates();
        });
    }

    #endregion

    #region Event Handlers - UI Controls

    /// <summary>
    /// Unloading persists the column layout, and Dispose saves it again.
    /// </summary>
    private void AdjustmentsReportControl_Unloaded(object? sender, RoutedEventArgs e)
    {
        SaveViewSettings();
    }

    private void ParametersExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // Keeps the arrow in step with the expander, whether the user or the code changes
        // IsExpanded.
        ToggleArrowText.Text = "▲";
    }

    private void ParametersExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        ToggleArrowText.Text = "▼";
    }

    /// <summary>
    /// The custom toggle button only flips IsExpanded; the Expanded and Collapsed handlers update
    /// the arrow.
    /// </summary>
    private void ExpanderToggleButton_Click(object sender, RoutedEventArgs e)
    {
        ParametersExpander.IsExpanded = !ParametersExpander.IsExpanded;
    }

    /// <summary>
    /// Ignored until a report has rows. Afterwards the view is rebuilt and the new choice is saved
    /// straight away.
    /// </summary>
    private void SortByComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_originalDataTable == null) return;
        ApplyFiltersAndSort();
        SaveParameters();
    }

    private void GroupByStoreCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_originalDataTable == null) return;
        ApplyFiltersAndSort();
        SaveParameters();
    }

    private void IncludeTransfersCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_originalDataTable == null) return;
        ApplyFiltersAndSort();
        SaveParameters();
    }

    /// <summary>
    /// The search applies when the box loses focus, not on each keystroke.
    /// </summary>
    private void FilterTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_originalDataTable != null) ApplyFiltersAndSort();
    }

    /// <summary>
    /// Enter and Tab both apply the search. Only Enter is marked handled, so Tab still moves focus
    /// on.
    /// </summary>
    private void FilterTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Tab)) return;

        if (_originalDataTable != null) ApplyFiltersAndSort();

        if (e.Key is Key.Enter) e.Handled = true;
    }

    /// <summary>
    /// Clearing the search keeps the transfers flag, sort and grouping as they are.
    /// </summary>
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Text = "";
        if (_originalDataTable != null) ApplyFiltersAndSort();
    }

    /// <summary>
    /// Clicking elsewhere on the control moves focus to the grid and drops any selection in both
    /// grids, but only while results are visible. A failure to focus is ignored so the selections
    /// are still cleared.
    /// </summary>
    private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ResultsContainer.Visibility != Visibility.Visible)
            return;

        try
        {
            AdjustmentsGrid?.Focus();
        }
        catch { }
        AdjustmentsGrid?.UnselectAll();
        SummaryGrid?.UnselectAll();
    }

    /// <summary>
    /// Reordering a column persists the layout at once.
    /// </summary>
    private void AdjustmentsGrid_ColumnDisplayIndexChanged(object? sender, DataGridColumnEventArgs e)
    {
        SaveViewSettings();
    }

    #endregion

    #region Error Handling

    /// <summary>
    /// Shows the database exception's message as a warning without rethrowing.
    /// </summary>
    private static void HandleDatabaseError(SqlException sqlEx)
    {
        BoostMessageBox.Show(
            $"Database error occurred: {sqlEx.Message}",
            "Database Error", BoostMessageBoxType.Warning);
    }

    private static void HandleGeneralError(Exception ex)
    {
        BoostMessageBox.Show(
            $"An unexpected error occurred: {ex.Message}",
            "Error", BoostMessageBoxType.Warning);
    }

    #endregion

    #region Column Visibility

    /// <summary>
    /// The "Store" column can never be hidden. The grid layout is stored under its own key,
    /// separate from the report parameters.
    /// </summary>
    private void InitializeColumnVisibility()
    {
        var unremovableColumns = new[] { "Store" };

        AdjustmentsColumnVisibilityControl.SetSettingsManager(_settingsManager);
        AdjustmentsColumnVisibilityControl.Initialize(
            AdjustmentsGrid,
            "AdjustmentsReport/Grid",
            unremovableColumns);
    }

    /// <summary>
    /// Only hands over the settings manager during startup, since the grid has no data yet.
    /// </summary>
    private void InitializeColumnVisibilityWithSettings()
    {
        AdjustmentsColumnVisibilityControl?.SetSettingsManager(_settingsManager);
    }

    #endregion

    #region Export Methods

    /// <summary>
    /// Exports the filtered rows, so the workbook matches the current search, transfers flag and
    /// grouping. Cancelling the dialog returns before the overlay is shown. On success the file is
    /// opened with its default shell handler.
    /// </summary>
    private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_filteredDataTable == null || _filteredDataTable.Rows.Count == 0)
        {
            BoostMessageBox.Show("There is no data to export.", "Export Error",
                BoostMessageBoxType.Warning);
            return;
        }

        try
        {
            string dateRange = FormatDateRangeForFileName();
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"Inventory Adjustments Report {dateRange}",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (saveFileDialog.ShowDialog() != true)
                return;

            _globalLoadingService?.ShowLoading("Exporting to Excel...");

            await ExportToExcelAsync(saveFileDialog.FileName);
            _globalLoadingService?.Reset();

            var startInfo = new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true };
            Process.Start(startInfo);

            BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                BoostMessageBoxType.Information);
        }
        catch (Exception ex)
        {
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"An error occurred during export: {ex.Message}",
                "Export Error", BoostMessageBoxType.Warning);
        }
    }

    /// <summary>
    /// Builds a Parameters sheet followed by either one sheet per store in grouped mode or a single
    /// Adjustments sheet. Display strings, the store lookup and a copy of the filtered table are
    /// gathered before Task.Run; the workbook is then built and saved off the calling thread.
    /// </summary>
    private async Task ExportToExcelAsync(string fileName)
    {
        bool isGrouped = GroupByStoreCheckBox.IsChecked == true;
        bool allStoresSelected = StoreSelector.AreAllStoresSelected();
        string storeDisplay = allStoresSelected
            ? "All Stores"
            : StoreSelector.GetSelectedGuiStoreValues();
        string typeDisplay = AdjustmentTypeSelector.AreAllTypesSelected()
            ? "All Types"
            : AdjustmentTypeSelector.GetSelectedTypeNames();
        DataTable dataTable = _filteredDataTable.Copy();
        // These key and flag columns are left out of the exported sheets.
        var excludeColumns = new[] { "AdjustmentID", "IsTransfer", "Store_Loc" };
        ColumnConfiguration? columnConfig =
            ReportColumnConfigurations.GetAdjustmentsReportColumnConfiguration(nameof(AdjustmentsGrid));

        // Store names are looked up once per distinct Store_Loc before Task.Run, so the background
        // work does not call the selector.
        var storeLookup = new Dictionary<string, (string gui_Store, string gui_StoreName)>();
        if (isGrouped)
        {
            foreach (DataRow row in dataTable.Rows)
            {
                string storeLoc = row["Store_Loc"].ToString() ?? "";
                if (!storeLookup.ContainsKey(storeLoc))
                    storeLookup[storeLoc] = LookupStoreDisplay(storeLoc);
            }
        }

        await Task.Run(() =>
        {
            using var workbook = new XLWorkbook();
            IXLWorksheet? parametersSheet = workbook.Worksheets.Add("Parameters");
            string adjustmentTypesRow = $"Adjustment Types: {typeDisplay}";
            if (isGrouped)
            {
                // In grouped mode the grand total is appended to the types line on a new line
                // within the parameters sheet.
                decimal grandTotalMaterialCost = dataTable.AsEnumerable()
                    .Where(r => r["CalcGrossMat"] != DBNull.Value)
                    .Sum(r => Convert.ToDecimal(r["CalcGrossMat"]));
                adjustmentTypesRow += $"\nGrand Total Material Cost: {grandTotalMaterialCost:N2}";
            }
            _exportService.ExportParametersToWorksheet(parametersSheet, "Inventory Adjustments Report",
                AdjFromDate, AdjToDate, storeDisplay, "", adjustmentTypesRow);

            if (isGrouped)
            {
                // Stores are ordered by the Store_Loc string, so "10" sorts before "9". An unknown
                // key falls back to the key itself with an empty name.
                foreach (var storeGroup in dataTable.AsEnumerable()
                             .GroupBy(r => r["Store_Loc"].ToString() ?? "")
                             .OrderBy(g => g.Key))
                {
                    (string gui_Store, string gui_StoreName) = storeLookup
                        .GetValueOrDefault(storeGroup.Key, (storeGroup.Key, ""));
                    // Worksheet names longer than 31 characters are cut to 31, the Excel
                    // sheet-name limit enforced by ClosedXML.
                    string displayName = $"Store {gui_Store}";
                    if (displayName.Length > 31)
                        displayName = displayName.Substring(0, 31);

                    var filteredTable = dataTable.Clone();
                    foreach (DataRow row in storeGroup)
                        filteredTable.ImportRow(row);

                    IXLWorksheet? storeWorksheet = workbook.Worksheets.Add(displayName);
                    _exportService.ExportDataGridToWorksheet(AdjustmentsGrid, storeWorksheet, columnConfig,
                        filteredTable, excludeColumns);

                    // The store's total is written in the first column, one row below the last row
                    // used by the exported data.
                    int totalRow = storeWorksheet.LastRowUsed().RowNumber() + 1;
                    decimal storeTotalMaterialCost = storeGroup
                        .Where(r => r["CalcGrossMat"] != DBNull.Value)
                        .Sum(r => Convert.ToDecimal(r["CalcGrossMat"]));
                    storeWorksheet.Cell(totalRow, 1).Value =
                        $"Total material cost for store location '{gui_Store}': {storeTotalMaterialCost:N2}";
                    storeWorksheet.Cell(totalRow, 1).Style.Font.Bold = true;
                }
            }
            else
            {
                IXLWorksheet? mainWorksheet = workbook.Worksheets.Add("Adjustments");
                _exportService.ExportDataGridToWorksheet(AdjustmentsGrid, mainWorksheet, columnConfig,
                    dataTable, excludeColumns);
            }

            // The using declaration disposes the workbook after SaveAs. A save failure propagates
            // to the click handler's catch.
            workbook.SaveAs(fileName);
        });
    }

    /// <summary>
    /// Exports the original unfiltered rows, so the search text and transfers flag do not limit the
    /// CSV, and the same key columns are excluded.
    /// </summary>
    private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
    {
        if (_originalDataTable == null || _originalDataTable.Rows.Count == 0)
        {
            BoostMessageBox.Show("There is no data to export.", "Export Error",
                BoostMessageBoxType.Warning);
            return;
        }

        try
        {
            string dateRange = FormatDateRangeForFileName();
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                DefaultExt = "csv",
                FileName = $"Inventory Adjustments {dateRange}.csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (saveFileDialog.ShowDialog() != true)
                return;

            _globalLoadingService?.ShowLoading("Exporting to CSV...");

            var excludeColumns = new[] { "AdjustmentID", "IsTransfer", "Store_Loc" };
            await _exportService.ExportUnifiedDataGridToCsvAsync(
                AdjustmentsGrid,
                saveFileDialog.FileName,
                _originalDataTable,
                excludeColumns);

            _globalLoadingService?.Reset();

            var startInfo = new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true };
            Process.Start(startInfo);

            BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                BoostMessageBoxType.Information);
        }
        catch (Exception ex)
        {
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"Error exporting to CSV: {ex.Message}",
                "Export Error", BoostMessageBoxType.Warning);
        }
    }

    /// <summary>
    /// Builds the date part of an export file name from both DateVar values. If either fails to
    /// parse, the current date is used instead.
    /// </summary>
    private string FormatDateRangeForFileName()
    {
        try
        {
            DateTime fromDate = DateTime.ParseExact(AdjFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime toDate = DateTime.ParseExact(AdjToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
            return ExportFileNames.DateRange(fromDate, toDate);
        }
        catch
        {
            return ExportFileNames.Date(DateTime.Now);
        }
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Depth-first search of the visual tree that returns the first T met in pre-order. It also
    /// requires a matching Name when one is given; with a null name, any T matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent, string? name = null) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            // An element that does not match is still searched below, so a nested named element
            // can be found under an unnamed one.
            if (child is T typedChild && (name == null || child is FrameworkElement { Name: var childName }
                                                       && childName == name))
                return typedChild;


            T? result = FindVisualChild<T>(child, name);
            if (result != null) return result;
        }

        return null;
    }

    #endregion

    #region IDisposable Implementation

    /// <summary>
    /// Managed cleanup runs only on the disposing path and at most once. The finalizer path only
    /// sets the flag, because the WPF objects it would touch may already be gone.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed) return;
        if (disposing)
        {
            SaveViewSettings();
            // Flushes the settings manager so the layout saved just above is written before the
            // control goes away.
            _settingsManager.SaveImmediately();
            AdjustmentsColumnVisibilityControl?.Cleanup();
            Unloaded -= AdjustmentsReportControl_Unloaded;
            ParametersExpander.Expanded -= ParametersExpander_Expanded;
            ParametersExpander.Collapsed -= ParametersExpander_Collapsed;
            AdjustmentsGrid.ColumnDisplayIndexChanged -= AdjustmentsGrid_ColumnDisplayIndexChanged;
            // Disposing and nulling both tables also makes the change handlers return early if
            // they fire afterwards.
            _originalDataTable?.Dispose();
            _filteredDataTable?.Dispose();
            _originalDataTable = null;
            _filteredDataTable = null;
            ClearDataGrid();
            StoreSelector?.Reset();
        }

        _disposed = true;
    }

    public void Dispose()
    {
        // After explicit disposal the finalizer has nothing left to do, so it is suppressed.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~AdjustmentsReportControl()
    {
        // Reached only when Dispose was never called; it runs the non-disposing path, which skips
        // all managed cleanup.
        Dispose(false);
    }

    #endregion
}
