/*
 * Drives a WPF supplier summary report: it loads one result set from the database, shows it in a
 * grid, filters it in memory, and exports the visible rows to Excel or CSV. InitializeControlAsync
 * must run first: it restores the saved YTD method and the Exclude Inactive setting, reads the
 * financial-year start month, then runs the query. The query result is kept as an unfiltered
 * master table, and every filter pass rebuilds a filtered copy from it that becomes the grid's
 * source. Several bool flags are shared across handlers so that filter passes don't overlap and
 * focus changes don't re-run them.
 */
using Boost.App.Core.Data;
using Boost.App.Core.Services;
using Boost.App.Core.Interfaces;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using Boost.App.Core;
using Boost.App.Reports.Components;
using Boost.App.UI.Behaviors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Reports
{
    public sealed partial class SupplierSummaryControl : UserControl, IReportControl, IDisposable
    {
        /// <summary>
        /// The scoped context runs the report query, and the connection is opened on demand before
        /// each run. The factory makes short-lived contexts for the option lookup.
        /// </summary>
        private readonly IAuthenticationService _authService;
        private readonly BoostDbContext _boostDbContext;
        private readonly IBoostDbContextFactory _dbContextFactory;
        private readonly ReportExportService _exportService;
        private bool _disposed;
        /// <summary>
        /// Rows currently bound to the grid, rebuilt from _originalDataTable on every filter pass.
        /// Both exports read this table.
        /// </summary>
        private DataTable? _filteredDataTable;
        private ILoadingService? _globalLoadingService;
        /// <summary>
        /// True while the calendar popup is open, so that the date box losing focus to the calendar
        /// does not start a filter pass.
        /// </summary>
        private bool _isCalendarSelecting;
        /// <summary>
        /// Set while a YTD method change re-runs the query, and also used to disable the combo box
        /// until it finishes.
        /// </summary>
        private bool _isExecutingReport;
        /// <summary>
        /// Set for the whole of a filter pass. Every filter handler returns early while it is true,
        /// so passes never overlap.
        /// </summary>
        private bool _isFiltering;
        /// <summary>
        /// Suppresses the YTD combo's SelectionChanged handler while the saved selection is being
        /// restored.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Unfiltered copy of the last query result. It is null until the first query returns rows,
        /// and while it is null ApplyFilters does nothing.
        /// </summary>
        private DataTable? _originalDataTable;
        private readonly UserSettingsManager _settingsManager = new();
        private YtdCalculationMethod _currentYtdMethod = YtdCalculationMethod.FinancialYear;
        /// <summary>
        /// Falls back to 4 until LoadFYStartMonthAsync replaces it with the stored option or the
        /// country default.
        /// </summary>
        private int _fyStartMonth = 4;  // Loaded from BoostOption at initialization
        private const string YtdMethodSettingsKey = "SupplierSummary/YtdMethod";
        private const string ExcludeInactiveSettingsKey = "SupplierSummary/ExcludeInactive";
        private const string FYFirstMonthParameter = "FY_FirstMonth";
        /// <summary>
        /// Last applied date text. A focus change only re-filters when the trimmed text differs
        /// from this value.
        /// </summary>
        private string _previousDateText = "";
        private string _previousSearchText = "";

        /// <summary>
        /// Pause taken before and after the background filtering, in milliseconds.
        /// </summary>
        private const int FilterDelayMs = 50;

        public SupplierSummaryControl(BoostDbContext boostDbContext,
            IAuthenticationService authService,
            IBoostDbContextFactory dbContextFactory)
        {
            // Each dependency is required, and a null one throws here before any UI is built.
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _exportService = new ReportExportService();

            InitializeComponent();
            // InitializeComponent must run first, because the handlers attached next need the
            // named controls it creates.
            DataContext = this;
            InitializeEventHandlers();
        }

        /// <summary>
        /// Must complete before the user can interact, because it seeds the previous-text fields
        /// and the YTD method that the handlers compare against.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                // Restoring the combo selection below fires SelectionChanged, and this flag makes
                // that handler ignore it.
                _isInitializing = true;

                _globalLoadingService?.ShowLoading("Initializing supplier summary report...");

                ConfigureTabOrder();
                InitializeColumnVisibilityWithSettings();

                // Load FY start month from database before YTD method selection
                await LoadFYStartMonthAsync();

                // The FY month has to be known before this, because the period description it
                // writes uses _fyStartMonth.
                InitializeYtdMethodSelection();
                // Setting IsChecked raises the Checked handler. On the first run no table is
                // loaded yet, so the filter pass it starts returns at once.
                InitializeExcludeInactiveCheckbox();

                // Seeds the previous values so that the first focus change without an edit does
                // not trigger a filter pass.
                _previousSearchText = SearchTextBox.Text.Trim();
                _previousDateText = LastInvoiceDateFilter.Text.Trim();
                _isCalendarSelecting = false;
                // Cleared before the query so that later YTD changes are handled normally.
                _isInitializing = false;

                // Failures from the query propagate to the catch below, which turns them into a
                // warning.
                await ExecuteReportAsync();
            }
            catch (Exception ex)
            {
                _isInitializing = false;
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error initializing Supplier Summary report: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning);
            }
            finally
            {
                // Runs on both success and failure, so the loading overlay is hidden on every
                // path.
                _globalLoadingService?.Reset();
            }
        }

        /// <summary>
        /// Optional host overlay. Every use is null-conditional, so the control works without one.
        /// </summary>
        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region UI Configuration and Event Handlers

        /// <summary>
        /// Configures tab order for improved keyboard navigation.
        /// Tab order: Filters (ExcludeInactive, YtdMethod) → Columns → Date filter → Search → Clear → Export buttons
        /// </summary>
        private void ConfigureTabOrder()
        {
            var tabIndex = 0;

            // Filters (left to right in row 1)
            ExcludeInactiveCheckBox.TabIndex = tabIndex++;
            YtdMethodComboBox.TabIndex = tabIndex++;

            // Columns dropdown
            SuppliersColumnVisibilityControl.TabIndex = tabIndex++;

            // Date filter (row 2)
            LastInvoiceDateFilter.TabIndex = tabIndex++;

            // Search text
            SearchTextBox.TabIndex = tabIndex++;

            // Clear button
            ClearFiltersButton.TabIndex = tabIndex++;

            // Export buttons at the end
            ExportButton.TabIndex = tabIndex++;
            // The last control takes the final index without incrementing, which gives eight stops
            // numbered 0 to 7.
            ExportRawButton.TabIndex = tabIndex;
        }

        /// <summary>
        /// Initializes event handlers for the control.
        /// </summary>
        private void InitializeEventHandlers()
        {
            // Each subscription here has a matching removal in UnsubscribeFromEvents. Add or
            // remove both together.
            Unloaded += SupplierSummaryControl_Unloaded;
            SuppliersGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            SearchTextBox.LostFocus += FilterTextBox_LostFocus;
            SearchTextBox.KeyDown += FilterTextBox_KeyDown;
            YtdMethodComboBox.SelectionChanged += YtdMethodComboBox_SelectionChanged;
            ExcludeInactiveCheckBox.Checked += ExcludeInactiveCheckBox_CheckedChanged;
            ExcludeInactiveCheckBox.Unchecked += ExcludeInactiveCheckBox_CheckedChanged;
            LastInvoiceDateFilter.LostFocus += DateFilter_LostFocus;
        }

        private void SaveViewSettings()
        {
            // Save supplier summary grid column visibility settings
            SuppliersColumnVisibilityControl?.SaveSettings();
        }

        /// <summary>
        /// Persists column visibility whenever the control leaves the visual tree, not only on
        /// Dispose.
        /// </summary>
        private void SupplierSummaryControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveViewSettings();
        }

        /// <summary>
        /// The YTD method changes the query itself rather than an in-memory filter, so a change
        /// re-runs the whole report and saves the choice.
        /// </summary>
        private async void YtdMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Ignores the selections made while restoring settings and those made while no
                // item is selected.
                if (_isInitializing || YtdMethodComboBox.SelectedItem == null) return;
                if (_isExecutingReport) return;

                // Each combo item carries the enum's integer value as a string Tag. An item with
                // no parseable Tag is skipped without any change.
                if (YtdMethodComboBox.SelectedItem is not ComboBoxItem selectedItem ||
                    selectedItem.Tag is not string tagValue ||
                    !int.TryParse(tagValue, out var methodValue))
                    return;

                _currentYtdMethod = (YtdCalculationMethod)methodValue;

                UpdateYtdPeriodDescription();

                var settings = new Dictionary<string, object>
                {
                    ["YtdMethod"] = (int)_currentYtdMethod
                };
                // Saved before the re-run, so the choice is kept even if the query fails.
                _settingsManager.SaveWindowSettings(YtdMethodSettingsKey, settings);

                // The query is re-run only when a previous run returned rows. Otherwise only the
                // method and description change.
                if (_originalDataTable != null && _originalDataTable.Rows.Count > 0)
                {
                    _isExecutingReport = true;
                    YtdMethodComboBox.IsEnabled = false;

                    await ExecuteReportAsync();
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error updating report: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning);
            }
            finally
            {
                // Always re-enables the combo box, including after an error.
                _isExecutingReport = false;
                YtdMethodComboBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes the date range shown next to the combo box. For example, with Rolling12Months on
        /// 15/03/2025 it shows "(15/03/2024 - Today)", and with CalendarYear it shows "(01/01/2025
        /// - Today)".
        /// </summary>
        private void UpdateYtdPeriodDescription()
        {
            var asOfDate = DateTime.Today;

            var periodText = _currentYtdMethod switch
            {
                YtdCalculationMethod.FinancialYear => $"({SupplierSummaryRules.GetFinancialYearStart(asOfDate, _fyStartMonth):dd/MM/yyyy} - Today)",
                YtdCalculationMethod.CalendarYear => $"(01/01/{asOfDate.Year} - Today)",
                YtdCalculationMethod.Rolling12Months => $"({asOfDate.AddMonths(-12):dd/MM/yyyy} - Today)",
                _ => ""
            };

            if (YtdPeriodText != null)
                YtdPeriodText.Text = periodText;
        }

        /// <summary>
        /// Loads the FY start month from the database.
        /// </summary>
        private async Task LoadFYStartMonthAsync()
        {
            try
            {
                // Uses its own short-lived context from the factory, separate from the one that
                // runs the report query.
                await using var dbContext = _dbContextFactory.CreateDbContext();
                var fyMonthValue = await dbContext.BoostOptions
                    .Where(o => o.Parameter == FYFirstMonthParameter)
                    .Select(o => o.Value)
                    .FirstOrDefaultAsync();

                // Only a numeric value from 1 to 12 is accepted. A missing row, non-numeric text
                // or an out-of-range number all fall back to the country default.
                if (fyMonthValue != null && int.TryParse(fyMonthValue, out var fyMonth) && fyMonth >= 1 && fyMonth <= 12)
                {
                    _fyStartMonth = fyMonth;
                }
                else
                {
                    // Default based on country
                    _fyStartMonth = GetDefaultFYStartMonth();
                }
            }
            catch
            {
                // On error, use default
                _fyStartMonth = GetDefaultFYStartMonth();
            }
        }

        /// <summary>
        /// Gets the default FY start month based on organization country.
        /// </summary>
        private int GetDefaultFYStartMonth()
        {
            // An organization whose country code is "AU" starts its year in month 7. Every other
            // organization starts in month 4.
            return _authService.CurrentOrganization.Country == "AU" ? 7 : 4;
        }

        /// <summary>
        /// Restores the saved YTD method and selects the matching combo item. It runs while
        /// _isInitializing is set, so selecting the item does not re-run the report.
        /// </summary>
        private void InitializeYtdMethodSelection()
        {
            var settings = _settingsManager.LoadWindowSettings(YtdMethodSettingsKey);
            var savedMethod = YtdCalculationMethod.FinancialYear;

            if (settings.TryGetValue("YtdMethod", out var methodValue))
            {
                // The stored value may arrive as an int or a long. Either one is used only if it
                // names a defined enum member, and anything else leaves FinancialYear.
                if (methodValue is int intMethodValue &&
                    Enum.IsDefined(typeof(YtdCalculationMethod), intMethodValue))
                {
                    savedMethod = (YtdCalculationMethod)intMethodValue;
                }
                else if (methodValue is long longMethodValue &&
                         Enum.IsDefined(typeof(YtdCalculationMethod), (int)longMethodValue))
                {
                    savedMethod = (YtdCalculationMethod)(int)longMethodValue;
                }
            }

            _currentYtdMethod = savedMethod;

            // Matches the method against each item's numeric Tag. The cast in the foreach header
            // assumes every item is a ComboBoxItem.
            foreach (ComboBoxItem item in YtdMethodComboBox.Items)
            {
                if (item.Tag is string tagValue && int.TryParse(tagValue, out var methodCode))
                {
                    if (methodCode == (int)_currentYtdMethod)
                    {
                        YtdMethodComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // When no item's Tag matches, this falls back to the first item and to FinancialYear.
            if (YtdMethodComboBox.SelectedItem == null && YtdMethodComboBox.Items.Count > 0)
            {
                YtdMethodComboBox.SelectedIndex = 0;
                _currentYtdMethod = YtdCalculationMethod.FinancialYear;
            }

            UpdateYtdPeriodDescription();
        }

        /// <summary>
        /// Opens the scoped context's connection only when it is not already open, so repeated
        /// report runs reuse it.
        /// </summary>
        private async Task EnsureDatabaseConnectionIsOpen()
        {
            try
            {
                if (_boostDbContext.Database.GetDbConnection().State != ConnectionState.Open)
                {
                    await _boostDbContext.Database.OpenConnectionAsync();
                }
            }
            catch (ObjectDisposedException)
            {
                BoostMessageBox.Show("There was an issue with the database connection. " +
                    "Please restart the application.", "Database Connection Error",
                    BoostMessageBoxType.Warning);
                // Rethrown after the message so that the caller's own error handling still runs.
                throw;
            }
        }

        #endregion

        #region Report Execution

        /// <summary>
        /// Runs the query, stores the result as the master table, then filters it into the grid.
        /// With no rows it hides the results and tells the user instead.
        /// </summary>
        private async Task ExecuteReportAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Fetching supplier data...");

                await EnsureDatabaseConnectionIsOpen();

                var dataTable = await ExecuteReportQueryAsync();

                // A null table, a table with no rows, and the empty table returned for "no data"
                // errors all end in ShowNoResults.
                if (dataTable?.Rows != null && dataTable.Rows.Count > 0)
                {
                    _globalLoadingService?.ShowLoading("Processing results...");

                    // The copy becomes the master that every later filter pass starts from, and it
                    // replaces any previous result.
                    _originalDataTable = dataTable.Copy();
                    ResultsContainer.Visibility = Visibility.Visible;
                    await ApplyFilters();

                    // Column visibility is set up only after the grid has been given its rows.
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
                // Rethrown so that InitializeControlAsync or the YTD handler can show the error.
                throw;
            }
        }

        /// <summary>
        /// Turns the rows returned by SuppSumm_Execute into a DataTable. The rows are read as
        /// dictionaries keyed by column name, and the conversion runs on a worker thread.
        /// </summary>
        private async Task<DataTable?> ExecuteReportQueryAsync()
        {
            try
            {
                var results = await _boostDbContext.SuppSumm_Execute(_currentYtdMethod, _fyStartMonth);

                return await Task.Run(() =>
                {
                    var dataTable = new DataTable();

                    if (results.Count <= 0) return dataTable;
                    // Columns come only from the first row's keys and value types. A null value
                    // there gives an object column, which accepts any value.
                    if (results[0] is not IDictionary<string, object?> firstRow) return dataTable;

                    foreach (var kvp in firstRow)
                    {
                        var columnType = kvp.Value?.GetType() ?? typeof(object);
                        dataTable.Columns.Add(kvp.Key, Nullable.GetUnderlyingType(columnType) ?? columnType);
                    }

                    foreach (var row in results)
                    {
                        // Rows that are not dictionaries are skipped. Nulls are stored as DBNull
                        // so the table and its filter expressions see proper empty values.
                        if (row is not IDictionary<string, object?> rowDict) continue;
                        var dataRow = dataTable.NewRow();
                        foreach (var kvp in rowDict)
                        {
                            dataRow[kvp.Key] = kvp.Value ?? DBNull.Value;
                        }
                        dataTable.Rows.Add(dataRow);
                    }

                    return dataTable;
                });
            }
            catch (Exception ex)
            {
                // Messages containing "No data found" or "No records found" count as an empty
                // result rather than a failure. Any other error is wrapped with a "Database query
                // failed" prefix.
                if (ex.Message.Contains("No data found") || ex.Message.Contains("No records found"))
                {
                    return new DataTable();
                }
                throw new Exception("Database query failed: " + ex.Message, ex);
            }
        }
        #endregion

        #region Filtering Logic

        /// <summary>
        /// Turns a filter pass's busy state on or off together: the wait cursor, the overlay, and
        /// every filter input.
        /// </summary>
        private void SetFilteringState(bool isFiltering)
        {
            _isFiltering = isFiltering;

            Mouse.OverrideCursor = isFiltering ? Cursors.Wait : null;
            if (FilteringOverlay != null)
                FilteringOverlay.Visibility = isFiltering ? Visibility.Visible : Visibility.Collapsed;

            SearchTextBox.IsEnabled = !isFiltering;
            LastInvoiceDateFilter.IsEnabled = !isFiltering;
            CalendarButton.IsEnabled = !isFiltering;
            ClearFiltersButton.IsEnabled = !isFiltering;
            ExcludeInactiveCheckBox.IsEnabled = !isFiltering;
            SuppliersColumnVisibilityControl.IsEnabled = !isFiltering;

            if (isFiltering)
            {
                ExportButton.IsEnabled = false;
                ExportRawButton.IsEnabled = false;
            }
            else
            {
                // When filtering ends, the export buttons are re-enabled only if the grid now has
                // items.
                UpdateExportButtonStates();
            }
        }

        /// <summary>
        /// Starts a filter pass without awaiting it, so event handlers return immediately. Errors
        /// are handled inside ApplyFiltersSafelyAsync.
        /// </summary>
        private void ApplyFiltersAsync()
        {
            _ = ApplyFiltersSafelyAsync();
        }

        /// <summary>
        /// Catches anything ApplyFilters lets through and shows it as a warning through the
        /// dispatcher.
        /// </summary>
        private async Task ApplyFiltersSafelyAsync()
        {
            try
            {
                await ApplyFilters();
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    BoostMessageBox.Show($"Filter error: {ex.Message}", "Filter Error",
                        BoostMessageBoxType.Warning);
                });
            }
        }

        /// <summary>
        /// Rebuilds _filteredDataTable from the master table using the current search, status and
        /// date inputs, then binds the result to the grid.
        /// </summary>
        private async Task ApplyFilters()
        {
            if (_originalDataTable == null) return;
            // A pass that starts while another is running returns here, and its input changes are
            // not applied until the next trigger.
            if (_isFiltering) return;

            try
            {
                SetFilteringState(true);

                // All control values are read on the UI thread before the work moves to a worker
                // thread.
                var searchText = SearchTextBox.Text.Trim();
                var excludeInactive = ExcludeInactiveCheckBox.IsChecked ?? false;
                var dateText = LastInvoiceDateFilter.Text.Trim();
                var dateDefaultDisplay = LastInvoiceDateFilter.DefaultDisplay;
                var dateVar = LastInvoiceDateFilter.DateVar;
                var dateDefaultVar = LastInvoiceDateFilter.DefaultDateVar;

                // An empty expression means no filter is active.
                var filterExpression = SupplierSummaryRules.BuildFilterExpression(searchText, excludeInactive, dateText, dateDefaultDisplay, dateVar, dateDefaultVar);
                // The short delay lets the overlay and wait cursor render before the filtering
                // work starts.
                await Task.Delay(FilterDelayMs);

                DataTable? filteredTable = null;
                await Task.Run(() =>
                {
                    if (string.IsNullOrEmpty(filterExpression))
                    {
                        // With no filter, the grid gets a full copy, so the master table is never
                        // bound directly.
                        filteredTable = _originalDataTable.Copy();
                        return;
                    }

                    var filteredRows = _originalDataTable.Select(filterExpression);
                    // Clone copies only the schema, and ImportRow then copies in each matching
                    // row.
                    filteredTable = _originalDataTable.Clone();
                    foreach (var row in filteredRows)
                    {
                        filteredTable.ImportRow(row);
                    }
                });

                // The grid is rebound on the dispatcher, and the empty state and export buttons
                // are updated from the new item count.
                await Dispatcher.InvokeAsync(() =>
                {
                    _filteredDataTable = filteredTable;
                    SuppliersGrid.ItemsSource = _filteredDataTable?.DefaultView;
                    UpdateAllEmptyStates();
                });

                await Task.Delay(FilterDelayMs);
            }
            catch (Exception ex)
            {
                SetFilteringState(false);
                BoostMessageBox.Show($"Error applying filters: {ex.Message}", "Filter Error",
                    BoostMessageBoxType.Warning);
            }
            finally
            {
                // Always releases the busy state, including when a pass fails.
                SetFilteringState(false);
            }
        }

        #endregion

        #region Data Display and State Management

        /// <summary>
        /// Clears the grid, hides the results area, and shows an informational message owned by the
        /// hosting window.
        /// </summary>
        private void ShowNoResults()
        {
            ClearDataGrid();
            ResultsContainer.Visibility = Visibility.Collapsed;
            _globalLoadingService?.Reset();

            BoostMessageBox.Show("No supplier records were found in the system.", "No Results Found",
                BoostMessageBoxType.Information, BoostMessageBoxButtons.OK, owner: Window.GetWindow(this));
        }

        private void UpdateAllEmptyStates()
        {
            UpdateSuppliersEmptyState();
            UpdateExportButtonStates();
        }

        private void UpdateSuppliersEmptyState()
        {
            // With no grid, hasData is false, because a null count compared with 0 is false.
            var hasData = SuppliersGrid?.Items.Count > 0;

            if (SuppliersGrid != null)
                SuppliersGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            if (NoDataMessage != null)
                NoDataMessage.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Both export buttons are enabled only while the grid shows at least one row.
        /// </summary>
        private void UpdateExportButtonStates()
        {
            var hasData = SuppliersGrid?.Items.Count > 0;
            if (ExportButton != null) ExportButton.IsEnabled = hasData;
            if (ExportRawButton != null) ExportRawButton.IsEnabled = hasData;
        }

        private void ClearDataGrid()
        {
            SuppliersGrid.ItemsSource = null;
        }
        #endregion

        #region Event Handlers for Filters

        /// <summary>
        /// Filtering by search text happens only when the box loses focus and its trimmed text has
        /// changed since the last pass.
        /// </summary>
        private void FilterTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isFiltering) return;

            var newSearchText = SearchTextBox.Text.Trim();

            if (newSearchText == _previousSearchText) return;

            _previousSearchText = newSearchText;
            ApplyFiltersAsync();
        }

        /// <summary>
        /// Enter and Tab move focus to the grid, which raises LostFocus on the search box and so
        /// applies the search.
        /// </summary>
        private void FilterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (_isFiltering) return;

            if (e.Key != Key.Enter && e.Key != Key.Tab) return;
            MoveFocusToDataGrid();

            if (e.Key == Key.Enter)
            {
                // Only Enter is marked handled. Tab continues its normal processing.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resets both the inputs and their remembered values, so a later focus change does not
        /// start an extra pass, and removes any column sorting before re-filtering.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = "";
            _previousSearchText = "";

            LastInvoiceDateFilter.Text = "";
            _previousDateText = "";

            SuppliersGrid.Items.SortDescriptions.Clear();

            ApplyFiltersAsync();
        }

        /// <summary>
        /// Saves the checkbox state as soon as it changes, then re-filters. While a pass is running
        /// the change is neither saved nor applied.
        /// </summary>
        private void ExcludeInactiveCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isFiltering) return;

            var settings = new Dictionary<string, object>
            {
                ["ExcludeInactive"] = ExcludeInactiveCheckBox.IsChecked ?? false
            };
            _settingsManager.SaveWindowSettings(ExcludeInactiveSettingsKey, settings);

            ApplyFiltersAsync();
        }

        private void DateFilter_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isFiltering) return;

            // While the calendar popup is open, focus leaving the date box does not start a pass.
            // The date picker's own handler applies the chosen date instead.
            if (_isCalendarSelecting) return;

            var newDateText = LastInvoiceDateFilter.Text.Trim();

            if (newDateText == _previousDateText) return;

            _previousDateText = newDateText;
            ApplyFiltersAsync();
        }

        /// <summary>
        /// Toggles the popup. On opening, it preloads the calendar with the date currently typed
        /// and sets the flag that holds back the date box's LostFocus handler.
        /// </summary>
        private void CalendarButton_Click(object sender, RoutedEventArgs e)
        {
            if (CalendarPopup.IsOpen)
            {
                CalendarPopup.IsOpen = false;
                _isCalendarSelecting = false;
            }
            else
            {
                _isCalendarSelecting = true;
                SetCalendarDate();
                CalendarPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// A date picked from the calendar is written into the date box as dd/MM/yy and applied at
        /// once. Picking the date already applied just closes the popup.
        /// </summary>
        private void DatePicker_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!DatePicker.SelectedDate.HasValue) return;
            if (_isFiltering) return;

            var selectedDate = DatePicker.SelectedDate.Value;
            var dateString = selectedDate.ToString("dd/MM/yy");

            if (dateString != _previousDateText)
            {
                // Writes straight into the date input and records the text, so the next LostFocus
                // sees no change.
                LastInvoiceDateFilter.SetDirectTextValue(dateString);
                _previousDateText = dateString;

                CalendarPopup.IsOpen = false;
                _isCalendarSelecting = false;

                ApplyFiltersAsync();
            }
            else
            {
                CalendarPopup.IsOpen = false;
                _isCalendarSelecting = false;
            }
        }

        /// <summary>
        /// Closes the popup after a click on a day button, which also covers a click that leaves
        /// the selection unchanged.
        /// </summary>
        private void DatePicker_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source) return;
            if (VisualTreeSearch.FindAncestor<System.Windows.Controls.Primitives.CalendarDayButton>(source) == null) return;

            // Deferred at Input priority so the click finishes being processed before the popup
            // closes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CalendarPopup.IsOpen = false;
                _isCalendarSelecting = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Covers a popup that closes any other way, such as a click outside it, so date-box focus
        /// handling resumes.
        /// </summary>
        private void CalendarPopup_Closed(object sender, EventArgs e)
        {
            _isCalendarSelecting = false;
        }

        /// <summary>
        /// Preloads the calendar from the date box text in either day/month/year form. Text that
        /// does not parse clears the calendar's selection.
        /// </summary>
        private void SetCalendarDate()
        {
            string[] formats = ["dd/MM/yy", "dd/MM/yyyy"];
            // Two-digit years follow the same 79/80 cutoff as the date input's own conversion.
            if (DateTime.TryParseExact(LastInvoiceDateFilter.Text, formats, DateInput.TwoDigitYearCulture, DateTimeStyles.None, out var dateValue))
            {
                if (dateValue.Year < 100)
                {
                    // For example, a year of 25 becomes 2025 and a year of 85 becomes 1985.
                    var fullYear = dateValue.Year <= 79 ? 2000 + dateValue.Year : 1900 + dateValue.Year;
                    dateValue = new DateTime(fullYear, dateValue.Month, dateValue.Day);
                }
                DatePicker.SelectedDate = dateValue;
            }
            else
            {
                DatePicker.SelectedDate = null;
            }
        }
        #endregion

        #region Other Event Handlers

        /// <summary>
        /// A click anywhere in the control moves focus to the grid and clears its selection, but
        /// only while results are shown.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ResultsContainer.Visibility != Visibility.Visible) return;
            MoveFocusToDataGrid();
            SuppliersGrid?.UnselectAll();
        }
        /// <summary>
        /// Focus failures are ignored, since moving focus is only a convenience.
        /// </summary>
        private void MoveFocusToDataGrid()
        {
            try
            {
                SuppliersGrid?.Focus();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Arrow, paging, Home and End keys are marked handled in the preview stage, so the grid
        /// never receives them.
        /// </summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Right or Key.Left or Key.Up or Key.Down or Key.PageUp or 
                Key.PageDown or Key.Home or Key.End)
            {
                e.Handled = true;
            }
        }
        #endregion

        #region Column Visibility Management

        private void InitializeColumnVisibility()
        {
            InitializeSuppliersColumnVisibility();
        }

        /// <summary>
        /// Binds the column chooser to the grid and its own settings key. The "Supplier Name"
        /// column is passed as mandatory.
        /// </summary>
        private void InitializeSuppliersColumnVisibility()
        {
            var mandatoryColumns = new[] { "Supplier Name" };

            SuppliersColumnVisibilityControl.SetSettingsManager(_settingsManager);
            SuppliersColumnVisibilityControl.Initialize(SuppliersGrid, "SupplierSummary/SuppliersGrid", mandatoryColumns);
        }

        /// <summary>
        /// Gives the column chooser the settings manager early, before the grid has data.
        /// </summary>
        private void InitializeColumnVisibilityWithSettings()
        {
            SuppliersColumnVisibilityControl?.SetSettingsManager(_settingsManager);
        }

        private void InitializeExcludeInactiveCheckbox()
        {
            var settings = _settingsManager.LoadWindowSettings(ExcludeInactiveSettingsKey);

            // Default is false (show all suppliers including inactive)
            var isExcludeInactive = false;

            // Only a stored bool is used. A missing key or any other type leaves the checkbox
            // unchecked.
            if (settings.TryGetValue("ExcludeInactive", out var value) && value is bool boolValue)
            {
                isExcludeInactive = boolValue;
            }

            ExcludeInactiveCheckBox.IsChecked = isExcludeInactive;
        }

        #endregion

        #region Export Operations

        /// <summary>
        /// Asks for an .xlsx path, writes the workbook, then opens the saved file with the system's
        /// default handler.
        /// </summary>
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            // The message appears only when the filtered table exists and has zero rows.
            if (_filteredDataTable?.Rows.Count == 0)
            {
                BoostMessageBox.Show("There is no data to export.", "Export Error",
                    BoostMessageBoxType.Warning);
                return;
            }

            try
            {
                var dateString = FormatDateForFileName();
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    FileName = $"Supplier Summary Report {dateString}",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // Cancelling the dialog returns without any message or overlay.
                if (saveFileDialog.ShowDialog() != true) return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");

                await ExportToExcelAsync(saveFileDialog.FileName);

                _globalLoadingService?.Reset();

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName)
                {
                    UseShellExecute = true
                });

                BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                    BoostMessageBoxType.Information);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"An error occurred during export: {ex.Message}", "Export Error",
                    BoostMessageBoxType.Warning);
            }
        }

        /// <summary>
        /// Writes a "Parameters" sheet with the report settings and a "Suppliers" sheet with the
        /// grid rows. Hidden columns are left out and named in the parameters text.
        /// </summary>
        private async Task ExportToExcelAsync(string fileName)
        {
            var filterSummary = BuildFilterSummaryForExport();
            var hiddenColumnsDisplay = GetHiddenColumnsDisplayText();

            // Hidden columns are identified by their binding path, and columns without a simple
            // binding are left out of this list. The CSV export matches hidden columns by header
            // text instead.
            var hiddenColumnNames = SuppliersGrid.Columns
                .Where(c => c.Visibility != Visibility.Visible)
                .Select(c =>
                {
                    if (c is not DataGridBoundColumn boundCol || boundCol.Binding is not System.Windows.Data.Binding binding) return null;
                    return binding.Path.Path;
                })
                .Where(name => name != null)
                .Cast<string>()
                .ToArray();

            // The workbook is built and saved on a worker thread, and disposed when the lambda
            // ends.
            await Task.Run(() =>
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook();

                var parametersSheet = workbook.Worksheets.Add("Parameters");
                var fullFilterSummary = filterSummary;
                if (!string.IsNullOrEmpty(hiddenColumnsDisplay))
                {
                    // The parameters text lists the hidden columns by header, after a blank line.
                    fullFilterSummary += $"\n\nColumns not exported: {hiddenColumnsDisplay}";
                }
                ReportExportService.ExportParametersToWorksheetWithFilters(parametersSheet, "Supplier Summary Report", fullFilterSummary);

                var supplierSheet = workbook.Worksheets.Add("Suppliers");
                var supplierConfig = ReportColumnConfigurations.GetSupplierSummaryColumnConfiguration("SuppliersGrid");
                // Rows come from _filteredDataTable, so the export matches what the active filters
                // show.
                _exportService.ExportDataGridToWorksheet(SuppliersGrid, supplierSheet, supplierConfig, _filteredDataTable, hiddenColumnNames, 1, 1, true);

                workbook.SaveAs(fileName);
            });
        }

        /// <summary>
        /// Same flow as the Excel export, but writes CSV through the export service and leaves out
        /// hidden columns by header text.
        /// </summary>
        private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
        {
            if (_filteredDataTable?.Rows.Count == 0)
            {
                BoostMessageBox.Show("There is no data to export.", "Export Error",
                    BoostMessageBoxType.Warning);
                return;
            }

            try
            {
                var dateString = FormatDateForFileName();
                var defaultFileName = $"Supplier Summary {dateString}.csv";

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    DefaultExt = "csv",
                    FileName = defaultFileName,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true) return;

                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                // Header texts of hidden columns. Columns without a header are not listed.
                var hiddenColumnHeaders = SuppliersGrid.Columns
                    .Where(c => c.Visibility != Visibility.Visible)
                    .Select(c => c.Header?.ToString())
                    .Where(h => h != null)
                    .Cast<string>()
                    .ToArray();

                await _exportService.ExportUnifiedDataGridToCsvAsync(SuppliersGrid, saveFileDialog.FileName, _filteredDataTable, hiddenColumnHeaders);

                _globalLoadingService?.Reset();

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName)
                {
                    UseShellExecute = true
                });

                BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                    BoostMessageBoxType.Information);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error exporting to CSV: {ex.Message}", "Export Error",
                    BoostMessageBoxType.Warning);
            }
        }


        private static string FormatDateForFileName()
        {
            return ExportFileNames.Date(DateTime.Now);
        }

        /// <summary>
        /// Builds the newline-separated parameters text for the export. The calculation line is
        /// always present, so "No filters applied" is never returned.
        /// </summary>
        private string BuildFilterSummaryForExport()
        {
            var filterDetails = new List<string>();

            // Calculation mode
            var asOfDate = DateTime.Today;

            // For example, CalendarYear on 15/03/2025 gives a line like "YTD Calculation -
            // Calendar Year: 01/01/25 - Present (15/03/25)".
            var (periodStartDate, description) = _currentYtdMethod switch
            {
                YtdCalculationMethod.FinancialYear => (SupplierSummaryRules.GetFinancialYearStart(asOfDate, _fyStartMonth), "Financial Year"),
                YtdCalculationMethod.CalendarYear => (new DateTime(asOfDate.Year, 1, 1), "Calendar Year"),
                YtdCalculationMethod.Rolling12Months => (asOfDate.AddMonths(-12), "Rolling 12 Months"),
                _ => (asOfDate, "Unknown")
            };

            var calculationText = $"YTD Calculation - {description}: {periodStartDate:dd/MM/yy} - Present ({asOfDate:dd/MM/yy})";
            filterDetails.Add(calculationText);

            // Search filter
            var filterText = SearchTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(filterText))
            {
                filterDetails.Add($"Search Filter: Filtered for '{filterText}' in supplier details");
            }

            // Supplier status filter (default is Show All, so add filter line only when excluding inactive)
            if (ExcludeInactiveCheckBox.IsChecked == true)
            {
                filterDetails.Add("Supplier Status: Active suppliers only");
            }

            var lastInvDateFilterText = LastInvoiceDateFilter.Text.Trim();
            var lastInvDateVar = LastInvoiceDateFilter.DateVar;
            var lastInvDateDefaultDisplay = LastInvoiceDateFilter.DefaultDisplay;
            var lastInvDateDefaultVar = LastInvoiceDateFilter.DefaultDateVar;

            // The date line appears only when both the displayed text and DateVar are set and
            // differ from their defaults.
            if (!string.IsNullOrEmpty(lastInvDateFilterText) && lastInvDateFilterText != lastInvDateDefaultDisplay &&
                !string.IsNullOrEmpty(lastInvDateVar) && lastInvDateVar != lastInvDateDefaultVar)
            {
                try
                {
                    // DateVar holds the date as yyyyMMdd, so "20240131" is read as 31 January
                    // 2024. Text that does not parse adds no line.
                    if (DateTime.TryParseExact(lastInvDateVar, "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var lastInvDateValue))
                    {
                        filterDetails.Add($"Excluded Suppliers: Suppliers where 'Last Invoice Date' is older than {ExportDates.Date(lastInvDateValue)}");
                    }
                }
                catch
                {
                    // Invalid date
                }
            }

            return filterDetails.Count > 0 ? string.Join("\n", filterDetails) : "No filters applied";
        }

        /// <summary>
        /// Comma-separated headers of hidden columns, or an empty string, which makes the export
        /// omit the "Columns not exported" line.
        /// </summary>
        private string GetHiddenColumnsDisplayText()
        {
            var hiddenColumns = SuppliersGrid.Columns
                .Where(c => c.Visibility != Visibility.Visible)
                .Select(c => c.Header?.ToString())
                .Where(h => h != null)
                .ToList();

            return hiddenColumns.Count > 0 ? string.Join(", ", hiddenColumns) : "";
        }
        #endregion

        #region Disposal

        /// <summary>
        /// Only the disposing path touches managed state: it saves settings, releases the column
        /// chooser, detaches handlers, and drops the tables. The finalizer path only marks the
        /// control disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Repeated calls return here, so the save and cleanup steps run once.
            if (_disposed) return;

            if (disposing)
            {
                SaveViewSettings();
                // Column settings are saved first, then written out at once.
                _settingsManager.SaveImmediately();

                SuppliersColumnVisibilityControl?.Cleanup();

                UnsubscribeFromEvents();
                DisposeDataTables();
                ClearDataGrid();
            }

            _disposed = true;
        }

        /// <summary>
        /// Mirrors InitializeEventHandlers one for one, so a handler added there must also be
        /// removed here.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            Unloaded -= SupplierSummaryControl_Unloaded;
            SuppliersGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
            SearchTextBox.LostFocus -= FilterTextBox_LostFocus;
            SearchTextBox.KeyDown -= FilterTextBox_KeyDown;
            ExcludeInactiveCheckBox.Checked -= ExcludeInactiveCheckBox_CheckedChanged;
            ExcludeInactiveCheckBox.Unchecked -= ExcludeInactiveCheckBox_CheckedChanged;
            YtdMethodComboBox.SelectionChanged -= YtdMethodComboBox_SelectionChanged;
            LastInvoiceDateFilter.LostFocus -= DateFilter_LostFocus;
        }

        /// <summary>
        /// Disposes both tables and clears the references. The grid is unbound right after this in
        /// Dispose.
        /// </summary>
        private void DisposeDataTables()
        {
            _originalDataTable?.Dispose();
            _filteredDataTable?.Dispose();
            _originalDataTable = null;
            _filteredDataTable = null;
        }

        /// <summary>
        /// Runs only if Dispose was never called. Dispose(false) skips every managed step.
        /// </summary>
        ~SupplierSummaryControl()
        {
            Dispose(false);
        }

        #endregion
    }
}
