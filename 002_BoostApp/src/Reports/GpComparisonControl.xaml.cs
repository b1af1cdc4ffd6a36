/*
 * Drives a WPF report screen that collects stores, job types, job-cost dates and two exclusion
 * options, runs one stored procedure, and shows its result sets in summary, detail and
 * billing-group grids. A run flows from Run_Click through validation, settings save and reset into
 * ExecuteStoredProcedureAsync, which loads the procedure's result sets into _results.
 * PopulateTabsAsync and ProcessResultsAsync then bind, filter, size and pre-render the tabs.
 * Detail filtering goes through DetailStoreFilterControl and is gated by _isInitialized and
 * _suspendFilterUpdates, while billing-group filtering sets the DataView RowFilter directly.
 * InitializeControlAsync must finish before filter events take effect, and Dispose saves column
 * settings and releases the tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using ClosedXML.Excel;
using Boost.App.Reports.Components;
using Boost.App.Reports.Windows;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Reports
{
    public sealed partial class GpComparisonControl : UserControl, IReportControl, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Width of the billing-group grid's scroll viewport less a fixed margin. It is a
        /// dependency property so markup can bind to it, and it is written only by
        /// BillingGroupDataGrid_ScrollChanged.
        /// </summary>
        public static readonly DependencyProperty BillingGroupViewportWidthProperty =
            DependencyProperty.Register(nameof(BillingGroupViewportWidth), typeof(double), typeof(GpComparisonControl), new PropertyMetadata(0.0));

        /// <summary>
        /// Horizontal scroll offset of the billing-group grid, copied from the same ScrollChanged
        /// handler so bound elements can track it.
        /// </summary>
        public static readonly DependencyProperty BillingGroupHScrollOffsetProperty =
            DependencyProperty.Register(nameof(BillingGroupHScrollOffset), typeof(double), typeof(GpComparisonControl), new PropertyMetadata(0.0));

        /// <summary>
        /// Keys under which the column-visibility controls and the parameter settings are stored by
        /// the settings manager. Changing a key stops the values already saved under it from being
        /// read.
        /// </summary>
        private const string SplitSummaryGridIdentifier = "GPComparison/SplitSummary";
        private const string CombinedSummaryGridIdentifier = "GPComparison/CombinedSummary";
        private const string SettingsIdentifier = "GPComparison/Settings";
        /// <summary>
        /// Stored procedure command timeout in seconds, which allows the call up to thirty minutes.
        /// </summary>
        private const int DatabaseCommandTimeout = 1800;

        private readonly BoostDbContext _boostDbContext;
        private readonly IConfiguration _configuration;
        private readonly ReportExportService _exportService;
        private readonly IOrganizationApiClient _organizationApiClient;
        /// <summary>
        /// Remembers, per billing group name, whether that group's expander was open, so an
        /// expander that gets a group again can restore its state. ClearDataGrids empties it, so
        /// each run starts with every group collapsed.
        /// </summary>
        private readonly Dictionary<string, bool> _billingGroupExpansion = new();
        /// <summary>
        /// One settings manager is shared with the three column-visibility controls, and Dispose
        /// flushes it with SaveImmediately.
        /// </summary>
        private readonly Core.Services.UserSettingsManager _settingsManager = new Core.Services.UserSettingsManager();

        private bool _disposed;
        private ILoadingService? _globalLoadingService;
        private bool _isInitialized;
        /// <summary>
        /// Last non-empty job type selection. GetSelectedTypeValues and LoadJobTypeSelections write
        /// it, and LoadJobTypesAsync applies it once the types have loaded.
        /// </summary>
        private string _cachedSelectedJobTypes = string.Empty;
        /// <summary>
        /// Last non-empty store selection. SaveParameters falls back to it when the selector
        /// currently returns nothing.
        /// </summary>
        private string _cachedSelectedStores = string.Empty;
        private string _dateRange = string.Empty;
        /// <summary>
        /// Order numbers from the procedure's last result set. It is reset at the start of every
        /// run and read by ShowExcludedOrdersNotification.
        /// </summary>
        private List<string> _excludedOrderNumbers = [];
        /// <summary>
        /// Result tables keyed by name: DetailedResults, CombinedSummary, SplitSummary,
        /// BillingGroup and BillingGroupRollup. It is null before the first run and after a
        /// no-results run.
        /// </summary>
        private Dictionary<string, DataTable>? _results;
        private ObservableCollection<string> _salesReps = [];
        /// <summary>
        /// Store list read from saved settings, or last written by SaveParameters. A non-empty
        /// value stops InitializeControlAsync from selecting every store.
        /// </summary>
        private string _savedStoresValue = string.Empty;
        private string _selectedSalesRep = "ALL";
        /// <summary>
        /// While true, the sales rep and search handlers skip re-running filters, so controls reset
        /// in code don't start filter passes partway through.
        /// </summary>
        private bool _suspendFilterUpdates;

        /// <summary>
        /// Column sizing runs right after InitializeComponent because it rewrites the widths
        /// declared in markup. Loading stores, job types and settings is left to
        /// InitializeControlAsync.
        /// </summary>
        public GpComparisonControl(
            BoostDbContext boostDbContext,
            IConfiguration configuration,
            IOrganizationApiClient organizationApiClient)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _organizationApiClient = organizationApiClient ?? throw new ArgumentNullException(nameof(organizationApiClient));

            _exportService = new ReportExportService();

            InitializeComponent();

            // Using the control as its own DataContext lets markup bind to SalesReps,
            // SelectedSalesRep and the two dependency properties.
            DataContext = this;

            ConfigureBillingGroupColumnSizing();
            InitializeEventHandlers();
            InitializeDefaults();
        }

        /// <summary>
        /// PopulateFiltersAsync replaces the whole collection, and the setter raises
        /// PropertyChanged so a bound list picks up the new instance.
        /// </summary>
        public ObservableCollection<string> SalesReps
        {
            get => _salesReps;
            set
            {
                _salesReps = value;
                OnPropertyChanged(nameof(SalesReps));
            }
        }

        /// <summary>
        /// PropertyChanged is raised only on a real change. ResetAsync and ClearFilterControls
        /// write the backing field directly, so no notification goes out from them.
        /// </summary>
        public string SelectedSalesRep
        {
            get => _selectedSalesRep;
            set
            {
                if (_selectedSalesRep == value)
                    return;

                _selectedSalesRep = value;
                OnPropertyChanged(nameof(SelectedSalesRep));
            }
        }

        public double BillingGroupViewportWidth
        {
            get => (double)GetValue(BillingGroupViewportWidthProperty);
            set => SetValue(BillingGroupViewportWidthProperty, value);
        }

        public double BillingGroupHScrollOffset
        {
            get => (double)GetValue(BillingGroupHScrollOffsetProperty);
            set => SetValue(BillingGroupHScrollOffsetProperty, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Order matters here. Settings load first so LoadStoresAsync knows whether a saved store
        /// list exists. Job types load afterwards so the selection cached from settings can be
        /// applied to the loaded list. _isInitialized is set only when every step succeeds, and
        /// until then the sales rep and search handlers ignore changes. A failure is shown as a
        /// warning and not rethrown.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Initializing report...");

                ParametersExpander.IsExpanded = true;
                ToggleArrowText.Text = "▲";

                StoreSelector.Initialize(_organizationApiClient);
                JobTypeSelector.Initialize(_organizationApiClient);

                var settingsLoaded = LoadSettings();
                // This is only non-empty if LoadStoreSelections, inside LoadSettings, found a
                // saved store list.
                var hasSavedStores = !string.IsNullOrEmpty(_savedStoresValue);

                await LoadStoresAsync(settingsLoaded, hasSavedStores);
                await LoadJobTypesAsync();

                ConfigureTabOrder();

                // Subscribed here and not in InitializeEventHandlers. UnsubscribeFromEvents
                // removes it on dispose.
                if (DetailStoreFilterControl != null)
                    DetailStoreFilterControl.FiltersApplied += DetailStoreFilterControl_FiltersApplied;

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show(
                    $"Error initializing GP Comparison report: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The summary tab hides the raw export button because GetExportTarget resolves only the
        /// detail and billing-group grids. Selecting the billing-group tab reapplies the detail
        /// grid's column order and visibility, so changes made in the detail column chooser carry
        /// over.
        /// </summary>
        private void ResultsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ResultsTabControl.SelectedItem is not TabItem selectedTab)
                return;

            var isSummaryTabSelected = selectedTab == SummaryTab;
            ExportRawButton.Visibility = isSummaryTabSelected ? Visibility.Collapsed : Visibility.Visible;
            ExportRawButton.UpdateLayout();

            if (selectedTab == BillingGroupTab)
                SyncBillingGroupColumnsToDetail();
        }

        /// <summary>
        /// Reads the job type selector and remembers any non-empty result in
        /// _cachedSelectedJobTypes. An exception yields an empty string, which ValidateInputs
        /// reports as no job type selected.
        /// </summary>
        private string GetSelectedTypeValues()
        {
            try
            {
                var result = JobTypeSelector?.GetSelectedTypes() ?? string.Empty;
                if (!string.IsNullOrEmpty(result))
                {
                    _cachedSelectedJobTypes = result;
                }
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnsubscribeFromEvents, so the two lists
        /// must be kept in step.
        /// </summary>
        private void InitializeEventHandlers()
        {
            Loaded += GpComparisonControl_Loaded;
            Unloaded += GpComparisonControl_Unloaded;
            ParametersExpander.Expanded += ParametersExpander_Expanded;
            ParametersExpander.Collapsed += ParametersExpander_Collapsed;
            ResultsTabControl.SelectionChanged += ResultsTabControl_SelectionChanged;

            SplitSummaryDataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            CombinedSummaryDataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            DetailDataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            BillingGroupDataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
        }

        private void InitializeDefaults()
        {
            SalesReps = ["ALL"];
            SelectedSalesRep = "ALL";
        }

        /// <summary>
        /// All stores are selected only when no settings were loaded or the settings held no store
        /// list; otherwise the saved selection stands. Errors are shown and swallowed so
        /// initialization goes on to the job types.
        /// </summary>
        private async Task LoadStoresAsync(bool settingsLoaded, bool hasSavedStores)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the selector calls that
                // follow need.
                await StoreSelector.LoadStoresAsync().ConfigureAwait(true);

                if (!settingsLoaded || !hasSavedStores)
                    StoreSelector?.SelectAll();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error loading stores: {ex.Message}",
                    "Store Loading Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        private async Task LoadJobTypesAsync()
        {
            try
            {
                await JobTypeSelector.LoadTypesAsync().ConfigureAwait(true);

                // A cached job type list, from settings or an earlier read, takes priority over
                // selecting every type.
                if (!string.IsNullOrEmpty(_cachedSelectedJobTypes))
                    JobTypeSelector.SelectTypesByValue(_cachedSelectedJobTypes);
                else
                    JobTypeSelector?.SelectAll();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error loading job types: {ex.Message}",
                    "Job Types Loading Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Each selector numbers its own focusable parts starting from the index passed in, and
        /// returns the index to continue from. The date inputs, check boxes and Run button follow
        /// on from there. For example, if the store selector takes 0 to 2 and the job type selector
        /// 3 to 4, the From date gets 5, the To date 6, the check boxes 7 and 8, and Run 9. A
        /// missing date input consumes no index.
        /// </summary>
        private void ConfigureTabOrder()
        {
            var tabIndex = 0;

            tabIndex = StoreSelector!.AssignTabOrder(tabIndex);
            tabIndex = JobTypeSelector!.AssignTabOrder(tabIndex);

            if (FromDelDate?.DateInputControl != null)
            {
                FromDelDate.DateInputControl.TabIndex = tabIndex++;
                FromDelDate.DateInputControl.IsTabStop = true;
            }

            if (ToDelDate?.DateInputControl != null)
            {
                ToDelDate.DateInputControl.TabIndex = tabIndex++;
                ToDelDate.DateInputControl.IsTabStop = true;
            }

            ExcludeNoRev.TabIndex = tabIndex++;
            ExcludeNoQuote.TabIndex = tabIndex++;

            RunButton.TabIndex = tabIndex;
        }

        private void SaveViewSettings()
        {
            DetailColumnVisibilityControl?.SaveSettings();
            SplitSummaryColumnControl?.SaveSettings();
            CombinedSummaryColumnControl?.SaveSettings();
        }

        /// <summary>
        /// Runs on the dispatcher so every UI reset happens in one UI-thread batch. The sales rep
        /// reset is wrapped in _suspendFilterUpdates so the combo box change does not re-run
        /// filters. ClearAllFiltersAsync is waited on synchronously inside the batch. The parameter
        /// panel is reopened, and empty states and export buttons are refreshed against the
        /// now-empty grids.
        /// </summary>
        private async Task ResetAsync()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                ClearDataGrids();
                ResultsContainer.Visibility = Visibility.Collapsed;

                if (ResultsTabControl.Items.Count > 0)
                    ResultsTabControl.SelectedIndex = 0;

                if (SalesRepComboBox != null)
                {
                    _suspendFilterUpdates = true;
                    SalesRepComboBox.SelectedItem = "ALL";
                    _selectedSalesRep = "ALL";
                    _suspendFilterUpdates = false;
                }

                DetailSearchTextBox?.Clear();
                BillingGroupSearchTextBox?.Clear();
                DetailStoreFilterControl?.ClearAllFiltersAsync().Wait();

                ParameterInfoTextBlock?.Inlines.Clear();

                ParametersExpander.IsExpanded = true;
                ToggleArrowText.Text = "▲";

                UpdateAllEmptyStates();
                UpdateExportButtonStates();
            });
        }

        /// <summary>
        /// Returns true only when a non-empty settings entry was read and applied. Any exception
        /// returns false, including one thrown while applying a value. InitializeControlAsync
        /// treats false as "no saved stores" and selects all stores. Job types are only cached here
        /// and applied after they load.
        /// </summary>
        private bool LoadSettings()
        {
            try
            {
                var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);
                if (settings.Count == 0) return false;

                LoadDateSettings(settings);
                LoadCheckboxSettings(settings);
                LoadStoreSelections(settings);
                LoadJobTypeSelections(settings);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A date is applied only for a non-blank string value. A missing or blank entry leaves the
        /// date control at its own default.
        /// </summary>
        private void LoadDateSettings(Dictionary<string, object> settings)
        {
            if (settings.TryGetValue("FromDelDate", out var fromDel) &&
                fromDel is string fromDelStr &&
                !string.IsNullOrWhiteSpace(fromDelStr))
            {
                FromDelDate?.SetText(fromDelStr);
            }

            if (settings.TryGetValue("ToDelDate", out var toDel) &&
                toDel is string toDelStr &&
                !string.IsNullOrWhiteSpace(toDelStr))
            {
                ToDelDate?.SetText(toDelStr);
            }
        }

        /// <summary>
        /// Both exclusion boxes default to checked when no value was saved.
        /// </summary>
        private void LoadCheckboxSettings(Dictionary<string, object> settings)
        {
            ExcludeNoRev.IsChecked = UserSettingsManager.GetValue(settings, "ExcludeNoRev", true);
            ExcludeNoQuote.IsChecked = UserSettingsManager.GetValue(settings, "ExcludeNoQuote", true);
        }

        /// <summary>
        /// Missing, non-string or empty values are ignored, so an empty saved list never clears the
        /// selector. Otherwise the value is recorded in _savedStoresValue and applied to the
        /// selector.
        /// </summary>
        private void LoadStoreSelections(Dictionary<string, object> settings)
        {
            if (!settings.TryGetValue("SelectedStores", out var storesValue) || storesValue is not string storesStr)
                return;

            if (string.IsNullOrEmpty(storesStr))
                return;

            _savedStoresValue = storesStr;
            StoreSelector.SelectStoresByValue(storesStr);
        }

        private void LoadJobTypeSelections(Dictionary<string, object> settings)
        {
            if (!settings.TryGetValue("SelectedJobTypes", out var jobTypesValue) || jobTypesValue is not string jobTypesStr)
                return;

            if (!string.IsNullOrEmpty(jobTypesStr))
            {
                _cachedSelectedJobTypes = jobTypesStr;
            }
        }

        /// <summary>
        /// Builds the settings from the current controls. Dates fall back to the control's
        /// DefaultDisplay and then to fixed strings. Stores fall back to the last cached non-empty
        /// selection, and unset check boxes are saved as true. _savedStoresValue is updated only
        /// after the save succeeds.
        /// </summary>
        private void SaveParameters()
        {
            try
            {
                var storeValues = GetSelectedStoreValues();
                if (string.IsNullOrEmpty(storeValues) && !string.IsNullOrEmpty(_cachedSelectedStores))
                {
                    storeValues = _cachedSelectedStores;
                }

                var settings = new Dictionary<string, object>
                {
                    ["FromDelDate"] = FromDelDate?.DateInputControl?.Text ?? FromDelDate?.DefaultDisplay ?? "01/01/80",
                    ["ToDelDate"] = ToDelDate?.DateInputControl?.Text ?? ToDelDate?.DefaultDisplay ?? "31/12/79",
                    ["SelectedStores"] = storeValues,
                    ["SelectedJobTypes"] = GetSelectedTypeValues(),
                    ["ExcludeNoRev"] = ExcludeNoRev.IsChecked ?? true,
                    ["ExcludeNoQuote"] = ExcludeNoQuote.IsChecked ?? true
                };

                _settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
                _savedStoresValue = storeValues;
            }
            catch (Exception)
            {
                // Settings save failure should not interrupt the report
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A run goes: validate, cache stores, save parameters, clear the previous results,
        /// execute, then report excluded orders. SqlException is caught separately to show the
        /// database message, and other failures show a general error. A failure inside the
        /// procedure call has already shown its own message before it reaches these handlers, so
        /// the user sees both.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var (isValid, errorMessage) = ValidateInputs();
                if (!isValid)
                {
                    BoostMessageBox.Show(
                        errorMessage,
                        "Input Error",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK);
                    return;
                }

                CacheSelectedStores();
                SaveParameters();
                await ResetAsync();
                await ExecuteReportAsync();
                // This also runs after a no-results run, because the excluded order list is filled
                // before the row-count check. The notice can therefore follow the "No Results
                // Found" message.
                ShowExcludedOrdersNotification();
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
        /// Checks run in order and stop at the first failure. DateVar values are parsed elsewhere
        /// as yyyyMMdd. Because such strings are fixed width and year first, an ordinal string
        /// comparison orders them the same way as the dates they hold. Equal From and To dates
        /// pass.
        /// </summary>
        private (bool isValid, string errorMessage) ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedStoreValues()))
                return (false, "Please select at least one store before proceeding.");

            if (string.IsNullOrEmpty(GetSelectedTypeValues()))
                return (false, "Please select at least one job type.");

            if (string.IsNullOrWhiteSpace(FromDelDate.DateVar) ||
                string.IsNullOrWhiteSpace(ToDelDate.DateVar))
                return (false, "JobCost dates are not properly defined.");

            return string.Compare(ToDelDate.DateVar, FromDelDate.DateVar, StringComparison.Ordinal) >= 0
                ? (true, string.Empty)
                : (false, "'To' date cannot be before 'From' date.");
        }

        /// <summary>
        /// Opens the connection and runs the procedure. Only when results came back does it process
        /// them and collapse the parameter panel. On a no-results run ExecuteStoredProcedureAsync
        /// returns normally with _results null, so nothing further happens. Errors reset the
        /// loading overlay and propagate to Run_Click.
        /// </summary>
        private async Task ExecuteReportAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Fetching data and performing calculations...");

                await EnsureDatabaseConnectionIsOpen();
                await ExecuteStoredProcedureAsync();

                if (_results != null && _results.Count > 0)
                {
                    _globalLoadingService?.ShowLoading("Processing results...");
                    await ProcessResultsAsync();

                    ParametersExpander.IsExpanded = false;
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
        /// Lists each excluded order on its own line in one warning, owned by the window that hosts
        /// this control.
        /// </summary>
        private void ShowExcludedOrdersNotification()
        {
            if (_excludedOrderNumbers.Count == 0)
                return;

            var unsupportedItemList = "Overages, Addons, Credit Memos, and Claims";
            var formattedOrders = string.Join("\n", _excludedOrderNumbers);
            var message = $"{unsupportedItemList} are not supported by Boost. " +
                $"The following order(s) either contained one of these unsupported types, " +
                $"or are linked to one, and were excluded from the calculations for this report:\n\n{formattedOrders}";

            BoostMessageBox.Show(
                message,
                "Unsupported Orders Excluded",
                BoostMessageBoxType.Warning,
                BoostMessageBoxButtons.OK,
                owner: Window.GetWindow(this));
        }

        /// <summary>
        /// The date range string must be built before DisplayParameterInfo reads it. Column
        /// visibility is set up after binding because the visibility controls work from the
        /// generated columns. Each tab is pre-rendered before the empty states are computed.
        /// </summary>
        private async Task ProcessResultsAsync()
        {
            SetDateRangeDisplay();
            DisplayParameterInfo();

            ResultsContainer.Visibility = Visibility.Visible;

            await BindDataToGridsAsync();
            InitializeColumnVisibility();
            await PreRenderTabsAsync();

            UpdateAllEmptyStates();
        }

        /// <summary>
        /// Parses the yyyyMMdd values and formats them as dd/MM/yyyy for the parameter banner. A
        /// value that cannot be parsed throws, and the exception propagates out through
        /// ExecuteReportAsync.
        /// </summary>
        private void SetDateRangeDisplay()
        {
            var parsedFrom = DateTime.ParseExact(FromDelDate.DateVar, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var parsedTo = DateTime.ParseExact(ToDelDate.DateVar, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            _dateRange = $"{parsedFrom:dd/MM/yyyy} - {parsedTo:dd/MM/yyyy}";
        }

        /// <summary>
        /// Selects each tab in turn and flushes the dispatcher, so each tab's content is built
        /// while the loading overlay is still showing. It always ends on the summary tab.
        /// </summary>
        private async Task PreRenderTabsAsync()
        {
            if (_results == null)
                return;

            if (_results.ContainsKey("DetailedResults"))
            {
                _globalLoadingService?.ShowLoading("Preparing summary view...");
                ResultsTabControl.SelectedItem = SummaryTab;
                await ForcePendingUpdatesAsync();
            }

            if (_results.ContainsKey("DetailedResults"))
            {
                _globalLoadingService?.ShowLoading("Preparing detailed view...");
                ResultsTabControl.SelectedItem = DetailTab;
                await ForcePendingUpdatesAsync();
            }

            if (_results.ContainsKey("BillingGroup"))
            {
                _globalLoadingService?.ShowLoading("Preparing billing group view...");
                ResultsTabControl.SelectedItem = BillingGroupTab;
                await ForcePendingUpdatesAsync();
            }

            ResultsTabControl.SelectedItem = SummaryTab;
            await ForcePendingUpdatesAsync();
        }

        /// <summary>
        /// Opens the EF Core connection only if it is not already open. ObjectDisposedException
        /// means the context has been disposed, so the user is told to restart and the exception is
        /// rethrown.
        /// </summary>
        private async Task EnsureDatabaseConnectionIsOpen()
        {
            try
            {
                if (_boostDbContext.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                    await _boostDbContext.Database.OpenConnectionAsync();
            }
            catch (ObjectDisposedException)
            {
                BoostMessageBox.Show(
                    "There was an issue with the database connection. Please restart the application.",
                    "Database Connection Error",
                    BoostMessageBoxType.Warning);
                throw;
            }
        }

        /// <summary>
        /// Each DataTable.Load consumes one result set and moves the reader to the next. The tables
        /// must therefore be loaded in the order the procedure returns them: detail, combined
        /// summary, split summary, billing group, billing group rollup, then excluded orders. The
        /// selections are read again from the controls for the log line and for the parameters,
        /// which also refreshes the caches.
        /// </summary>
        private async Task ExecuteStoredProcedureAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Executing database operations...");

                var swTotal = Stopwatch.StartNew();
                AppLog.Info($"GP Comparison starting: stores=[{GetSelectedStoreValues()}] " +
                            $"jobTypes=[{GetSelectedTypeValues()}] delDate={FromDelDate.DateVar}-{ToDelDate.DateVar} " +
                            $"excludeNoRev={ExcludeNoRev.IsChecked ?? false} excludeNoQuote={ExcludeNoQuote.IsChecked ?? false}");

                // Cleared before the call, so a failed run does not report the previous run's
                // excluded orders.
                _excludedOrderNumbers = [];

                var connection = _boostDbContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[GP_Execute]";
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = DatabaseCommandTimeout;

                // The store and job type lists go to the procedure as the strings returned by the
                // selectors, and the dates as their DateVar strings.
                command.Parameters.Add(new SqlParameter("@SelectedStores", GetSelectedStoreValues()));
                command.Parameters.Add(new SqlParameter("@SelectedJobTypes", GetSelectedTypeValues()));
                command.Parameters.Add(new SqlParameter("@FromDelDate", FromDelDate.DateVar));
                command.Parameters.Add(new SqlParameter("@ToDelDate", ToDelDate.DateVar));
                // The configured database name is passed to the procedure as a parameter. If the
                // BoostConfig:ZenlavoDb key is absent, the value is null.
                command.Parameters.Add(new SqlParameter("@DatabaseName",
                    _configuration.GetSection("BoostConfig")["ZenlavoDb"]));
                // Both exclusion flags are sent as false when the check box state is null.
                command.Parameters.Add(new SqlParameter("@ExcludeNoRev", ExcludeNoRev.IsChecked ?? false));
                command.Parameters.Add(new SqlParameter("@ExcludeNoQuote", ExcludeNoQuote.IsChecked ?? false));

                _globalLoadingService?.ShowLoading("Processing results...");

                await using var reader = await command.ExecuteReaderAsync();

                var newResults = new Dictionary<string, DataTable>();

                var detailTable = new DataTable();
                detailTable.Load(reader);
                newResults["DetailedResults"] = detailTable;

                var combinedSummaryTable = new DataTable();
                combinedSummaryTable.Load(reader);
                newResults["CombinedSummary"] = combinedSummaryTable;

                var splitSummaryTable = new DataTable();
                splitSummaryTable.Load(reader);
                newResults["SplitSummary"] = splitSummaryTable;

                var billingGroupTable = new DataTable();
                billingGroupTable.Load(reader);
                newResults["BillingGroup"] = billingGroupTable;

                var billingGroupRollupTable = new DataTable();
                billingGroupRollupTable.Load(reader);
                newResults["BillingGroupRollup"] = billingGroupRollupTable;

                var excludedOrderTable = new DataTable();
                excludedOrderTable.Load(reader);
                // Only non-empty OrderNumber values are kept, so the last result set must carry a
                // column with that name.
                _excludedOrderNumbers = excludedOrderTable
                    .AsEnumerable()
                    .Select(r => r.Field<string>("OrderNumber"))
                    .Where(o => !string.IsNullOrEmpty(o))
                    .Select(o => o!)
                    .ToList();

                // The rollup rows are merged into billingGroupTable before it is bound. No grid
                // uses the rollup table directly; it stays in the dictionary only for the
                // row-count log, the empty check and disposal.
                GpComparisonRules.MergeRollupIntoBillingGroupDetail(billingGroupTable, billingGroupRollupTable);

                AppLog.Info(
                    $"GP Comparison completed in {swTotal.ElapsedMilliseconds}ms: " +
                    $"{string.Join(", ", newResults.Select(kv => $"{kv.Key}={kv.Value.Rows.Count}"))}, " +
                    $"excludedOrders={_excludedOrderNumbers.Count}");

                // A run counts as empty only when every table in newResults, the rollup included,
                // has zero rows.
                var hasValidResults = newResults.Values.Any(dt => dt.Rows.Count > 0);
                if (!hasValidResults)
                    throw new InvalidOperationException("No results found");

                // _results is replaced only after the empty check, so a no-results run never
                // leaves newly loaded tables in place.
                _results = newResults;
                await PopulateTabsAsync(_results);
            }
            catch (Exception ex)
            {
                // Matching on message text sends both the InvalidOperationException above and any
                // exception whose message mentions "No store data found" down the no-results path.
                // That path clears the grids, sets _results to null, reopens the parameters and
                // returns normally. Any other error shows the stored-procedure message with the
                // exception attached and is rethrown.
                if (ex.Message.Contains("No results found") || ex.Message.Contains("No store data found"))
                {
                    ClearDataGrids();
                    _results = null;
                    ResultsContainer.Visibility = Visibility.Collapsed;
                    ParametersExpander.IsExpanded = true;

                    _globalLoadingService?.Reset();

                    BoostMessageBox.Show(
                        "No records were found that match the specified criteria.\n\nPlease adjust your search parameters and try again.",
                        "No Results Found",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        owner: Window.GetWindow(this));
                    return;
                }

                BoostMessageBox.Show(
                    $"An error occurred while running the GP Comparison report.",
                    "Stored Procedure Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    exception: ex);
                throw;
            }
        }

        /// <summary>
        /// Binds tables to grids in the order summary, detail, billing group. It rebuilds the sales
        /// rep list and store filter from the detail table along the way. ProcessResultsAsync later
        /// rebinds the same views.
        /// </summary>
        private async Task PopulateTabsAsync(Dictionary<string, DataTable> results)
        {
            ClearDataGrids();

            _globalLoadingService?.ShowLoading("Loading summary data...");
            BindSummaryData(results);

            if (results.TryGetValue("DetailedResults", out var detailResults))
            {
                DetailDataGrid.ItemsSource = detailResults.DefaultView;
                await PopulateFiltersAsync(detailResults);
            }

            if (results.TryGetValue("BillingGroup", out var billingGroupResults))
            {
                BillingGroupDataGrid.ItemsSource = billingGroupResults.DefaultView;
                ApplyBillingGroupGrouping(BillingGroupDataGrid);
            }

            UpdateAllEmptyStates();
            _globalLoadingService?.Reset();
        }

        /// <summary>
        /// Task.Run hands the work straight back to the UI thread with Dispatcher.Invoke, because
        /// ItemsSource can only be set there. The views assigned are the same DefaultView objects
        /// PopulateTabsAsync set, and grouping is only added when absent, so repeating the bind
        /// does not nest groups. After binding, the filters are rebuilt from the detail table and
        /// the current sales rep and search filters are reapplied.
        /// </summary>
        private async Task BindDataToGridsAsync()
        {
            if (_results == null)
                return;

            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (_results.TryGetValue("CombinedSummary", out var combinedSummaryData))
                        CombinedSummaryDataGrid.ItemsSource = combinedSummaryData.DefaultView;

                    if (_results.TryGetValue("SplitSummary", out var splitSummaryData))
                        SplitSummaryDataGrid.ItemsSource = splitSummaryData.DefaultView;

                    if (_results.TryGetValue("DetailedResults", out var detailData))
                        DetailDataGrid.ItemsSource = detailData.DefaultView;

                    if (_results.TryGetValue("BillingGroup", out var billingGroupData))
                    {
                        BillingGroupDataGrid.ItemsSource = billingGroupData.DefaultView;
                        ApplyBillingGroupGrouping(BillingGroupDataGrid);
                    }
                });
            });

            if (_results.TryGetValue("DetailedResults", out var detailResults))
            {
                await PopulateFiltersAsync(detailResults);
                await UpdateAdditionalFilters();
            }
        }

        /// <summary>
        /// Groups the grid's default view by the BillingGroup column. The Count check keeps
        /// repeated binds from adding a second grouping level.
        /// </summary>
        private static void ApplyBillingGroupGrouping(DataGrid grid)
        {
            var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (view == null)
                return;

            if (view.GroupDescriptions.Count == 0)
                view.GroupDescriptions.Add(new PropertyGroupDescription("BillingGroup"));
        }

        private void BindSummaryData(Dictionary<string, DataTable> results)
        {
            if (results.TryGetValue("CombinedSummary", out var combinedSummaryData))
                CombinedSummaryDataGrid.ItemsSource = combinedSummaryData.DefaultView;

            if (results.TryGetValue("SplitSummary", out var splitSummaryData))
                SplitSummaryDataGrid.ItemsSource = splitSummaryData.DefaultView;
        }

        /// <summary>
        /// Also forgets the billing group expansion state, so the next bind starts with every group
        /// collapsed.
        /// </summary>
        private void ClearDataGrids()
        {
            SplitSummaryDataGrid.ItemsSource = null;
            CombinedSummaryDataGrid.ItemsSource = null;
            DetailDataGrid.ItemsSource = null;
            BillingGroupDataGrid.ItemsSource = null;
            _billingGroupExpansion.Clear();
        }

        /// <summary>
        /// Awaiting an empty Background-priority operation lets all queued dispatcher work of
        /// higher priority, layout and rendering included, run first. The explicit UpdateLayout
        /// then finishes measuring the selected tab's content before the next step.
        /// </summary>
        private async Task ForcePendingUpdatesAsync()
        {
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            if (ResultsTabControl.SelectedItem is TabItem tab && tab.Content is FrameworkElement element)
                element.UpdateLayout();
        }

        /// <summary>
        /// The store text is "All Stores" when every store is selected, and otherwise the
        /// selector's display values. The date range comes from _dateRange, so SetDateRangeDisplay
        /// must run first.
        /// </summary>
        private void DisplayParameterInfo()
        {
            ParameterInfoTextBlock.Inlines.Clear();
            var selectedStores = StoreSelector.AreAllStoresSelected()
                ? "All Stores"
                : StoreSelector.GetSelectedGuiStoreValues();

            var inlines = new List<Inline>
            {
                new Run("No-Revenue Orders: ") { FontWeight = FontWeights.Bold },
                new Run(ExcludeNoRev.IsChecked == true ? "Excluded" : "Included"),
                new Run(" | No-Quote Orders: ") { FontWeight = FontWeights.Bold },
                new Run(ExcludeNoQuote.IsChecked == true ? "Excluded" : "Included"),
                new Run(" | Selected Stores: ") { FontWeight = FontWeights.Bold },
                new Run(selectedStores),
                new Run(" | JobCosted Date Range: ") { FontWeight = FontWeights.Bold },
                new Run(_dateRange)
            };
            ParameterInfoTextBlock.Inlines.AddRange(inlines);
        }

        /// <summary>
        /// Rebuilds the sales rep list from the detail rows and resets the choice to ALL. The combo
        /// box ItemsSource and SelectedItem are also set directly. Errors are shown and swallowed
        /// so binding carries on.
        /// </summary>
        private async Task PopulateFiltersAsync(DataTable dataTable)
        {
            try
            {
                var uniqueSalesReps = ExtractUniqueSalesReps(dataTable);

                SalesReps = new ObservableCollection<string>(uniqueSalesReps);
                SelectedSalesRep = "ALL";

                if (SalesRepComboBox != null)
                {
                    SalesRepComboBox.ItemsSource = SalesReps;
                    SalesRepComboBox.SelectedItem = SelectedSalesRep;
                }

                if (DetailStoreFilterControl != null)
                    await DetailStoreFilterControl.PopulateStoresAsync();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error populating filters: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// The list always starts with ALL, followed by the distinct non-empty SalesRep values in
        /// sorted order. For rows with reps B, A, B and one empty value, the result is ALL, A, B.
        /// An empty table yields only ALL.
        /// </summary>
        private static List<string> ExtractUniqueSalesReps(DataTable dataTable)
        {
            var salesRepList = new List<string> { "ALL" };

            if (dataTable.Rows.Count <= 0)
                return salesRepList;

            var uniqueSalesReps = dataTable.AsEnumerable()
                .Select(row => row.Field<string>("SalesRep"))
                .Where(rep => !string.IsNullOrEmpty(rep))
                .Select(rep => rep!)
                .Distinct()
                .OrderBy(rep => rep);

            salesRepList.AddRange(uniqueSalesReps);
            return salesRepList;
        }

        /// <summary>
        /// Passes the sales rep choice and the search fragment to the store filter control and asks
        /// it to apply all filters. Its FiltersApplied event then refreshes the detail empty state.
        /// Does nothing until both the filter control and the grid exist.
        /// </summary>
        private async Task UpdateAdditionalFilters()
        {
            if (DetailStoreFilterControl == null || DetailDataGrid == null)
                return;

            try
            {
                DetailStoreFilterControl.SetSalesRepFilter(SelectedSalesRep);
                SetSearchFilter();
                await DetailStoreFilterControl.ApplyAllFiltersAsync();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error applying filters: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Registers a RowFilter fragment under the "Search" key that matches the trimmed text
        /// anywhere in customer name, order number or quote. Blank text removes that fragment
        /// instead. Typing O'Brien produces CustomerName LIKE '%O''Brien%' and the same test on the
        /// other two columns.
        /// </summary>
        private void SetSearchFilter()
        {
            var searchTerm = DetailSearchTextBox?.Text.Trim();

            if (string.IsNullOrEmpty(searchTerm))
            {
                DetailStoreFilterControl?.ClearAdditionalFilter("Search");
                return;
            }

            var escapedSearch = EscapeForRowFilterLike(searchTerm);

            var filter =
                $"(CustomerName LIKE '%{escapedSearch}%' " +
                $"OR OrderNumber LIKE '%{escapedSearch}%' " +
                $"OR FromQuote LIKE '%{escapedSearch}%')";

            DetailStoreFilterControl?.SetAdditionalFilter("Search", filter);
        }

        /// <summary>
        /// Escapes text for a DataView LIKE pattern. Single quotes are doubled for the string
        /// literal, and [, % and * are wrapped in brackets so they match literally. The bracket is
        /// replaced first so the brackets added for % and * are not escaped again; "5%[a]" becomes
        /// "5[%][[]a]".
        /// </summary>
        private static string EscapeForRowFilterLike(string input)
        {
            return input
                .Replace("'", "''")
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("*", "[*]");
        }

        /// <summary>
        /// Filter updates are suspended while the sales rep and search controls are reset and focus
        /// moves to the grid. This stops the combo box change and the search box losing focus from
        /// re-running filters. All filters are then cleared once and any column sorting is removed.
        /// The finally block clears the flag even if something throws.
        /// </summary>
        private async void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            if (DetailDataGrid == null)
                return;

            try
            {
                _suspendFilterUpdates = true;
                ClearFilterControls();
                MoveFocusToDataGrid();
                _suspendFilterUpdates = false;

                if (DetailStoreFilterControl != null)
                    await DetailStoreFilterControl.ClearAllFiltersAsync();

                if (DetailDataGrid.ItemsSource != null)
                {
                    var view = CollectionViewSource.GetDefaultView(DetailDataGrid.ItemsSource);
                    view?.SortDescriptions.Clear();

                    foreach (var column in DetailDataGrid.Columns)
                        column.SortDirection = null;
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error clearing filters: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
            finally
            {
                _suspendFilterUpdates = false;
            }
        }

        /// <summary>
        /// Writes the backing field rather than SelectedSalesRep, so no PropertyChanged is raised.
        /// </summary>
        private void ClearFilterControls()
        {
            _selectedSalesRep = "ALL";

            if (SalesRepComboBox != null)
                SalesRepComboBox.SelectedItem = "ALL";

            if (DetailSearchTextBox != null)
                DetailSearchTextBox.Clear();
        }

        /// <summary>
        /// The column chip controls are set up first, and the no-quote positions are hidden after
        /// them. The billing-group columns are then aligned to the detail grid's resulting
        /// visibility and order.
        /// </summary>
        private void InitializeColumnVisibility()
        {
            InitializeDetailColumnVisibility();
            InitializeSummaryColumnVisibility();
            UpdateSummaryColumnVisibility();
            SyncBillingGroupColumnsToDetail();
        }

        /// <summary>
        /// Passes two column headers as the detail grid's default visible set and stores the user's
        /// choices under "GPComparison/Detail".
        /// </summary>
        private void InitializeDetailColumnVisibility()
        {
            string[] defaultVisibleColumns = ["Order Number", "Exported Quote"];
            DetailColumnVisibilityControl.SetSettingsManager(_settingsManager);
            DetailColumnVisibilityControl.Initialize(DetailDataGrid, "GPComparison/Detail", defaultVisibleColumns);
        }

        /// <summary>
        /// Each summary column control is set up only when its grid has a source and generated
        /// columns, because the control works from those columns.
        /// </summary>
        private void InitializeSummaryColumnVisibility()
        {
            if (SplitSummaryDataGrid.ItemsSource != null && SplitSummaryDataGrid.Columns.Count > 0)
            {
                SplitSummaryColumnControl.SetSettingsManager(_settingsManager);
                SplitSummaryColumnControl.Initialize(SplitSummaryDataGrid, SplitSummaryGridIdentifier);
            }

            if (CombinedSummaryDataGrid.ItemsSource != null && CombinedSummaryDataGrid.Columns.Count > 0)
            {
                CombinedSummaryColumnControl.SetSettingsManager(_settingsManager);
                CombinedSummaryColumnControl.Initialize(CombinedSummaryDataGrid, CombinedSummaryGridIdentifier);
            }
        }

        /// <summary>
        /// When no-quote orders are excluded, fixed column positions are hidden: 9 to 14 in the
        /// split summary and 8 to 13 in the combined summary. These are positions in each grid's
        /// Columns collection, so they must change if the grids' columns change.
        /// </summary>
        private void UpdateSummaryColumnVisibility()
        {
            var hideNoQuoteColumns = ExcludeNoQuote.IsChecked == true;

            UpdateGridColumnVisibility(SplitSummaryDataGrid, hideNoQuoteColumns, [9, 10, 11, 12, 13, 14]);
            UpdateGridColumnVisibility(CombinedSummaryDataGrid, hideNoQuoteColumns, [8, 9, 10, 11, 12, 13]);
        }

        /// <summary>
        /// Skips the grid entirely if it has fewer columns than the highest index needs; indices 9
        /// to 14 require at least 15 columns. An empty index array needs one column and changes
        /// nothing.
        /// </summary>
        private static void UpdateGridColumnVisibility(DataGrid grid, bool hideColumns, int[] columnIndices)
        {
            if (grid.Columns.Count < Math.Max(columnIndices.DefaultIfEmpty(0).Max(), 0) + 1)
                return;

            var visibility = hideColumns ? Visibility.Collapsed : Visibility.Visible;

            foreach (var index in columnIndices)
            {
                grid.Columns[index].Visibility = visibility;
            }
        }

        private void UpdateAllEmptyStates()
        {
            UpdateSummaryEmptyState();
            UpdateDetailEmptyState();
            UpdateBillingGroupEmptyState();
            UpdateExportButtonStates();
        }

        private void UpdateSummaryEmptyState()
        {
            var hasData = HasSummaryData();
            UpdateEmptyStateVisibility(SummaryContent, SummaryNoData, hasData);
        }

        /// <summary>
        /// Items.Count counts the rows left after filtering, so a filter that matches nothing also
        /// shows the no-data message. The grid itself is collapsed in that case, which is why no
        /// content element is passed.
        /// </summary>
        private void UpdateDetailEmptyState()
        {
            var hasData = (DetailDataGrid?.Items.Count ?? 0) > 0;

            if (DetailDataGrid != null)
                DetailDataGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            UpdateEmptyStateVisibility(null, DetailNoData, hasData);
        }

        private void UpdateBillingGroupEmptyState()
        {
            var hasData = (BillingGroupDataGrid?.Items.Count ?? 0) > 0;

            if (BillingGroupDataGrid != null)
                BillingGroupDataGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            UpdateEmptyStateVisibility(null, BillingGroupNoData, hasData);
        }

        /// <summary>
        /// Shows exactly one of the two elements. Either may be null, and a null element is left
        /// alone.
        /// </summary>
        private static void UpdateEmptyStateVisibility(
            FrameworkElement? contentElement,
            FrameworkElement? noDataElement,
            bool hasData)
        {
            if (contentElement != null)
                contentElement.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            if (noDataElement != null)
                noDataElement.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// True only when both summary grids have rows.
        /// </summary>
        private bool HasSummaryData()
        {
            return SplitSummaryDataGrid?.Items.Count > 0 && CombinedSummaryDataGrid?.Items.Count > 0;
        }

        /// <summary>
        /// Both export buttons are enabled whenever any grid shows rows.
        /// </summary>
        private void UpdateExportButtonStates()
        {
            var hasAnyData = HasAnyData();

            if (ExportButton != null)
                ExportButton.IsEnabled = hasAnyData;

            if (ExportRawButton != null)
                ExportRawButton.IsEnabled = hasAnyData;
        }

        private bool HasAnyData()
        {
            return HasSummaryData() || DetailDataGrid?.Items.Count > 0 || BillingGroupDataGrid?.Items.Count > 0;
        }

        /// <summary>
        /// Settings are reapplied on Loaded only while _isInitialized is false. Once initialization
        /// has succeeded, later Loaded events leave the current parameters alone.
        /// </summary>
        private void GpComparisonControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
                LoadSettings();
        }

        /// <summary>
        /// Column visibility is saved every time the control leaves the visual tree, not only on
        /// dispose.
        /// </summary>
        private void GpComparisonControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveViewSettings();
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
        /// Keeps the no-data message and the export buttons in step with whatever rows the filter
        /// control left visible.
        /// </summary>
        private void DetailStoreFilterControl_FiltersApplied(object? sender, StoreFilterAppliedEventArgs e)
        {
            UpdateDetailEmptyState();
            UpdateExportButtonStates();
        }

        /// <summary>
        /// Ignores selection changes before initialization and while filters are being reset in
        /// code.
        /// </summary>
        private async void SalesRepComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || DetailStoreFilterControl == null || _suspendFilterUpdates)
                return;

            await UpdateAdditionalFilters();
        }

        private async void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized || DetailStoreFilterControl == null || _suspendFilterUpdates)
                return;

            await UpdateAdditionalFilters();
        }

        /// <summary>
        /// Enter applies the search by moving focus to the grid and running the filters. The key is
        /// marked handled so it goes no further.
        /// </summary>
        private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            MoveFocusToDataGrid();

            if (_isInitialized && DetailStoreFilterControl != null && !_suspendFilterUpdates)
                await UpdateAdditionalFilters();

            e.Handled = true;
        }

        private void BillingGroupSearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            ExecuteBillingGroupSearch();
            e.Handled = true;
        }

        private void BillingGroupSearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ExecuteBillingGroupSearch();
        }

        private void BillingGroupResetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BillingGroupSearchTextBox?.Clear();
                ExecuteBillingGroupSearch();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error resetting billing group filter: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Searches at group level. Table.Select scans the whole table, ignoring the current
        /// RowFilter, for rows where customer name, quote, order number or group contains the text.
        /// The view is then filtered to every row of the groups those rows belong to. Searching for
        /// an order number in group G1 therefore shows all of G1, not just that order.
        /// </summary>
        private void ExecuteBillingGroupSearch()
        {
            if (BillingGroupDataGrid.ItemsSource is not DataView dataView || dataView.Table == null)
                return;

            var searchTerm = BillingGroupSearchTextBox?.Text.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                // An empty RowFilter shows every row again.
                dataView.RowFilter = string.Empty;
            }
            else
            {
                var escapedSearch = EscapeForRowFilterLike(searchTerm);

                // CONVERT to System.String lets LIKE run on columns whose values may not be
                // strings.
                var matchingGroups = dataView.Table
                    .Select($"CustomerName LIKE '%{escapedSearch}%' " +
                            $"OR CONVERT(FromQuote, 'System.String') LIKE '%{escapedSearch}%' " +
                            $"OR CONVERT(OrderNumber, 'System.String') LIKE '%{escapedSearch}%' " +
                            $"OR CONVERT(BillingGroup, 'System.String') LIKE '%{escapedSearch}%'")
                    .Select(row => row["BillingGroup"].ToString())
                    .Where(group => !string.IsNullOrEmpty(group))
                    .Select(group => group!)
                    .Distinct()
                    .ToList();

                if (matchingGroups.Count == 0)
                {
                    // No row can satisfy this condition, so the view becomes empty and the no-data
                    // message appears.
                    dataView.RowFilter = "BillingGroup IS NULL AND BillingGroup IS NOT NULL";
                }
                else
                {
                    // Group names are quoted with embedded single quotes doubled; groups A and B's
                    // give 'A','B''s'.
                    var quoted = string.Join(",", matchingGroups.Select(g => $"'{g.Replace("'", "''")}'"));
                    dataView.RowFilter = $"CONVERT(BillingGroup, 'System.String') IN ({quoted})";
                }
            }

            UpdateBillingGroupEmptyState();
            UpdateExportButtonStates();
        }

        private void BillingGroupExpander_Loaded(object sender, RoutedEventArgs e)
        {
            RestoreBillingGroupExpansion(sender);
        }

        private void BillingGroupExpander_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RestoreBillingGroupExpansion(sender);
        }

        /// <summary>
        /// An expander can receive a group on Loaded or later through DataContextChanged, so the
        /// state is looked up in both cases. A group with no remembered state, or with a null name,
        /// is collapsed. Setting IsExpanded raises Expanded or Collapsed, which writes the same
        /// value back through SetBillingGroupExpansion.
        /// </summary>
        private void RestoreBillingGroupExpansion(object sender)
        {
            if (sender is not Expander expander)
                return;

            if (expander.DataContext is not CollectionViewGroup group)
                return;

            var key = group.Name?.ToString();
            var shouldBeExpanded = key != null
                                   && _billingGroupExpansion.TryGetValue(key, out var remembered)
                                   && remembered;

            if (expander.IsExpanded != shouldBeExpanded)
                expander.IsExpanded = shouldBeExpanded;
        }

        private void BillingGroupExpander_Expanded(object sender, RoutedEventArgs e)
        {
            SetBillingGroupExpansion(sender, expanded: true);
        }

        private void BillingGroupExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            SetBillingGroupExpansion(sender, expanded: false);
        }

        /// <summary>
        /// Records the user's choice under the group's name. Groups with a null name are not
        /// tracked.
        /// </summary>
        private void SetBillingGroupExpansion(object sender, bool expanded)
        {
            if (sender is not Expander expander)
                return;

            if (expander.DataContext is not CollectionViewGroup group)
                return;

            var key = group.Name?.ToString();
            if (key != null)
                _billingGroupExpansion[key] = expanded;
        }

        /// <summary>
        /// Runs once in the constructor over the columns declared in markup. A fixed width becomes
        /// the column's minimum and the width switches to Auto, so columns widen to fit content but
        /// never shrink below their set width. A column 120 wide ends up with MinWidth 120 and Auto
        /// width.
        /// </summary>
        private void ConfigureBillingGroupColumnSizing()
        {
            foreach (var column in BillingGroupDataGrid.Columns)
            {
                if (column.Width.IsAbsolute)
                    column.MinWidth = column.Width.Value;

                column.Width = DataGridLength.Auto;
            }
        }

        /// <summary>
        /// Matches billing-group columns to detail columns by binding path or sort member path,
        /// then walks the detail columns in display order. Each match copies the detail column's
        /// visibility and is moved to the next physical position, so matched columns take positions
        /// 0, 1, 2 in detail order. Unmatched billing-group columns are pushed behind them. If the
        /// detail order is OrderNumber then CustomerName and the billing grid has CustomerName
        /// first, afterwards OrderNumber sits at 0 and CustomerName at 1.
        /// </summary>
        private void SyncBillingGroupColumnsToDetail()
        {
            if (DetailDataGrid.Columns.Count == 0 || BillingGroupDataGrid.Columns.Count == 0)
                return;

            var billingGroupColumnByKey = new Dictionary<string, DataGridColumn>();
            foreach (var column in BillingGroupDataGrid.Columns)
            {
                var key = GetColumnKey(column);
                if (key != null)
                    billingGroupColumnByKey[key] = column;
            }

            var targetDisplayIndex = 0;
            foreach (var detailColumn in DetailDataGrid.Columns.OrderBy(c => c.DisplayIndex))
            {
                var key = GetColumnKey(detailColumn);
                if (key == null)
                    continue;

                if (!billingGroupColumnByKey.TryGetValue(key, out var matchingColumn))
                    continue;

                matchingColumn.Visibility = detailColumn.Visibility;

                // The column is moved within the collection and its DisplayIndex is set as well,
                // since DataGrid tracks the two separately.
                var currentPhysicalIndex = BillingGroupDataGrid.Columns.IndexOf(matchingColumn);
                if (currentPhysicalIndex != targetDisplayIndex)
                    BillingGroupDataGrid.Columns.Move(currentPhysicalIndex, targetDisplayIndex);

                matchingColumn.DisplayIndex = targetDisplayIndex;
                targetDisplayIndex++;
            }
        }

        /// <summary>
        /// Bound columns are keyed by their binding path. Template columns have no binding and fall
        /// back to SortMemberPath. A column with neither returns null and is skipped.
        /// </summary>
        private static string? GetColumnKey(DataGridColumn column)
        {
            if (column is DataGridBoundColumn bound && bound.Binding is System.Windows.Data.Binding binding)
                return binding.Path.Path;

            return string.IsNullOrEmpty(column.SortMemberPath) ? null : column.SortMemberPath;
        }

        /// <summary>
        /// Switches to the detail tab because that tab's column chips also drive the billing-group
        /// columns.
        /// </summary>
        private void ManageColumnsPill_Click(object sender, MouseButtonEventArgs e)
        {
            ResultsTabControl.SelectedItem = DetailTab;
            DetailColumnVisibilityControl?.ExpandChipBar();
        }

        /// <summary>
        /// The viewport width is reduced by a fixed 24 and clamped at zero, so a viewport 20 wide
        /// gives 0 and one 500 wide gives 476.
        /// </summary>
        private void BillingGroupDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            BillingGroupViewportWidth = Math.Max(0, e.ViewportWidth - 24);
            BillingGroupHScrollOffset = e.HorizontalOffset;
        }

        /// <summary>
        /// Marks Tab, Enter, paging, Home, End and arrow keys as handled before any of the four
        /// grids sees them, so keyboard cell navigation and Enter row moves do not happen. Other
        /// keys, such as the C in Ctrl+C, pass through.
        /// </summary>
        private static void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// In the header row, line breaks are replaced by spaces so multi-line headers stay on one
        /// clipboard row. In data rows, template columns whose header mentions Order and Number, or
        /// Exported and Quote, get the underlying OrderNumber or FromQuote value. That value is
        /// read from the DataRowView, or by reflection for other item types. If no value is found
        /// the original content is kept, and other columns are copied unchanged.
        /// </summary>
        private void DataGrid_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            if (e.IsColumnHeadersRow)
            {
                var newClipboardContent = new List<DataGridClipboardCellContent>();
                foreach (var cellContent in e.ClipboardRowContent)
                {
                    if (cellContent.Content is string headerText)
                    {
                        var cleanedHeaderContent = new DataGridClipboardCellContent(
                            cellContent.Item,
                            cellContent.Column,
                            headerText.Replace("\n", " "));
                        newClipboardContent.Add(cleanedHeaderContent);
                    }
                    else
                    {
                        newClipboardContent.Add(cellContent);
                    }
                }

                // The contents are rebuilt in a separate list first because ClipboardRowContent
                // cannot be modified while it is being enumerated.
                e.ClipboardRowContent.Clear();
                foreach (var item in newClipboardContent)
                    e.ClipboardRowContent.Add(item);
            }
            else
            {
                var newClipboardContent = new List<DataGridClipboardCellContent>();

                foreach (var cellContent in e.ClipboardRowContent)
                {
                    var column = cellContent.Column;
                    var item = cellContent.Item;

                    if (column is DataGridTemplateColumn templateColumn)
                    {
                        string? actualValue = null;
                        var headerText = templateColumn.Header?.ToString() ?? "";

                        if (headerText.Contains("Order") && headerText.Contains("Number"))
                        {
                            if (item is DataRowView rowView && rowView.Row.Table.Columns.Contains("OrderNumber"))
                            {
                                actualValue = rowView["OrderNumber"].ToString();
                            }
                            else if (item != null)
                            {
                                var prop = item.GetType().GetProperty("OrderNumber");
                                if (prop != null)
                                    actualValue = prop.GetValue(item)?.ToString();
                            }
                        }
                        else if (headerText.Contains("Exported") && headerText.Contains("Quote"))
                        {
                            if (item is DataRowView rowView && rowView.Row.Table.Columns.Contains("FromQuote"))
                            {
                                actualValue = rowView["FromQuote"].ToString();
                            }
                            else if (item != null)
                            {
                                var prop = item.GetType().GetProperty("FromQuote");
                                if (prop != null)
                                    actualValue = prop.GetValue(item)?.ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(actualValue))
                        {
                            var newContent = new DataGridClipboardCellContent(item, column, actualValue);
                            newClipboardContent.Add(newContent);
                        }
                        else
                        {
                            newClipboardContent.Add(cellContent);
                        }
                    }
                    else
                    {
                        newClipboardContent.Add(cellContent);
                    }
                }

                e.ClipboardRowContent.Clear();
                foreach (var item in newClipboardContent)
                    e.ClipboardRowContent.Add(item);
            }
        }

        /// <summary>
        /// A click inside either summary grid is left alone. A click elsewhere in the summary area
        /// clears both selections and is marked handled.
        /// </summary>
        private void SummaryGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            var clickedOnSplitSummary = IsMouseOverControl(originalSource, SplitSummaryDataGrid);
            var clickedOnCombinedSummary = IsMouseOverControl(originalSource, CombinedSummaryDataGrid);

            if (clickedOnSplitSummary || clickedOnCombinedSummary)
                return;

            SplitSummaryDataGrid?.UnselectAll();
            CombinedSummaryDataGrid?.UnselectAll();

            e.Handled = true;
        }

        private void OrderNumberButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDetailOrComparisonWindow(sender, "OrderNumber", isQuote: false);
        }

        private void ExportedQuoteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDetailOrComparisonWindow(sender, "FromQuote", isQuote: true);
        }

        private void BillingGroupDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The Order Number / Exported Quote buttons live inside a template ContentPresenter.
            // The popup is opened on the next dispatcher cycle and the event is marked handled
            // so the grid does not enter edit mode or steal focus.
            if (e.OriginalSource is not DependencyObject clicked)
                return;

            var button = UI.Components.VisualTreeSearch.FindAncestor<Button>(clicked);
            if (button?.DataContext is not DataRowView)
                return;

            // Only buttons whose Tag is bound to OrderNumber or FromQuote are intercepted. The
            // binding path decides whether the click counts as a quote click.
            var tagPath = BindingOperations.GetBinding(button, FrameworkElement.TagProperty)?.Path?.Path;
            if (tagPath != "OrderNumber" && tagPath != "FromQuote")
                return;

            e.Handled = true;

            var isQuote = tagPath == "FromQuote";
            _ = Dispatcher.InvokeAsync(() => OpenDetailOrComparisonWindow(button, tagPath, isQuote));
        }

        /// <summary>
        /// Opens the detail window modally for the clicked number. A blank number, or the "NO
        /// QUOTE" marker on a quote click, opens nothing. Errors are shown and not rethrown.
        /// </summary>
        private void OpenDetailWindow(object sender, string fieldName, bool isQuote)
        {
            try
            {
                if (sender is not Button button)
                    return;

                var number = GetNumberFromButton(button, fieldName);

                if (string.IsNullOrEmpty(number) ||
                    (isQuote && number.Equals("NO QUOTE", StringComparison.OrdinalIgnoreCase)))
                    return;

                var detailView = new InvDetailWindow(number, isQuote, _boostDbContext, _configuration)
                {
                    Owner = Window.GetWindow(this)
                };

                detailView.ShowDialog();
            }
            catch (Exception ex)
            {
                var type = isQuote ? "quote" : "order";
                BoostMessageBox.Show(
                    $"Error opening {type} details: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// When the row has both an order number and a real quote, the comparison window opens
        /// whichever button was clicked. Otherwise the detail window opens for the clicked field.
        /// For a row with an order number and FromQuote "NO QUOTE", the order button opens the
        /// order detail and the quote button does nothing.
        /// </summary>
        private void OpenDetailOrComparisonWindow(object sender, string fieldName, bool isQuote)
        {
            try
            {
                if (sender is not Button button || button.DataContext is not DataRowView rowView)
                    return;

                var orderNumber = GetDataRowValue(rowView, "OrderNumber");
                var quoteNumber = GetDataRowValue(rowView, "FromQuote");

                var hasOrder = !string.IsNullOrEmpty(orderNumber);
                var hasQuote = !string.IsNullOrEmpty(quoteNumber) &&
                               !quoteNumber.Equals("NO QUOTE", StringComparison.OrdinalIgnoreCase);

                if (hasOrder && hasQuote)
                {
                    var comparisonView = new QuoteOrderComparisonWindow(
                        quoteNumber!, orderNumber!, _boostDbContext, _configuration)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    comparisonView.ShowDialog();
                    return;
                }

                var number = GetNumberFromButton(button, fieldName);
                if (string.IsNullOrEmpty(number))
                    return;

                if (isQuote && number.Equals("NO QUOTE", StringComparison.OrdinalIgnoreCase))
                    return;

                OpenDetailWindow(sender, fieldName, isQuote);
            }
            catch (Exception ex)
            {
                var type = isQuote ? "quote" : "order";
                BoostMessageBox.Show(
                    $"Error opening {type} details: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// A missing column throws and yields null, and a DBNull value gives an empty string, so
        /// the caller treats both as absent.
        /// </summary>
        private static string? GetDataRowValue(DataRowView rowView, string columnName)
        {
            try
            {
                return rowView[columnName].ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The button's Tag wins, and the row field is read only when the Tag is empty. A missing
        /// column here throws, which both calling methods catch and show.
        /// </summary>
        private static string? GetNumberFromButton(Button button, string fieldName)
        {
            var number = button.Tag as string;

            if (string.IsNullOrEmpty(number) && button.DataContext is DataRowView rowView)
                number = rowView[fieldName].ToString();

            return number;
        }

        /// <summary>
        /// Acts only when results are shown. If the click took focus away from the detail search
        /// box, filters are reapplied after all grids are deselected.
        /// </summary>
        private async void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ResultsContainer.Visibility != Visibility.Visible)
                return;

            var searchTextBoxHandled = await HandleSearchTextBoxFocusLoss(e);

            DeselectAllGrids();

            if (searchTextBoxHandled && _isInitialized && DetailStoreFilterControl != null)
                await UpdateAdditionalFilters();
        }

        /// <summary>
        /// Returns true only when the click landed outside any TextBox while the detail search box
        /// had focus. In that case focus moves to the detail grid and the method waits 50 ms before
        /// returning. Any other click outside a TextBox also moves focus to the detail grid but
        /// returns false.
        /// </summary>
        private async Task<bool> HandleSearchTextBoxFocusLoss(MouseButtonEventArgs e)
        {
            var searchTextBoxHasFocus = DetailSearchTextBox?.IsFocused ?? false;
            var clickedElement = e.OriginalSource as DependencyObject;

            if (clickedElement == null)
                return false;

            if (!IsClickOnTextBox(clickedElement))
            {
                if (searchTextBoxHasFocus)
                {
                    MoveFocusToDataGrid();
                    await Task.Delay(50);
                    return true;
                }

                MoveFocusToDataGrid();
            }

            return false;
        }

        private static bool IsClickOnTextBox(DependencyObject clickedElement)
        {
            return UI.Components.VisualTreeSearch.FindAncestor<TextBox>(clickedElement) != null;
        }

        private void DeselectAllGrids()
        {
            SplitSummaryDataGrid?.UnselectAll();
            CombinedSummaryDataGrid?.UnselectAll();
            DetailDataGrid?.UnselectAll();
            BillingGroupDataGrid?.UnselectAll();
        }

        /// <summary>
        /// Uses the same caching as GetSelectedTypeValues: a non-empty result refreshes
        /// _cachedSelectedStores, and any exception yields an empty string.
        /// </summary>
        private string GetSelectedStoreValues()
        {
            try
            {
                var result = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;
                if (!string.IsNullOrEmpty(result))
                {
                    _cachedSelectedStores = result;
                }
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike GetSelectedStoreValues, an exception here is not caught and reaches Run_Click's
        /// handler.
        /// </summary>
        private void CacheSelectedStores()
        {
            var result = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;
            if (!string.IsNullOrEmpty(result))
            {
                _cachedSelectedStores = result;
            }
        }

        /// <summary>
        /// Focus failures are ignored. Moving focus here raises LostFocus on a search box that held
        /// focus, which is why callers suspend filter updates around it.
        /// </summary>
        private void MoveFocusToDataGrid()
        {
            try
            {
                DetailDataGrid?.Focus();
            }
            catch { }
        }

        /// <summary>
        /// True when the nearest DataGrid ancestor of the clicked element is the given grid. With
        /// nested grids only the innermost one matches.
        /// </summary>
        private static bool IsMouseOverControl(DependencyObject? element, DependencyObject? control)
        {
            if (element == null || control == null)
                return false;

            var dataGrid = UI.Components.VisualTreeSearch.FindAncestor<DataGrid>(element);
            return dataGrid == control;
        }

        private static void HandleDatabaseError(SqlException sqlEx)
        {
            BoostMessageBox.Show(
                $"Database error occurred: {sqlEx.Message}",
                "Database Error",
                BoostMessageBoxType.Warning);
        }

        private static void HandleGeneralError(Exception ex)
        {
            BoostMessageBox.Show(
                $"An unexpected error occurred: {ex.Message}",
                "Error",
                BoostMessageBoxType.Warning);
        }

        /// <summary>
        /// The workbook gets a parameters sheet plus one sheet per non-empty result table. The
        /// saved file is opened in its associated program when the export is done.
        /// </summary>
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!HasAnyData())
            {
                BoostMessageBox.Show(
                    "There is no data to export.",
                    "Export Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
                return;
            }

            try
            {
                var dateRangeForFileName = FormatDateRangeForFileName();

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    FileName = $"GP Comparison Report {dateRangeForFileName}.xlsx"
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");

                await ExportToExcelAsync(saveFileDialog.FileName);

                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });

                BoostMessageBox.Show(
                    "Export completed successfully!",
                    "Export Complete",
                    BoostMessageBoxType.Information,
                    BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show(
                    $"Error exporting to Excel: {ex.Message}",
                    "Export Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Check-box and selector values are read before Task.Run, and the workbook is built and
        /// saved inside the Task.Run body. Sheets are added in the order parameters, store (split)
        /// summary, combined summary, detail, billing group. A table with no rows gets no sheet.
        /// Each grid is exported together with its full result table.
        /// </summary>
        private async Task ExportToExcelAsync(string fileName)
        {
            var excludeNoRevChecked = ExcludeNoRev.IsChecked ?? false;
            var excludeNoQuoteChecked = ExcludeNoQuote.IsChecked ?? false;
            var allStoresSelected = StoreSelector.AreAllStoresSelected();
            var allTypesSelected = JobTypeSelector.AreAllTypesSelected();
            var storeDisplay = allStoresSelected ? "All Stores" : StoreSelector.GetSelectedGuiStoreValues();
            var jobTypeDisplay = allTypesSelected ? "All Job Types" : JobTypeSelector.GetSelectedTypeNames();

            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();

                var parametersWorksheet = workbook.Worksheets.Add("Report Parameters");
                var excludeNoRevText = excludeNoRevChecked ? "Excluded" : "Included";
                var excludeNoQuoteText = excludeNoQuoteChecked ? "Excluded" : "Included";
                var noActivityOrders = $"$0 Orders: {excludeNoRevText}\n" +
                                      $"No-Quote Orders: {excludeNoQuoteText}";

                _exportService.ExportParametersToWorksheet(
                    parametersWorksheet,
                    "GP Comparison Report Parameters",
                    FromDelDate,
                    ToDelDate,
                    storeDisplay,
                    jobTypeDisplay,
                    noActivityOrders);

                if (_results != null && _results.TryGetValue("SplitSummary", out var splitData) && splitData.Rows.Count > 0)
                {
                    var worksheet = workbook.Worksheets.Add("Store Summary");
                    var config = ReportColumnConfigurations.GetGpComparisonColumnConfiguration("SplitSummaryDataGrid");
                    _exportService.ExportDataGridToWorksheet(SplitSummaryDataGrid, worksheet, config, splitData);
                }

                if (_results != null && _results.TryGetValue("CombinedSummary", out var combinedData) && combinedData.Rows.Count > 0)
                {
                    var worksheet = workbook.Worksheets.Add("Combined Summary");
                    var config = ReportColumnConfigurations.GetGpComparisonColumnConfiguration("CombinedSummaryDataGrid");
                    _exportService.ExportDataGridToWorksheet(CombinedSummaryDataGrid, worksheet, config, combinedData);
                }

                if (_results != null && _results.TryGetValue("DetailedResults", out var detailData) && detailData.Rows.Count > 0)
                {
                    var worksheet = workbook.Worksheets.Add("Detail");
                    var config = ReportColumnConfigurations.GetGpComparisonColumnConfiguration("DetailDataGrid");
                    _exportService.ExportDataGridToWorksheet(DetailDataGrid, worksheet, config, detailData);
                }

                if (_results != null && _results.TryGetValue("BillingGroup", out var billingGroupData) && billingGroupData.Rows.Count > 0)
                {
                    var worksheet = workbook.Worksheets.Add("Billing Group");
                    var config = ReportColumnConfigurations.GetGpComparisonColumnConfiguration("BillingGroupDataGrid");
                    // Result columns whose names start with Grp_ are passed to the export as
                    // overrideCellTags for the billing-group sheet.
                    var billingGroupColumnTags = billingGroupData.Columns.Cast<DataColumn>()
                        .Where(c => c.ColumnName.StartsWith("Grp_", StringComparison.Ordinal))
                        .Select(c => c.ColumnName)
                        .ToArray();
                    _exportService.ExportDataGridToWorksheet(BillingGroupDataGrid, worksheet, config, billingGroupData,
                        overrideCellTags: billingGroupColumnTags);
                }

                workbook.SaveAs(fileName);
            });
        }

        /// <summary>
        /// Uses the same yyyyMMdd parsing as SetDateRangeDisplay. The file name text comes from
        /// ExportFileNames.DateRange.
        /// </summary>
        private string FormatDateRangeForFileName()
        {
            var fromDate = DateTime.ParseExact(FromDelDate.DateVar, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var toDate = DateTime.ParseExact(ToDelDate.DateVar, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            return ExportFileNames.DateRange(fromDate, toDate);
        }

        /// <summary>
        /// Exports only the grid of the current tab. The summary tab resolves to no grid and shows
        /// the no-data warning. Items.Count reflects the filtered view, so a filter that hides
        /// every row also blocks the export.
        /// </summary>
        private async void ExportRaw_Click(object sender, RoutedEventArgs e)
        {
            var (dataGrid, suggestedName) = GetExportTarget();
            if (dataGrid == null || dataGrid.Items.Count == 0)
            {
                BoostMessageBox.Show(
                    "No data available to export in the current tab.",
                    "Export Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"{suggestedName}_{ExportFileNames.Date(DateTime.Now)}.csv"
            };

            if (saveFileDialog.ShowDialog() != true)
                return;

            try
            {
                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                await ExportDataGridToCsvAsync(dataGrid, saveFileDialog.FileName);

                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });

                BoostMessageBox.Show(
                    "Export completed successfully!",
                    "Export Complete",
                    BoostMessageBoxType.Information,
                    BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();

                BoostMessageBox.Show(
                    $"Error exporting to CSV: {ex.Message}",
                    "Export Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Returns a grid and a file name stem only for the detail and billing-group tabs.
        /// </summary>
        private (DataGrid? dataGrid, string suggestedName) GetExportTarget()
        {
            if (ResultsTabControl.SelectedItem is not TabItem tab)
                return (null, string.Empty);

            if (tab == DetailTab)
                return (DetailDataGrid, "Quoted vs Actual GP - Detail");

            if (tab == BillingGroupTab)
                return (BillingGroupDataGrid, "Quoted vs Actual GP - Billing Group");

            return (null, string.Empty);
        }

        /// <summary>
        /// For the detail and billing-group grids, the matching result table is passed along with
        /// the grid when it exists. Otherwise only the grid is exported.
        /// </summary>
        private async Task ExportDataGridToCsvAsync(DataGrid dataGrid, string fileName)
        {
            if (dataGrid == DetailDataGrid
                && (_results?.TryGetValue("DetailedResults", out var detailSnapshot) ?? false))
            {
                await _exportService.ExportUnifiedDataGridToCsvAsync(dataGrid, fileName, detailSnapshot);
                return;
            }

            if (dataGrid == BillingGroupDataGrid
                && (_results?.TryGetValue("BillingGroup", out var billingGroupSnapshot) ?? false))
            {
                await _exportService.ExportUnifiedDataGridToCsvAsync(dataGrid, fileName, billingGroupSnapshot);
                return;
            }

            await _exportService.ExportUnifiedDataGridToCsvAsync(dataGrid, fileName);
        }

        #region IDisposable

        /// <summary>
        /// The managed cleanup runs at most once. Column settings are saved and flushed, handlers
        /// removed, result tables disposed, grids unbound and the store selector reset. When called
        /// from the finalizer only the disposed flag is set, because other managed objects may
        /// already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                SaveViewSettings();
                _settingsManager.SaveImmediately();
                DetailColumnVisibilityControl?.Cleanup();
                UnsubscribeFromEvents();
                DisposeDataTables();
                ClearDataGrids();
                StoreSelector?.Reset();
            }

            _disposed = true;
        }

        /// <summary>
        /// Mirrors InitializeEventHandlers, plus the FiltersApplied handler added in
        /// InitializeControlAsync.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            Loaded -= GpComparisonControl_Loaded;
            Unloaded -= GpComparisonControl_Unloaded;
            ParametersExpander.Expanded -= ParametersExpander_Expanded;
            ParametersExpander.Collapsed -= ParametersExpander_Collapsed;
            ResultsTabControl.SelectionChanged -= ResultsTabControl_SelectionChanged;

            SplitSummaryDataGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
            CombinedSummaryDataGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
            DetailDataGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
            BillingGroupDataGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;

            if (DetailStoreFilterControl != null)
                DetailStoreFilterControl.FiltersApplied -= DetailStoreFilterControl_FiltersApplied;
        }

        /// <summary>
        /// Disposes each result table and empties the dictionary, but _results itself stays
        /// non-null.
        /// </summary>
        private void DisposeDataTables()
        {
            if (_results == null)
                return;

            foreach (var dataTable in _results.Values)
                dataTable.Dispose();

            _results.Clear();
        }

        ~GpComparisonControl()
        {
            Dispose(false);
        }

        #endregion
    }
}
