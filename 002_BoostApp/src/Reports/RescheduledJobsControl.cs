/*
 * Runs a rescheduled-jobs report inside a WPF user control. The user picks stores, a job date
 * range and a reschedule threshold. Run validates these inputs, saves them under one settings key,
 * clears earlier results and calls a stored-procedure-style method on the DbContext. It turns the
 * returned dictionary rows into a DataTable and keeps that table as the unfiltered original. Each
 * filter pass rebuilds a filtered copy that feeds the grid, the empty-state message and the export
 * buttons, and Excel and CSV exports read from the same data. The host must await
 * InitializeControlAsync after construction, and Dispose saves the column layout and unhooks the
 * handlers added at start-up.
 */
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using ClosedXML.Excel;
using Boost.App.Core.Data;
using Boost.App.Core.Services;
using Boost.App.Core.Interfaces;
using Boost.App.Reports.Components;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using Boost.App.Reports.Windows;

namespace Boost.App.Reports
{
    public sealed partial class RescheduledJobsControl : UserControl, IReportControl
    {
        #region Private Fields & Constants

        /// <summary>
        /// LoadSettings reads and SaveParameters writes the dictionary under this key. It holds the
        /// entries JobFromDate, JobToDate, SelectedStores and RescheduleThreshold.
        /// </summary>
        private const string SettingsIdentifier = "RescheduledJobs/Settings";

        private readonly BoostDbContext _boostDbContext;
        private readonly UserSettingsManager _settingsManager = new();
        private readonly IConfiguration _configuration;
        private readonly ReportExportService _exportService;
        private readonly IOrganizationApiClient _organizationApiClient;

        private bool _disposed;
        /// <summary>
        /// Rebuilt from _originalDataTable on every ApplyFilters call and bound to JobsGrid.
        /// Anything changed in it is lost at the next filter pass.
        /// </summary>
        private DataTable? _filteredDataTable;

        /// <summary>
        /// Every use is null-conditional, so if SetGlobalLoadingService is never called the control
        /// runs without a loading overlay.
        /// </summary>
        private ILoadingService? _globalLoadingService;

        /// <summary>
        /// Holds the last non-empty store selection. SaveParameters falls back to it when the
        /// selector reports nothing, so an empty read does not overwrite the saved stores with an
        /// empty string.
        /// </summary>
        private string _cachedSelectedStores = string.Empty;
        /// <summary>
        /// Unfiltered rows from the last run that returned data. It is the source for ApplyFilters
        /// and for both exports.
        /// </summary>
        private DataTable? _originalDataTable;
        /// <summary>
        /// LoadStoreSelections sets this before LoadStoresAsync runs, and LoadStoresAsync applies
        /// it again once the store list has loaded. While it is empty, LoadStoresAsync selects
        /// every store.
        /// </summary>
        private string _savedStoresValue = string.Empty;

        #endregion

        #region Constructor and Initialization

        /// <summary>
        /// Sets up only the handlers and the default threshold. Saved settings and the store list
        /// are applied later by InitializeControlAsync.
        /// </summary>
        public RescheduledJobsControl(BoostDbContext boostDbContext,
            IConfiguration configuration, IOrganizationApiClient organizationApiClient)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _organizationApiClient = organizationApiClient ??
                                     throw new ArgumentNullException(nameof(organizationApiClient));
            _exportService = new ReportExportService();

            InitializeComponent();
            // Bindings in the control's markup resolve against the control's own members.
            DataContext = this;
            InitializeEventHandlers();
            InitializeDefaults();
        }

        /// <summary>
        /// StoreSelector gets the API client before LoadSettings and LoadStoresAsync use it.
        /// ConfigureTabOrder runs after the stores load, and column visibility is only given its
        /// settings manager here. Any exception becomes a warning box rather than propagating, so
        /// the host's await does not throw.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Initializing report...");

                ParametersExpander.IsExpanded = true;
                ToggleArrowText.Text = "▲";

                StoreSelector.Initialize(_organizationApiClient);
                LoadSettings();
                await LoadStoresAsync();
                ConfigureTabOrder();
                InitializeColumnVisibilityWithSettings();
            }
            catch (Exception ex)
            {
                // The overlay is cleared before the message box appears. The finally block clears
                // it again, which covers the success path.
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error initializing Rescheduled Jobs report: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning);
            }
            finally
            {
                _globalLoadingService?.Reset();
            }
        }

        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        /// <summary>
        /// Runs the managed cleanup path and suppresses finalization, so Dispose(false) does not
        /// run later for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Initialization Methods

        /// <summary>
        /// The value 5 holds only until LoadFilterSettings replaces it with a saved threshold that
        /// is not blank.
        /// </summary>
        private void InitializeDefaults()
        {
            // Set default reschedule threshold
            RescheduleThresholdTextBox.Text = "5";
        }

        /// <summary>
        /// Loads the store list, then applies the saved selection or selects all. On failure it
        /// shows a warning and leaves whatever selection exists. If that is nothing, ValidateInputs
        /// rejects the next Run.
        /// </summary>
        private async Task LoadStoresAsync()
        {
            try
            {
                await StoreSelector.LoadStoresAsync();

                if (!string.IsNullOrEmpty(_savedStoresValue))
                    StoreSelector.SelectStoresByValue(_savedStoresValue);
                else
                    StoreSelector?.SelectAll();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading stores: {ex.Message}", "Store Loading Error",
                    BoostMessageBoxType.Warning);
            }
        }

        private void ConfigureTabOrder()
        {
            // Indexes count up from the number AssignTabOrder returns after numbering the store
            // selector. A date input whose inner control is null is skipped, and the following
            // controls move up by one. ExportRawButton takes the last index without incrementing.
            var tabIndex = 0;

            // Store Selector container
            tabIndex = StoreSelector.AssignTabOrder(tabIndex);

            // Date Inputs

            // Set TabIndex and IsTabStop to true for accessibility for JobFromDate
            if (JobFromDate?.DateInputControl != null)
            {
                JobFromDate.DateInputControl.TabIndex = tabIndex++;
                JobFromDate.DateInputControl.IsTabStop = true;
            }

            // Set TabIndex and IsTabStop to true for accessibility for JobToDate
            if (JobToDate?.DateInputControl != null)
            {
                JobToDate.DateInputControl.TabIndex = tabIndex++;
                JobToDate.DateInputControl.IsTabStop = true;
            }

            // Set TabIndex for buttons and filter controls
            RunButton.TabIndex = tabIndex++;
            RescheduleThresholdTextBox.TabIndex = tabIndex++;
            SearchTextBox.TabIndex = tabIndex++;
            ExportButton.TabIndex = tabIndex++;
            ExportRawButton.TabIndex = tabIndex;
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnsubscribeFromEvents. Keep the two
        /// lists in step, or a handler stays attached after Dispose.
        /// </summary>
        private void InitializeEventHandlers()
        {
            // Control events
            Unloaded += RescheduledJobsControl_Unloaded;
            ParametersExpander.Expanded += ParametersExpander_Expanded;
            ParametersExpander.Collapsed += ParametersExpander_Collapsed;

            // DataGrid events
            JobsGrid.ColumnDisplayIndexChanged += JobsGrid_ColumnDisplayIndexChanged;
            JobsGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;

            // Filter events
            RescheduleThresholdTextBox.LostFocus += FilterTextBox_LostFocus;
            RescheduleThresholdTextBox.KeyDown += FilterTextBox_KeyDown;
            SearchTextBox.LostFocus += FilterTextBox_LostFocus;
            SearchTextBox.KeyDown += FilterTextBox_KeyDown;
        }

        #endregion

        #region Reset

        /// <summary>
        /// Resets the control by clearing all result data and preserving parameter selections
        /// </summary>
        private async Task ResetAsync()
        {
            // Runs through the Dispatcher so these UI changes happen on the UI thread. Only
            // results and the search text are cleared; dates, stores and threshold keep their
            // values for the next run.
            await Dispatcher.InvokeAsync(() =>
            {
                // Clear grid data
                ClearDataGrid();

                // Collapse results container
                ResultsContainer.Visibility = Visibility.Collapsed;

                // Clear filters
                SearchTextBox?.Clear();

                // Clear parameter info
                ParameterInfoTextBlock?.Inlines.Clear();

                // Expand parameters
                ParametersExpander.IsExpanded = true;
                ToggleArrowText.Text = "▲";

                // Update button states
                UpdateAllEmptyStates();
                UpdateExportButtonStates();
            });
        }

        #endregion

        #region Settings Management

        /// <summary>
        ///     Save immediate settings before closing
        /// </summary>
        private void SaveViewSettings()
        {
            // Saves only the grid's column layout. Parameter values are persisted separately by
            // SaveParameters.
            JobsColumnVisibilityControl?.SaveSettings();
        }

        private void RescheduledJobsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveViewSettings();
        }

        /// <summary>
        /// Returns true only when a non-empty saved store selection is found. Dates and threshold
        /// are still applied when it returns false. An exception part-way leaves the values applied
        /// so far and returns false.
        /// </summary>
        private bool LoadSettings()
        {
            try
            {
                var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);
                if (settings.Count == 0) return false;

                LoadDateSettings(settings);
                LoadFilterSettings(settings);
                return LoadStoreSelections(settings);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void LoadDateSettings(Dictionary<string, object> settings)
        {
            // A date is applied only when it is stored as a string that is not blank. Any other
            // type, or a blank value, leaves the date input untouched.
            if (settings.TryGetValue("JobFromDate", out var fromDateObj) && fromDateObj is string fromDateStr &&
                !string.IsNullOrWhiteSpace(fromDateStr))
                JobFromDate?.SetText(fromDateStr);

            if (settings.TryGetValue("JobToDate", out var toDateObj) && toDateObj is string toDateStr &&
                !string.IsNullOrWhiteSpace(toDateStr))
                JobToDate?.SetText(toDateStr);
        }

        private void LoadFilterSettings(Dictionary<string, object> settings)
        {
            // A missing, non-string or blank threshold leaves the current text, which is the
            // default 5 at start-up.
            if (settings.TryGetValue("RescheduleThreshold", out var thresholdObj) && thresholdObj is string thresholdStr)
                if (!string.IsNullOrWhiteSpace(thresholdStr))
                    RescheduleThresholdTextBox.Text = thresholdStr;
        }

        private bool LoadStoreSelections(Dictionary<string, object> settings)
        {
            // Returns false without changing anything when the entry is missing, not a string, or
            // empty.
            if (!settings.TryGetValue("SelectedStores", out var storesObj) ||
                storesObj is not string storesStr || string.IsNullOrEmpty(storesStr))
                return false;

            _savedStoresValue = storesStr;
            StoreSelector.SelectStoresByValue(storesStr);
            return true;
        }

        private void SaveParameters()
        {
            try
            {
                // GetSelectedStoreValues already refreshes _cachedSelectedStores when it gets a
                // non-empty value. The fallback here applies only when the selector currently
                // reports no stores.
                var currentStoreSelection = GetSelectedStoreValues();

                if (string.IsNullOrEmpty(currentStoreSelection) && !string.IsNullOrEmpty(_cachedSelectedStores))
                    currentStoreSelection = _cachedSelectedStores;

                // Uses the inner date control's raw text, then the control's DefaultDisplay, then
                // a fixed literal when neither exists.
                var currentJobFromDate = JobFromDate?.DateInputControl?.Text ?? JobFromDate?.DefaultDisplay ?? "01/01/80";
                var currentJobToDate = JobToDate?.DateInputControl?.Text ?? JobToDate?.DefaultDisplay ?? "31/12/79";

                var settings = new Dictionary<string, object>
                {
                    ["JobFromDate"] = currentJobFromDate,
                    ["JobToDate"] = currentJobToDate,
                    ["SelectedStores"] = currentStoreSelection,
                    ["RescheduleThreshold"] = RescheduleThresholdTextBox.Text
                };

                // _savedStoresValue changes only if the save call did not throw. Every exception
                // is swallowed so a failed save never stops a report run.
                _settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
                _savedStoresValue = currentStoreSelection;
            }
            catch (Exception)
            {
                // Settings save failure shouldn't prevent operation
            }
        }

        /// <summary>
        /// Returns empty when the selector is null or throws. As a side effect, a non-empty result
        /// is cached for SaveParameters' fallback.
        /// </summary>
        private string GetSelectedStoreValues()
        {
            try
            {
                var result = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;

                // Cache the result if it's not empty
                if (!string.IsNullOrEmpty(result)) _cachedSelectedStores = result;

                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same caching as GetSelectedStoreValues but without the catch, so an exception reaches
        /// Run_Click's handlers.
        /// </summary>
        private void CacheSelectedStores()
        {
            var storeValues = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;
            if (!string.IsNullOrEmpty(storeValues)) _cachedSelectedStores = storeValues;
        }

        #endregion

        #region Event Handlers - Report Generation

        /// <summary>
        ///     Ensures the database connection is open before performing any database operation
        /// </summary>
        private async Task EnsureDatabaseConnectionIsOpen()
        {
            // Opens the context's connection only when it is not already open. If the context has
            // been disposed, this shows a restart message and rethrows. The caller then reports
            // the error again through its own handler.
            try
            {
                var connection = _boostDbContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open) await _boostDbContext.Database.OpenConnectionAsync();
            }
            catch (ObjectDisposedException)
            {
                BoostMessageBox.Show("There was an issue with the database connection. Please restart the application.",
                    "Database Connection Error", BoostMessageBoxType.Warning);
                throw;
            }
        }

        /// <summary>
        /// async void handler, so nothing awaits it and every failure has to be caught here. The
        /// steps run in order: validate, cache stores, save parameters, reset, then query. Inputs
        /// are therefore saved even when the query later fails.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var (isValid, errorMessage) = ValidateInputs();
                if (!isValid)
                {
                    BoostMessageBox.Show(errorMessage, "Input Error", BoostMessageBoxType.Warning);
                    return;
                }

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
        /// A null or empty result goes to ShowNoResults. Otherwise the rows are copied as the
        /// original, the parameter banner is drawn, results are shown, the parameters panel
        /// collapses and filtering binds the grid. On an exception it clears the overlay and
        /// rethrows for Run_Click to report.
        /// </summary>
        private async Task ExecuteReportAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Fetching data and performing calculations...");

                // Ensure database connection is open
                await EnsureDatabaseConnectionIsOpen();

                var data = await ExecuteReportQueryAsync();

                if (data is { Rows.Count: > 0 })
                {
                    _globalLoadingService?.ShowLoading("Processing results...");

                    // Copy gives an independent table, and ApplyFilters always filters from this
                    // copy.
                    _originalDataTable = data.Copy();

                    DisplayParameterInfo();

                    ResultsContainer.Visibility = Visibility.Visible;
                    ParametersExpander.IsExpanded = false;

                    ApplyFilters();
                    // Runs after ApplyFilters has bound JobsGrid, so the visibility control is
                    // given a grid that already holds data.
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

        #endregion

        #region Validation and Data Processing

        /// <summary>
        /// Checks run in this order, and the first failure's message is returned. DateVar must be
        /// an eight-digit yyyyMMdd string. Because these are fixed-width and year-first, an ordinal
        /// string comparison orders them the same way as the dates they encode. The threshold must
        /// parse as an int of 0 or more: "" and "-1" fail, while "0" passes.
        /// </summary>
        private (bool isValid, string errorMessage) ValidateInputs()
        {
            var selectedStores = GetSelectedStoreValues();
            if (string.IsNullOrWhiteSpace(selectedStores))
                return (false, "Please select at least one store before proceeding.");

            if (string.IsNullOrWhiteSpace(JobFromDate.DateVar) || string.IsNullOrWhiteSpace(JobToDate.DateVar))
                return (false, "Job dates are not properly defined.");

            if (!DateTime.TryParseExact(JobFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                return (false, "Please enter a valid 'From' date.");

            if (!DateTime.TryParseExact(JobToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                return (false, "Please enter a valid 'To' date.");

            if (string.Compare(JobToDate.DateVar, JobFromDate.DateVar, StringComparison.Ordinal) < 0)
                return (false, "'To' date cannot be before 'From' date.");

            if (!int.TryParse(RescheduleThresholdTextBox.Text, out var threshold) || threshold < 0)
                return (false, "Please enter a valid reschedule threshold (0 or greater).");

            return (true, string.Empty);
        }

        /// <summary>
        /// Dates are parsed back from yyyyMMdd and shown as dd/MM/yyyy. Stores read "All Stores"
        /// when every store is selected, otherwise the selector's display string. If a parse
        /// throws, the banner is left as it was, which after ResetAsync is empty.
        /// </summary>
        private void DisplayParameterInfo()
        {
            try
            {
                var fromDate = DateTime.ParseExact(JobFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
                var toDate = DateTime.ParseExact(JobToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
                var dateRange = $"{fromDate:dd/MM/yyyy} to {toDate:dd/MM/yyyy}";

                var selectedStores = StoreSelector.AreAllStoresSelected()
                    ? "All Stores"
                    : StoreSelector.GetSelectedGuiStoreValues();

                ParameterInfoTextBlock.Inlines.Clear();

                List<Inline> inlines =
                [
                    new Run("Selected Stores: ") { FontWeight = FontWeights.Bold },
                    new Run(selectedStores),
                    new Run(" | Date Range: ") { FontWeight = FontWeights.Bold },
                    new Run(dateRange)
                ];

                ParameterInfoTextBlock.Inlines.AddRange(inlines);
            }
            catch (Exception)
            {
                // Parameter display failure shouldn't break the main functionality
            }
        }

        /// <summary>
        /// Column names come from the first row's keys. Each column's type is the runtime type of
        /// that row's value, or object when the value is null. For example, a first row {JobID: 42,
        /// Store: null} gives an Int32 JobID column and an object Store column. Every later row may
        /// use only keys the first row has, because indexing a DataRow by an unknown column name
        /// throws.
        /// </summary>
        private async Task<DataTable> ExecuteReportQueryAsync()
        {
            try
            {
                var selectedStores = GetSelectedStoreValues();

                var result = await _boostDbContext.ReschdJobs_Execute(
                    selectedStores,
                    JobFromDate.DateVar,
                    JobToDate.DateVar);

                // Convert List<object> to DataTable
                var dataTable = new DataTable();

                if (result.Count > 0)
                {
                    // Create columns based on first row
                    if (result[0] is not IDictionary<string, object> firstRow)
                        return dataTable;

                    foreach (var kvp in firstRow)
                    {
                        var columnType = kvp.Value?.GetType() ?? typeof(object);
                        dataTable.Columns.Add(kvp.Key, Nullable.GetUnderlyingType(columnType) ?? columnType);
                    }

                    // Add rows
                    foreach (var row in result)
                        if (row is IDictionary<string, object> rowDict)
                        {
                            var dataRow = dataTable.NewRow();
                            // Nulls are stored as DBNull.Value, which is how DataTable represents
                            // a missing value.
                            foreach (var kvp in rowDict) dataRow[kvp.Key] = kvp.Value ?? DBNull.Value;

                            dataTable.Rows.Add(dataRow);
                        }
                }

                return dataTable;
            }
            catch (Exception sqlEx)
            {
                // If it's a "no data" type error, return empty table instead of throwing
                if (sqlEx.Message.Contains("No data found") || sqlEx.Message.Contains("No records found"))
                    return new DataTable();

                throw new Exception($"Database query failed: {sqlEx.Message}", sqlEx);
            }
        }

        #endregion

        #region Filtering

        /// <summary>
        /// Does nothing before the first run returns data. The filter expression comes from
        /// RescheduledJobsRules using the threshold and search text. An empty expression copies
        /// every row. Otherwise DataTable.Select picks the matching rows, which are imported into a
        /// schema-only Clone. On any error, such as an expression Select cannot parse, the previous
        /// grid binding stays and a warning is shown.
        /// </summary>
        private void ApplyFilters()
        {
            if (_originalDataTable == null) return;

            try
            {
                var filterExpression = RescheduledJobsRules.BuildFilterExpression(RescheduleThresholdTextBox.Text, SearchTextBox.Text);

                if (string.IsNullOrEmpty(filterExpression))
                {
                    _filteredDataTable = _originalDataTable.Copy();
                }
                else
                {
                    var filteredRows = _originalDataTable.Select(filterExpression);

                    _filteredDataTable = _originalDataTable.Clone();

                    // ImportRow copies each selected row into the cloned schema, leaving the
                    // original table untouched.
                    foreach (var row in filteredRows) _filteredDataTable.ImportRow(row);
                }

                // The grid is bound to the new table's DefaultView, then the empty states and
                // export buttons are recomputed from the filtered count.
                JobsGrid.ItemsSource = _filteredDataTable.DefaultView;

                UpdateAllEmptyStates();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error applying filters: {ex.Message}", "Filter Error",
                    BoostMessageBoxType.Warning);
            }
        }

        #endregion

        #region UI State Management

        /// <summary>
        /// Clears the overlay before the modal message, which is owned by this control's window and
        /// blocks until dismissed. The parameters panel is reopened so the user can change inputs
        /// straight away.
        /// </summary>
        private void ShowNoResults()
        {
            ClearDataGrid();
            ResultsContainer.Visibility = Visibility.Collapsed;
            ParametersExpander.IsExpanded = true;
            _globalLoadingService?.Reset();

            BoostMessageBox.Show(
                "No records were found that match the specified criteria.\n\nPlease adjust your search parameters and try again.",
                "No Results Found",
                BoostMessageBoxType.Warning,
                BoostMessageBoxButtons.OK,
                Window.GetWindow(this));
        }

        private void UpdateAllEmptyStates()
        {
            UpdateJobsEmptyState();
            UpdateExportButtonStates();
        }

        /// <summary>
        /// If JobsGrid is null, the lifted comparison null &gt; 0 is false. The no-data message
        /// then shows.
        /// </summary>
        private void UpdateJobsEmptyState()
        {
            var hasData = JobsGrid?.Items.Count > 0;
            if (JobsGrid != null) JobsGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            if (NoDataMessage != null) NoDataMessage.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Both buttons follow the grid's filtered row count. A filter that matches nothing
        /// disables export even when _originalDataTable still has rows.
        /// </summary>
        private void UpdateExportButtonStates()
        {
            var hasJobsData = JobsGrid?.Items.Count > 0;
            if (ExportButton != null) ExportButton.IsEnabled = hasJobsData;
            if (ExportRawButton != null) ExportRawButton.IsEnabled = hasJobsData;
        }

        private void ClearDataGrid()
        {
            JobsGrid.ItemsSource = null;
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// Only the exception message is shown; no other detail is surfaced.
        /// </summary>
        private static void HandleDatabaseError(SqlException sqlEx)
        {
            BoostMessageBox.Show($"Database error occurred: {sqlEx.Message}", "Database Error",
                BoostMessageBoxType.Warning);
        }

        private static void HandleGeneralError(Exception ex)
        {
            BoostMessageBox.Show($"An unexpected error occurred: {ex.Message}", "Error",
                BoostMessageBoxType.Warning);
        }

        #endregion

        #region Event Handlers - Filtering and Input

        /// <summary>
        /// Both boxes filter again when they lose focus. Only the threshold is persisted; the
        /// search text is never saved.
        /// </summary>
        private void FilterTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
            if (sender == RescheduleThresholdTextBox) SaveParameters();
        }

        /// <summary>
        /// Enter is marked handled so it goes no further. Tab is left unhandled so focus still
        /// moves, which also raises LostFocus and filters a second time.
        /// </summary>
        private void FilterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                ApplyFilters();
                if (sender == RescheduleThresholdTextBox) SaveParameters();

                if (e.Key == Key.Enter) e.Handled = true;
            }
        }

        /// <summary>
        /// Clears only the search text. The threshold filter stays in force.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = "";

            ApplyFilters();
        }

        /// <summary>
        /// Rejects any typed text containing a non-digit, so minus signs and decimal points cannot
        /// be entered this way.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        #endregion

        #region Event Handlers - UI Events

        /// <summary>
        /// Does nothing while results are hidden. Otherwise a click on the control moves focus to
        /// the grid and clears its row selection.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ResultsContainer.Visibility != Visibility.Visible) return;

            MoveFocusToDataGrid();

            JobsGrid?.UnselectAll();
        }

        private void MoveFocusToDataGrid()
        {
            try
            {
                JobsGrid?.Focus();
            }
            catch
            {
                // Focus failure shouldn't break the click handling
            }
        }

        private void ParametersExpander_Expanded(object sender, RoutedEventArgs e)
        {
            ToggleArrowText.Text = "▲";
        }

        private void ParametersExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            ToggleArrowText.Text = "▼";
        }

        private void ExpanderToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ParametersExpander.IsExpanded = !ParametersExpander.IsExpanded;
        }

        /// <summary>
        /// Swallows arrow, Home, End and paging keys before the grid handles them, which turns off
        /// keyboard movement between cells and rows.
        /// </summary>
        private static void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown)
                e.Handled = true;
        }

        /// <summary>
        /// Reordering a column saves the layout at once rather than waiting for Unloaded or
        /// Dispose.
        /// </summary>
        private void JobsGrid_ColumnDisplayIndexChanged(object? sender, DataGridColumnEventArgs? e)
        {
            SaveViewSettings();
        }

        /// <summary>
        /// Walks from the end so RemoveAt does not shift entries not yet visited. Cells under the
        /// History header are dropped from copied rows.
        /// </summary>
        private void JobsGrid_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            for (var i = e.ClipboardRowContent.Count - 1; i >= 0; i--)
                if (e.ClipboardRowContent[i].Column.Header?.ToString() == "History")
                    e.ClipboardRowContent.RemoveAt(i);
        }

        /// <summary>
        ///     Opens job history window for the clicked job
        /// </summary>
        private void JobHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the sender is a Button whose Tag is an int job id. The order value is
            // read from the row's DataRowView when the button's DataContext is one, otherwise it
            // stays empty. The history window is modal and shares this control's DbContext and
            // configuration.
            try
            {
                if (sender is Button { Tag: int jobId })
                {
                    var zenlavoOrder = "";
                    if (((Button)sender).DataContext is DataRowView rowView) zenlavoOrder = rowView["ZENLAVO_Order"].ToString() ?? "";

                    var jobHistoryWindow = new JobHistoryWindow(jobId.ToString(), zenlavoOrder, _boostDbContext,
                        _configuration)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    jobHistoryWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Unable to open job history: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning);
            }
        }

        #endregion

        #region Column Visibility Management

        private void InitializeColumnVisibility()
        {
            InitializeJobsColumnVisibility();
        }

        private void InitializeJobsColumnVisibility()
        {
            // These headers are handed to the visibility control as its fixed columns, matched by
            // header text.
            string[] fixedColumns = ["ZENLAVO Order", "History"];

            JobsColumnVisibilityControl.SetSettingsManager(_settingsManager);
            JobsColumnVisibilityControl.Initialize(JobsGrid, "RescheduledJobs/JobsGrid", fixedColumns);
        }

        /// <summary>
        /// At start-up only the settings manager is attached. Binding the visibility control to the
        /// grid waits until a run has produced data.
        /// </summary>
        private void InitializeColumnVisibilityWithSettings()
        {
            JobsColumnVisibilityControl?.SetSettingsManager(_settingsManager);
        }

        #endregion

        #region Export Methods

        /// <summary>
        /// The export goes ahead only when the filtered table does not report zero rows. Cancelling
        /// the dialog returns before any overlay appears. After a successful save, the file is
        /// opened with the shell's default application.
        /// </summary>
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_filteredDataTable?.Rows.Count == 0)
            {
                BoostMessageBox.Show("There is no data to export.", "Export Error",
                    BoostMessageBoxType.Warning);
                return;
            }

            try
            {
                var dateRangeForFileName = FormatDateRangeForFileName();

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx", DefaultExt = "xlsx",
                    FileName = $"Rescheduled Jobs Report {dateRangeForFileName}",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");

                await ExportToExcelAsync(saveFileDialog.FileName);

                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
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

        private async Task ExportToExcelAsync(string fileName)
        {
            // The threshold and store display are read on the calling thread before the workbook
            // is built inside Task.Run.
            var threshold = RescheduleThresholdTextBox.Text;

            var allStoresSelected = StoreSelector.AreAllStoresSelected();
            var storeDisplay = allStoresSelected ? "All Stores" : StoreSelector.GetSelectedGuiStoreValues();

            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();

                // 1. Create the base worksheet
                var paramsWorksheet = workbook.Worksheets.Add("Parameters");

                var additionalFilters = "";

                // A threshold line is added only when the text is not empty and not "0". For
                // example, "5" becomes "Threshold: 5", while "0" adds nothing. The trailing
                // newline is trimmed before the text is passed on.
                if (!string.IsNullOrEmpty(threshold) && threshold != "0")
                    additionalFilters += $"Threshold: {threshold}\n";

                _exportService.ExportParametersToWorksheet(
                    paramsWorksheet,
                    "Rescheduled Jobs Report",
                    JobFromDate,
                    JobToDate,
                    storeDisplay,
                    "",
                    additionalFilters.TrimEnd('\n')
                );

                var mainWorksheet = workbook.Worksheets.Add("Rescheduled Jobs");

                var jobsConfig = ReportColumnConfigurations.GetRescheduledJobsColumnConfiguration("JobsGrid");
                // JobID is excluded from the sheet. Both the grid and the unfiltered original are
                // passed, and how they combine is up to ExportDataGridToWorksheet.
                string[] jobsExcludeColumns = ["JobID"];

                _exportService.ExportDataGridToWorksheet(JobsGrid, mainWorksheet, jobsConfig,
                    _originalDataTable, jobsExcludeColumns);

                // Save
                workbook.SaveAs(fileName);
            });
        }

        /// <summary>
        /// Checks and exports _originalDataTable, not the filtered table, and leaves out the
        /// History column. The file is opened in its default application after writing.
        /// </summary>
        private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
        {
            if (_originalDataTable?.Rows.Count == 0)
            {
                BoostMessageBox.Show("There is no data to export.", "Export Error", BoostMessageBoxType.Warning);
                return;
            }

            try
            {
                var dateRangeForFileName = FormatDateRangeForFileName();
                var defaultFileName = $"Rescheduled Jobs {dateRangeForFileName}.csv";

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv", DefaultExt = "csv", FileName = defaultFileName,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                string[] excludeColumns = ["History"];

                await _exportService.ExportUnifiedDataGridToCsvAsync(
                    JobsGrid,
                    saveFileDialog.FileName,
                    _originalDataTable!,
                    excludeColumns
                );

                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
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

        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds the file name's date part from the two DateVar values. If either fails to parse,
        /// the current date is used instead, so a name is always produced.
        /// </summary>
        private string FormatDateRangeForFileName()
        {
            try
            {
                var fromDate = DateTime.ParseExact(JobFromDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
                var toDate = DateTime.ParseExact(JobToDate.DateVar, "yyyyMMdd", CultureInfo.InvariantCulture);
                return ExportFileNames.DateRange(fromDate, toDate, " to ");
            }
            catch
            {
                return ExportFileNames.Date(DateTime.Now);
            }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. From the finalizer (disposing false),
        /// only the flag is set and nothing touches UI objects.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // Dispose managed resources
                // Save settings immediately
                SaveViewSettings();
                // Runs after SaveViewSettings, so the column layout just handed to the manager is
                // included in this save.
                _settingsManager.SaveImmediately();

                // Cleanup column visibility controls
                JobsColumnVisibilityControl?.Cleanup();

                UnsubscribeFromEvents();
                DisposeDataTables();
                ClearDataGrid();
                StoreSelector?.Reset();
            }

            _disposed = true;
        }

        private void UnsubscribeFromEvents()
        {
            Unloaded -= RescheduledJobsControl_Unloaded;
            ParametersExpander.Expanded -= ParametersExpander_Expanded;
            ParametersExpander.Collapsed -= ParametersExpander_Collapsed;

            // DataGrid events
            JobsGrid.ColumnDisplayIndexChanged -= JobsGrid_ColumnDisplayIndexChanged;
            JobsGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;

            // Filter events
            RescheduleThresholdTextBox.LostFocus -= FilterTextBox_LostFocus;
            RescheduleThresholdTextBox.KeyDown -= FilterTextBox_KeyDown;
            SearchTextBox.LostFocus -= FilterTextBox_LostFocus;
            SearchTextBox.KeyDown -= FilterTextBox_KeyDown;
        }

        /// <summary>
        /// Both tables are disposed and then nulled. A later ApplyFilters then returns early and
        /// the exports see no data.
        /// </summary>
        private void DisposeDataTables()
        {
            _originalDataTable?.Dispose();
            _filteredDataTable?.Dispose();
            _originalDataTable = null;
            _filteredDataTable = null;
        }

        // Finalizer
        ~RescheduledJobsControl()
        {
            Dispose(false);
        }

        #endregion
    }
}
