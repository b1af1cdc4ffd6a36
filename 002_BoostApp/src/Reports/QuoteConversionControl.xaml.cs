/*
 * Runs a quote-conversion report: one stored procedure, called with the chosen stores, job types
 * and quote date range, returns four result sets that are loaded into DataTables and shown across
 * tabbed DataGrids, a chart dashboard and filter combos. A Run click validates the inputs, resets
 * the view, executes the procedure, then fills the grids and filters, builds the dashboard and
 * pre-renders the tabs. Sales-rep comparisons are computed in memory from the quote details table
 * whenever the rep combo changes. Last-used parameters and column layouts are saved through one
 * settings manager, with column moves debounced by a timer and saved again on unload and dispose.
 * Export writes an Excel workbook, or a CSV of the current tab.
 */
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.Reports;
using Boost.App.Reports.Components;
using Boost.App.Reports.Windows;
using Boost.App.UI.Windows;
using ClosedXML.Excel;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Boost.App.Reports
{
    public partial class QuoteConversionControl : UserControl, IReportControl, IDisposable, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Backing field for DashboardVm. It stays null until a run produces a store-totals row;
        /// ExportSummaryWorksheet checks it and adds no Summary sheet while it is null.
        /// </summary>
        private QuoteConversionDashboardViewModel? _dashboardVm;
        /// <summary>
        /// One settings store serves both the parameter dictionary (SettingsIdentifier) and every
        /// grid layout (the *GridIdentifier keys). Dispose calls SaveImmediately on it after
        /// queuing the final saves, so anything it buffers is written before the control goes away.
        /// </summary>
        private readonly UserSettingsManager _settingsManager = new();
        /// <summary>
        /// Supplies the open database connection for the report procedure and is handed on to
        /// InvDetailWindow when a quote number is clicked.
        /// </summary>
        private readonly BoostDbContext _boostDbContext;
        private readonly IConfiguration _configuration;
        private readonly ReportExportService _exportService;
        private readonly IOrganizationApiClient _organizationApiClient;

        /// <summary>
        /// Last non-empty selector value strings. LoadSettings fills them from saved settings, and
        /// GetSelectedStoreValues/GetSelectedTypeValues refresh them on every non-empty read.
        /// LoadStoresAsync and LoadJobTypesAsync use them to reselect after the selectors reload;
        /// an empty cache means select everything.
        /// </summary>
        private string _cachedSelectedJobTypes = string.Empty;
        private string _cachedSelectedStores = string.Empty;
        /// <summary>
        /// Key of the saved parameter dictionary: the two date texts plus the store and job-type
        /// value strings.
        /// </summary>
        private const string SettingsIdentifier = "QuoteConversion/Settings";
        /// <summary>
        /// Per-grid layout keys. Each is used both to save and to load that grid's column settings,
        /// so renaming one drops the saved layout for its grid.
        /// </summary>
        private const string StoreTotalsGridIdentifier = "QuoteConversion/StoreTotals";
        private const string SalesRepSummaryGridIdentifier = "QuoteConversion/SalesRepSummary";
        private const string QuoteDetailsGridIdentifier = "QuoteConversion/QuoteDetails";
        private const string PerformanceComparisonGridIdentifier = "QuoteConversion/PerformanceComparison";
        private const string JobTypeComparisonGridIdentifier = "QuoteConversion/JobTypeComparison";
        private const string JobTypePerformanceGridIdentifier = "QuoteConversion/JobTypePerformance";
        /// <summary>
        /// Grids whose columns changed since the last debounced save. Keying by grid means several
        /// changes to one grid before the timer fires collapse into a single save.
        /// </summary>
        private readonly Dictionary<DataGrid, string> _pendingGridSettingsSaves = new();

        /// <summary>
        /// Result sets owned by this control, in the order the procedure returns them: details, job
        /// type performance, store totals and sales rep summary. ClearDataGrids disposes and nulls
        /// them. The comparison lists below are derived from _quoteDetailsData.
        /// </summary>
        private DataTable? _quoteDetailsData;
        private DataTable? _salesRepSummaryData;
        private DataTable? _jobTypePerformanceData;
        private DataTable? _storeTotalsData;
        /// <summary>
        /// Comparison rows for the current rep-combo choice, kept so Excel export can write them
        /// without reading grid items.
        /// </summary>
        private List<object>? _performanceComparisonData;
        private List<object>? _jobTypeComparisonData;

        /// <summary>
        /// Display text of the last run's dates, filled by SetDateRangeDisplay and shown by
        /// DisplayParameterInfo.
        /// </summary>
        private string _dateRange = String.Empty;

        /// <summary>
        /// Maps each of the six grids to its layout key. It is built in InitializeEventHandlers and
        /// read by SaveViewSettings and DataGrid_ColumnChanged; any grid missing from it is never
        /// saved.
        /// </summary>
        private Dictionary<DataGrid, string>? _dataGridIdentifiers;
        /// <summary>
        /// Created on the first column change and reused afterwards; Dispose stops it and drops the
        /// reference.
        /// </summary>
        private DispatcherTimer? _gridSettingsSaveTimer;

        /// <summary>
        /// Set only at the end of a successful InitializeControlAsync. Until then, each Loaded
        /// event reloads saved settings; afterwards Loaded leaves the current inputs alone.
        /// </summary>
        private bool _isInitialized = false;
        private bool _isAllSalesRepsSelected = false;
        private bool _donutSliceHovered = false;
        private bool _disposed = false;

        /// <summary>
        /// Command timeout in seconds for the report procedure: 1800 s, so a run may wait up to 30
        /// minutes before ADO.NET gives up.
        /// </summary>
        private const int DatabaseCommandTimeout = 1800;
        /// <summary>
        /// Optional overlay service. Every use goes through ?., so without SetGlobalLoadingService
        /// the report runs the same, just without the overlay.
        /// </summary>
        private ILoadingService? _globalLoadingService;

        /// <summary>
        /// Raises PropertyChanged on every assignment, including when the value is unchanged.
        /// LoadAllSalesRepsData sets it true, and LoadSalesRepData and ResetAsync set it false.
        /// </summary>
        public bool IsAllSalesRepsSelected
        {
            get => _isAllSalesRepsSelected;
            set
            {
                _isAllSalesRepsSelected = value;
                OnPropertyChanged(nameof(IsAllSalesRepsSelected));
            }
        }


        public QuoteConversionDashboardViewModel? DashboardVm
        {
            get => _dashboardVm;
            private set { _dashboardVm = value; OnPropertyChanged(nameof(DashboardVm)); }
        }

        /// <summary>
        /// Unlike IsAllSalesRepsSelected, this raises a change only when the value actually flips,
        /// so repeated hover events over the same state cost nothing.
        /// </summary>
        public bool DonutSliceHovered
        {
            get => _donutSliceHovered;
            private set
            {
                if (_donutSliceHovered == value) return;
                _donutSliceHovered = value;
                OnPropertyChanged(nameof(DonutSliceHovered));
            }
        }

        #endregion

        #region Constructor and Initialization

        /// <summary>
        /// Throws ArgumentNullException for any missing dependency. InitializeComponent must come
        /// before InitializeEventHandlers because the named grids, expander and tab control only
        /// exist after it. DataContext is the control itself, so XAML bindings resolve against
        /// DashboardVm, DonutSliceHovered and IsAllSalesRepsSelected.
        /// </summary>
        public QuoteConversionControl(
            BoostDbContext boostDbContext,
            IConfiguration configuration,
            IOrganizationApiClient organizationApiClient)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _organizationApiClient = organizationApiClient ?? throw new ArgumentNullException(nameof(organizationApiClient));
            _exportService = new ReportExportService();

            InitializeComponent();
            DataContext = this;
            InitializeEventHandlers();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Call this before InitializeControlAsync if the initialization overlay should show, since
        /// that is the first method that uses the service.
        /// </summary>
        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        /// <summary>
        /// Chart hover callback: true while at least one point is under the pointer. A null or
        /// empty set of new items clears the flag, which is how leaving a slice is detected.
        /// </summary>
        private void DonutChart_HoveredPointsChanged(
            IChartView chart,
            IEnumerable<LiveChartsCore.Kernel.ChartPoint>? newItems,
            IEnumerable<LiveChartsCore.Kernel.ChartPoint>? oldItems)
        {
            DonutSliceHovered = newItems is not null && newItems.Any();
        }

        /// <summary>
        /// Wires each grid to the shared key, column-change and layout handlers.
        /// UnsubscribeFromEvents removes the same set, so anything added here needs a matching
        /// removal there.
        /// </summary>
        private void InitializeEventHandlers()
        {
            Loaded += QuoteConversionControl_Loaded;
            Unloaded += QuoteConversionControl_Unloaded;
            ParametersExpander.Expanded += ParametersExpander_Expanded;
            ParametersExpander.Collapsed += ParametersExpander_Collapsed;
            ResultsTabControl.SelectionChanged += ResultsTabControl_SelectionChanged;

            // Wire up all DataGrids for settings management
            _dataGridIdentifiers = new Dictionary<DataGrid, string>
            {
                { StoreTotalsGrid, StoreTotalsGridIdentifier },
                { PerformanceComparisonGrid, PerformanceComparisonGridIdentifier },
                { JobTypeComparisonGrid, JobTypeComparisonGridIdentifier },
                { SalesRepSummaryGrid, SalesRepSummaryGridIdentifier },
                { JobTypePerformanceGrid, JobTypePerformanceGridIdentifier },
                { QuoteDetailsGrid, QuoteDetailsGridIdentifier }
            };

            // Wire up copy behavior to all DataGrids
            StoreTotalsGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            // The shared PreviewKeyDown handler swallows navigation keys rather than copying; copy
            // formatting is done by DataGrid_CopyingRowClipboardContent.
            PerformanceComparisonGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            JobTypeComparisonGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            JobTypePerformanceGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            SalesRepSummaryGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            QuoteDetailsGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;

            // Wire up column changed events for all DataGrids
            StoreTotalsGrid.ColumnReordered += DataGrid_ColumnChanged;
            // Both ColumnReordered and ColumnDisplayIndexChanged feed one handler. A single drag
            // can raise both, and also one DisplayIndexChanged per shifted column; the debounce
            // timer turns them into one save.
            StoreTotalsGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;

            PerformanceComparisonGrid.ColumnReordered += DataGrid_ColumnChanged;
            PerformanceComparisonGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;

            JobTypeComparisonGrid.ColumnReordered += DataGrid_ColumnChanged;
            JobTypeComparisonGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;

            SalesRepSummaryGrid.ColumnReordered += DataGrid_ColumnChanged;
            SalesRepSummaryGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;

            JobTypePerformanceGrid.ColumnReordered += DataGrid_ColumnChanged;
            JobTypePerformanceGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;

            QuoteDetailsGrid.ColumnReordered += DataGrid_ColumnChanged;
            QuoteDetailsGrid.ColumnDisplayIndexChanged += DataGrid_ColumnChanged;
        }

        /// <summary>
        /// Saves the parameters, then every mapped grid's current columns. It runs on Unloaded and
        /// again in Dispose, and SaveSettings also refreshes the cached selector strings as a side
        /// effect.
        /// </summary>
        private void SaveViewSettings()
        {
            SaveSettings();

            if (_dataGridIdentifiers is null) return;

            foreach (var (dataGrid, identifier) in _dataGridIdentifiers)
            {
                SaveDataGridSettings(dataGrid, identifier);
            }
        }

        /// <summary>
        /// Runs on the dispatcher, so callers on any thread reach the UI elements safely. The rep
        /// combo's handler is detached while its index goes to -1; otherwise the clear would fire
        /// SalesRepComboBox_SelectionChanged and rebind the comparison grids mid-reset. Expanding
        /// the parameters panel returns the view to its pre-run layout.
        /// </summary>
        private async Task ResetAsync()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                ClearDataGrids();
                ResultsContainer.Visibility = Visibility.Collapsed;

                // Selecting tab 0 fires ResultsTabControl_SelectionChanged, which sets the
                // raw-data export button's visibility for that tab.
                if (ResultsTabControl.Items.Count > 0)
                    ResultsTabControl.SelectedIndex = 0;

                if (SalesRepComboBox is not null)
                {
                    SalesRepComboBox.SelectionChanged -= SalesRepComboBox_SelectionChanged;
                    SalesRepComboBox.SelectedIndex = -1;
                    SalesRepComboBox.SelectionChanged += SalesRepComboBox_SelectionChanged;
                }

                // ClearDataGrids leaves the two comparison grids bound, so they are cleared here
                // along with the all-reps flag.
                PerformanceComparisonGrid.ItemsSource = null;
                JobTypeComparisonGrid.ItemsSource = null;
                IsAllSalesRepsSelected = false;

                SearchQuoteTextBox?.Clear();

                if (JobTypeComboBox is not null)
                    JobTypeComboBox.ItemsSource = null;

                if (DetailSalesRepComboBox is not null)
                    DetailSalesRepComboBox.ItemsSource = null;

                ParameterInfoTextBlock.Inlines.Clear();
                ParametersExpander.IsExpanded = true;

                UpdateEmptyStates();
                UpdateExportButtonState();
            });
        }

        /// <summary>
        /// Reloads the store list, then reselects the cached stores or, with no cache, selects all.
        /// A failure is shown as a warning and swallowed, so InitializeControlAsync goes on to load
        /// job types.
        /// </summary>
        private async Task LoadStoresAsync()
        {
            try
            {
                await StoreSelector.LoadStoresAsync();

                if (!string.IsNullOrEmpty(_cachedSelectedStores))
                {
                    StoreSelector.SelectStoresByValue(_cachedSelectedStores);
                }
                else
                {
                    StoreSelector?.SelectAll();
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading stores: {ex.Message}", "Store Loading Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Same pattern for job types: load, then reselect the cached value string or select all.
        /// Errors are reported and not rethrown.
        /// </summary>
        private async Task LoadJobTypesAsync()
        {
            try
            {
                await JobTypeSelector.LoadTypesAsync();

                if (!string.IsNullOrEmpty(_cachedSelectedJobTypes))
                {
                    JobTypeSelector.SelectTypesByValue(_cachedSelectedJobTypes);
                }
                else
                {
                    JobTypeSelector?.SelectAll();
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading job types: {ex.Message}", "Job Types Loading Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Each selector's AssignTabOrder receives the next free index and its return value is
        /// passed on, so the two date inputs follow the selectors and the Run button gets the last
        /// index. Date inputs that are absent are skipped without using an index.
        /// </summary>
        private void ConfigureTabOrder()
        {
            int tabIndex = 0;
            tabIndex = StoreSelector.AssignTabOrder(tabIndex);
            tabIndex = JobTypeSelector.AssignTabOrder(tabIndex);

            if (QuoteFromDate?.DateInputControl is not null)
            {
                QuoteFromDate.DateInputControl.TabIndex = tabIndex++;
                QuoteFromDate.DateInputControl.IsTabStop = true;
            }

            if (QuoteToDate?.DateInputControl is not null)
            {
                QuoteToDate.DateInputControl.TabIndex = tabIndex++;
                QuoteToDate.DateInputControl.IsTabStop = true;
            }

            RunButton.TabIndex = tabIndex;
        }

        /// <summary>
        /// Order matters: the selectors get the API client before loading, LoadSettings fills the
        /// caches before LoadStoresAsync/LoadJobTypesAsync read them, and tab order is assigned
        /// once the selector contents exist. Reset runs in both catch and finally, so the overlay
        /// is gone on every path. After a failure, _isInitialized stays false and Loaded keeps
        /// reloading settings.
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
                LoadSettings();
                await LoadStoresAsync();
                await LoadJobTypesAsync();

                ConfigureTabOrder();

                if (DetailStoreFilterControl is not null)
                {
                    // The store filter raises FiltersApplied after it changes the detail rows; the
                    // handler refreshes the empty-state panels because grid item counts change.
                    DetailStoreFilterControl.FiltersApplied += DetailStoreFilterControl_FiltersApplied;
                }
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error initializing Quote Conversion report: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
            finally
            {
                _globalLoadingService?.Reset();
            }
        }

        #endregion

        #region Event Handlers

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Before initialization completes, saved dates and selections are reapplied each time the
        /// control loads; after that, the user's edits survive an unload and reload.
        /// </summary>
        private void QuoteConversionControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Unloading saves both the parameters and the column layouts, so switching away and back
        /// restores the same view.
        /// </summary>
        private void QuoteConversionControl_Unloaded(object sender, RoutedEventArgs e)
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
            // Only IsExpanded is toggled here; the arrow glyph follows from the Expanded/Collapsed
            // handlers, keeping the glyph right even when code changes IsExpanded directly.
            ParametersExpander.IsExpanded = !ParametersExpander.IsExpanded;
            // Arrow text will be updated by Expanded/Collapsed events
        }

        /// <summary>
        /// Selects each tab except SalesRepDetailsTab in turn so WPF builds its visual tree, yields
        /// at Background priority so layout can run, then restores the original tab. This moves the
        /// first-open cost to the end of the run. Each pre-rendered tab adds at least 50 ms, so
        /// three such tabs add at least 150 ms.
        /// </summary>
        private async Task PreRenderTabs()
        {
            var selectedTab = ResultsTabControl.SelectedItem;
            foreach (TabItem tab in ResultsTabControl.Items)
            {
                if (tab != SalesRepDetailsTab)
                {
                    _globalLoadingService?.ShowLoading($"Preparing interface...");
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

                    // Force tab selection to trigger visual tree creation
                    ResultsTabControl.SelectedItem = tab;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        UpdateLayout();
                        // Force DataGrid to be fully rendered
                        if (tab.Content is Grid grid)
                        {
                            var dataGrid = FindDataGrid(grid);
                            dataGrid?.UpdateLayout();
                        }
                    }, DispatcherPriority.Background);

                    // Small delay to ensure rendering completes
                    await Task.Delay(50);
                }
            }
            ResultsTabControl.SelectedItem = selectedTab;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first DataGrid found, or null
        /// when none has been realized yet. GetChildrenCount is re-evaluated on each loop pass.
        /// </summary>
        private DataGrid? FindDataGrid(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is DataGrid dataGrid)
                    return dataGrid;

                var result = FindDataGrid(child);
                if (result is not null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Manages focus and selection on any click in the control. Clicking outside the current
        /// tab's content clears all listed grid selections and ends the event. Clicking inside the
        /// tab clears selection only in the grids not under the pointer, so the clicked grid keeps
        /// its selection. Exceptions are shown as warnings and not rethrown.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var clickedElement = e.OriginalSource as DependencyObject;

                // Check if the click is on a DataGrid or its children
                if (e.Source is not DataGrid && e.Source is not DataGridRow)
                {
                    // Clear any focus from the DataGrid
                    Keyboard.ClearFocus();
                }

                // Get the currently selected tab
                if (ResultsTabControl.SelectedItem is not TabItem currentTab) return;

                // If click is outside the current tab's content, clear all selections
                if (!IsMouseOverControl(clickedElement, currentTab.Content as DependencyObject))
                {
                    // JobTypePerformanceGrid is not in this list, so its selection survives clicks
                    // elsewhere.
                    StoreTotalsGrid?.UnselectAll();
                    PerformanceComparisonGrid?.UnselectAll();
                    JobTypeComparisonGrid?.UnselectAll();
                    SalesRepSummaryGrid?.UnselectAll();
                    QuoteDetailsGrid?.UnselectAll();

                    // Handle the event to prevent further processing
                    e.Handled = true;
                    return;
                }

                // Check if click is on one of the DataGrids
                var isOnDescriptionGrid = IsMouseOverControl(clickedElement, SalesRepSummaryGrid);
                // Each flag tracks the grid passed beside it in the call; go by the argument
                // rather than the flag name when changing these.
                var isOnHistoryGrid = IsMouseOverControl(clickedElement, QuoteDetailsGrid);
                var isOnTypeConversionGrid = IsMouseOverControl(clickedElement, StoreTotalsGrid);
                var isOnSalesRepComparisonGrid = IsMouseOverControl(clickedElement, PerformanceComparisonGrid);
                var isOnJobTypeComparisonGrid = IsMouseOverControl(clickedElement, JobTypeComparisonGrid);

                // Only clear selections from OTHER grids, not the one we clicked on
                if (!isOnDescriptionGrid)
                {
                    SalesRepSummaryGrid?.UnselectAll();
                }

                if (!isOnHistoryGrid)
                {
                    QuoteDetailsGrid?.UnselectAll();
                }

                if (!isOnTypeConversionGrid)
                {
                    StoreTotalsGrid?.UnselectAll();
                }

                if (!isOnSalesRepComparisonGrid)
                {
                    PerformanceComparisonGrid?.UnselectAll();
                }

                if (!isOnJobTypeComparisonGrid)
                {
                    JobTypeComparisonGrid?.UnselectAll();
                }

                // Only handle the event if it's not on a DataGrid
                if (!isOnDescriptionGrid && !isOnHistoryGrid && !isOnTypeConversionGrid && !isOnSalesRepComparisonGrid && !isOnJobTypeComparisonGrid)
                {
                    // Leaving the event unhandled when the click is on a grid lets the DataGrid go
                    // on to select the row or cell.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error handling mouse click: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// True when element is control or sits beneath it. The upward walk uses the visual parent
        /// for Visual nodes and the logical parent otherwise, since content elements such as text
        /// runs have no visual parent. If the walk reaches the root without a match,
        /// CheckVisualTree searches downward from control for element. Null on either side gives
        /// false.
        /// </summary>
        private bool IsMouseOverControl(DependencyObject? element, DependencyObject? control)
        {
            if (element is null || control is null) return false;
            if (element == control) return true;

            // Check if the element is a child of the control
            DependencyObject? parent = element;
            while (parent is not null)
            {
                if (parent == control)
                    return true;

                // Use LogicalTreeHelper for non-Visual elements, VisualTreeHelper for Visual elements
                if (parent is Visual)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                else
                {
                    parent = LogicalTreeHelper.GetParent(parent);
                }
            }

            // Check if the control is a child of the element
            return CheckVisualTree(control, element);
        }

        /// <summary>
        /// Recursive depth-first search from parent for target; its cost grows with the size of the
        /// subtree, which for a full grid can be large.
        /// </summary>
        private bool CheckVisualTree(DependencyObject parent, DependencyObject target)
        {
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child == target) return true;
                if (CheckVisualTree(child, target)) return true;
            }
            return false;
        }

        /// <summary>
        /// The raw-data CSV export exists only for the three tabs backed by a single DataTable or
        /// list. On those tabs, visibility and enabled state are refreshed together; on the others,
        /// the button is simply hidden.
        /// </summary>
        private void ResultsTabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (ResultsTabControl.SelectedItem is not TabItem selectedTab) return;

            // Show Export button only for tabs with unified DataGrids
            // Hide it for the Summary and Sales Rep Details tabs
            if (selectedTab == SalesRepSummaryTab || selectedTab == JobTypePerformanceTab || selectedTab == QuoteDetailsTab)
            {
                ExportRawDataButton.Visibility = Visibility.Visible;
                UpdateExportButtonState();
            }
            else
            {
                ExportRawDataButton.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The cache is updated only for a non-empty value, so a selector that briefly reports
        /// nothing does not erase the last good selection. Any exception yields an empty string,
        /// which ValidateInputs reports as "no store selected".
        /// </summary>
        private string GetSelectedStoreValues()
        {
            try
            {
                var storeValues = StoreSelector?.GetSelectedStoreValues() ?? string.Empty;
                if (!string.IsNullOrEmpty(storeValues))
                {
                    _cachedSelectedStores = storeValues;
                }
                return storeValues;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors GetSelectedStoreValues for job types, including caching only non-empty results
        /// and mapping exceptions to an empty string.
        /// </summary>
        private string GetSelectedTypeValues()
        {
            try
            {
                var typeValues = JobTypeSelector?.GetSelectedTypes() ?? string.Empty;
                if (!string.IsNullOrEmpty(typeValues))
                {
                    _cachedSelectedJobTypes = typeValues;
                }
                return typeValues;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Grids are detached before their tables are disposed, so no binding keeps reading a
        /// disposed view. The comparison lists and the dashboard model are dropped too, which makes
        /// ExportSummaryWorksheet skip the Summary sheet until a new run builds one.
        /// </summary>
        private void ClearDataGrids()
        {
            StoreTotalsGrid.ItemsSource = null;
            SalesRepSummaryGrid.ItemsSource = null;
            QuoteDetailsGrid.ItemsSource = null;

            _quoteDetailsData?.Dispose();
            _salesRepSummaryData?.Dispose();
            _jobTypePerformanceData?.Dispose();
            _storeTotalsData?.Dispose();

            _quoteDetailsData = null;
            _salesRepSummaryData = null;
            _jobTypePerformanceData = null;
            _storeTotalsData = null;
            _performanceComparisonData = null;
            _jobTypeComparisonData = null;
            DashboardVm = null;
        }

        #endregion

        #region Run Button and Data Loading

        /// <summary>
        /// Because this is async void, any exception escaping here would crash the dispatcher, so
        /// everything is caught. ExecuteReportAsync rethrows its failures to this catch, which
        /// shows the message and the inner exception's message.
        /// </summary>
        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var (isValid, errorMessage) = ValidateInputs();
                if (!isValid)
                {
                    BoostMessageBox.Show(errorMessage,
                        "Input Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                    return;
                }

                // Reset before executing, so the previous results and tables are gone before new
                // ones are loaded into the same fields.
                await ResetAsync();
                await ExecuteReportAsync();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error executing report: {ex.Message}\n\n" +
                    $"Details: {ex.InnerException?.Message ?? "No additional details available"}",
                    "Report Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Checks in order: stores, both dates present, To not before From, then job types. The
        /// first failure wins, and equal dates pass. The date check compares DateVar strings
        /// ordinally, which matches calendar order because SetDateRangeDisplay requires them to be
        /// eight-digit yyyyMMdd values of equal length.
        /// </summary>
        private (bool isValid, string errorMessage) ValidateInputs()
        {
            if (string.IsNullOrEmpty(GetSelectedStoreValues()))
            {
                return (false, "Please select at least one store.");
            }

            if (string.IsNullOrWhiteSpace(QuoteFromDate.DateVar) || string.IsNullOrWhiteSpace(QuoteToDate.DateVar))
            {
                return (false, "Quote dates are not properly defined.");
            }

            if (string.Compare(QuoteToDate.DateVar, QuoteFromDate.DateVar, StringComparison.Ordinal) < 0)
            {
                return (false, "'To' date cannot be before 'From' date.");
            }

            if (string.IsNullOrEmpty(GetSelectedTypeValues()))
            {
                return (false, "Please select at least one job type.");
            }
            return (true, string.Empty);
        }

        /// <summary>
        /// Two phases under the overlay: fetch into the four tables, then build the UI. On failure
        /// the overlay is reset and the exception is rethrown unchanged for RunButton_Click to
        /// report.
        /// </summary>
        private async Task ExecuteReportAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Fetching data and performing calculations...");
                await ExecuteStoredProcedureAsync();

                _globalLoadingService?.ShowLoading("Processing results...");
                await ProcessResultsAsync();

                _globalLoadingService?.Reset();
            }
            catch (Exception)
            {
                _globalLoadingService?.Reset();
                throw;
            }
        }

        /// <summary>
        /// Uses the EF context's underlying connection and opens it only if it is not already open.
        /// Parameters are taken from the selectors at call time, and each Get*Values call refreshes
        /// the caches. The reader returns four result sets, read strictly in sequence.
        /// </summary>
        private async Task ExecuteStoredProcedureAsync()
        {
            var stopwatch = Stopwatch.StartNew();

            AppLog.Info($"Quote Conversion starting: stores=[{GetSelectedStoreValues()}] " +
                $"jobTypes=[{GetSelectedTypeValues()}] " +
                $"quoteDate={QuoteFromDate.DateVar}-{QuoteToDate.DateVar}");

            var connection = _boostDbContext.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = "[dbo].[QC_Execute]";
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandTimeout = DatabaseCommandTimeout;

            // The store and job-type values are passed as single strings, each exactly as the
            // selector returns it.
            command.Parameters.Add(new SqlParameter("@SelectedStores", GetSelectedStoreValues()));
            command.Parameters.Add(new SqlParameter("@SelectedJobTypes", GetSelectedTypeValues()));
            command.Parameters.Add(new SqlParameter("@QuoteFromDate", QuoteFromDate.DateVar));
            command.Parameters.Add(new SqlParameter("@QuoteToDate", QuoteToDate.DateVar));

            // The database name comes from the ZenlavoDb key under BoostConfig and is passed to the
            // procedure as a plain parameter value.
            command.Parameters.Add(new SqlParameter("@DatabaseName", _configuration.GetSection("BoostConfig")["ZenlavoDb"]));

            await using var reader = await command.ExecuteReaderAsync();

            // DataTable.Load consumes the current result set and then moves the reader to the next
            // one, so these four Load calls map result sets to tables purely by position.
            // Reordering them or the procedure's SELECTs swaps the tables.
            _quoteDetailsData = new DataTable();
            _quoteDetailsData.Load(reader);

            _jobTypePerformanceData = new DataTable();
            _jobTypePerformanceData.Load(reader);

            _storeTotalsData = new DataTable();
            _storeTotalsData.Load(reader);

            _salesRepSummaryData = new DataTable();
            _salesRepSummaryData.Load(reader);

            // Logs elapsed time and row counts per table after all four loads, which helps show
            // whether a slow or empty run came from the database.
            AppLog.Info($"Quote Conversion completed in {stopwatch.ElapsedMilliseconds}ms: " +
                $"quoteDetails={_quoteDetailsData.Rows.Count}, " +
                $"jobTypePerformance={_jobTypePerformanceData.Rows.Count}, " +
                $"storeTotals={_storeTotalsData.Rows.Count}, " +
                $"salesRepSummary={_salesRepSummaryData.Rows.Count}");
        }

        /// <summary>
        /// Sets _dateRange before DisplayParameterInfo reads it. The results panel is shown and the
        /// parameters collapsed before loading, and the parameters are saved even when the run
        /// returns no rows. LoadResultDataAsync may then hide the results and reopen the
        /// parameters. Tabs are pre-rendered last, once their grids have data.
        /// </summary>
        private async Task ProcessResultsAsync()
        {
            SetDateRangeDisplay();
            DisplayParameterInfo();

            ResultsContainer.Visibility = Visibility.Visible;
            ParametersExpander.IsExpanded = false;

            // Persist the run's inputs (date range, stores, job types) so
            // they restore next time the control is opened.
            SaveSettings();

            await LoadResultDataAsync();

            _globalLoadingService?.ShowLoading($"Preparing interface...");

            await PreRenderTabs();

            _globalLoadingService?.Reset();
        }

        /// <summary>
        /// Converts the yyyyMMdd DateVar values to dd/MM/yyyy text joined by " - ". ParseExact
        /// throws on any other shape, and that exception travels up to RunButton_Click.
        /// </summary>
        private void SetDateRangeDisplay()
        {
            string fromDateValue = QuoteFromDate.DateVar;
            string toDateValue = QuoteToDate.DateVar;

            DateTime fromDate = DateTime.ParseExact(fromDateValue, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime toDate = DateTime.ParseExact(toDateValue, "yyyyMMdd", CultureInfo.InvariantCulture);

            _dateRange = $"{fromDate:dd/MM/yyyy} - {toDate:dd/MM/yyyy}";
        }

        /// <summary>
        /// Rebuilds the summary line as bold labels followed by plain values. "All Stores" replaces
        /// the store list when every store is selected. Inlines are cleared first, so repeated runs
        /// don't append.
        /// </summary>
        private void DisplayParameterInfo()
        {
            ParameterInfoTextBlock.Inlines.Clear();

            // 1. Compute values
            string stores = StoreSelector.AreAllStoresSelected()
                ? "All Stores"
                : StoreSelector.GetSelectedGuiStoreValues();

            // 2. Build an explicit List<Inline>
            var inlines = new List<Inline>();
            inlines.Add(new Run("Selected Stores: ") { FontWeight = FontWeights.Bold });
            inlines.Add(new Run(stores));
            inlines.Add(new Run(" | Date Range: ") { FontWeight = FontWeights.Bold });
            inlines.Add(new Run(_dateRange));

            // 3. Convert back to the type AddRange expects
            IEnumerable<Inline> inlinesEnumerable = inlines;

            // 4. Fill the TextBlock in one go
            ParameterInfoTextBlock.Inlines.AddRange(inlinesEnumerable);
        }

        /// <summary>
        /// An empty details table counts as no results, whatever the other three tables hold:
        /// everything is cleared, the parameters reopen and a message is shown. Otherwise the grids
        /// load, then the filters, and the empty states and export button are updated from the new
        /// item counts. Errors are shown, not rethrown.
        /// </summary>
        private async Task LoadResultDataAsync()
        {
            try
            {
                if (_quoteDetailsData is null || _quoteDetailsData.Rows.Count == 0)
                {
                    ClearDataGrids();
                    ResultsContainer.Visibility = Visibility.Collapsed;
                    ParametersExpander.IsExpanded = true;

                    BoostMessageBox.Show("No records were found that match the specified criteria.\n\n" +
                        "Please adjust your search parameters and try again.",
                        "No Results Found", BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK, owner: Window.GetWindow(this));
                    return;
                }

                LoadQuoteDetailsGrid();
                LoadStoreTotalsFromData();
                LoadSalesRepSummaryGrid();
                LoadJobTypePerformanceTab();

                await LoadFiltersAsync();
                UpdateEmptyStates();
                UpdateExportButtonState();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading data: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Only row 0 of the store totals is used. It becomes a one-item list of an anonymous
        /// object, so the grid binds to these exact property names. DBNull becomes 0, and integer
        /// fields go through Convert.ToInt32, so a fractional value such as 12.5 rounds to 12
        /// (round half to even). The dashboard is built only after a totals row was found.
        /// </summary>
        private void LoadStoreTotalsFromData()
        {
            try
            {
                if (_storeTotalsData is null || _storeTotalsData.Rows.Count == 0)
                {
                    StoreTotalsGrid.ItemsSource = null;
                    return;
                }

                var row = _storeTotalsData.Rows[0];

                var totalsData = new List<object>
                {
                    new
                    {
                        TotalQuoteCount = row["TotalQuoteCount"] is DBNull ? 0 : Convert.ToInt32(row["TotalQuoteCount"]),
                        ConvertedQuoteCount = row["ConvertedQuoteCount"] is DBNull ? 0 : Convert.ToInt32(row["ConvertedQuoteCount"]),
                        ConversionRate = row["ConversionRate"] is DBNull ? 0 : Convert.ToDecimal(row["ConversionRate"]),
                        ValueConverted = row["ValueConverted"] is DBNull ? 0 : Convert.ToDecimal(row["ValueConverted"]),
                        AvgDaysToConversion = row["AvgDaysToConversion"] is DBNull ? 0 : Convert.ToInt32(row["AvgDaysToConversion"]),
                        ConvertedQuoteGpPerc = row["ConvertedQuoteGpPerc"] is DBNull ? 0 : Convert.ToDecimal(row["ConvertedQuoteGpPerc"]),
                        ConvertedQuoteGpDol = row["ConvertedQuoteGpDol"] is DBNull ? 0 : Convert.ToDecimal(row["ConvertedQuoteGpDol"]),
                        ConvertedQuotesValue = row["ConvertedQuotesValue"] is DBNull ? 0 : Convert.ToDecimal(row["ConvertedQuotesValue"]),
                        AvgConvertedValue = row["AvgConvertedValue"] is DBNull ? 0 : Convert.ToDecimal(row["AvgConvertedValue"]),
                        UnConvertedQuotesValue = row["UnConvertedQuotesValue"] is DBNull ? 0 : Convert.ToDecimal(row["UnConvertedQuotesValue"])
                    }
                };

                StoreTotalsGrid.ItemsSource = totalsData;
                LoadDataGridSettings(StoreTotalsGrid, StoreTotalsGridIdentifier);
                // Saved layout is applied after ItemsSource is set so the columns exist. The
                // dashboard is built from this same totals table.
                BuildDashboard();
            }
            catch (Exception ex)
            {
                StoreTotalsGrid.ItemsSource = null;
                // Messages containing either phrase are silently treated as no data; the grid is
                // left unbound in every failure case.
                if (!ex.Message.Contains("No store data found") && !ex.Message.Contains("Invalid Data"))
                {
                    BoostMessageBox.Show($"Error loading store totals: {ex.Message}", "Error",
                        BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                }
            }
        }

        // Builds the read-only dashboard from StoreTotals row 0 and the
        // all-reps sales rep and job type comparisons.
        private void BuildDashboard()
        {
            try
            {
                // The dashboard always uses the all-reps comparisons, whatever the rep combo
                // shows. Any failure while building gives an empty model rather than null, so the
                // chart bindings still have an object to read.
                var totalsDict = ExtractStoreTotalsDictionary();
                var salesRep   = AsDictList(ComputeSalesCompAllRep());
                var jobType    = AsDictList(ComputeJobTypeCompAllRep());
                DashboardVm = QuoteConversionDashboardViewModel
                    .Build(totalsDict, salesRep, jobType);

                // When reached from LoadStoreTotalsFromData the table has a row, so the no-data
                // panel is collapsed here; the check also covers other callers.
                bool hasData = (_storeTotalsData?.Rows.Count ?? 0) > 0;
                SummaryNoData.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception)
            {
                DashboardVm = QuoteConversionDashboardViewModel
                    .Build(null, Array.Empty<IDictionary<string, object?>>(),
                           Array.Empty<IDictionary<string, object?>>());
            }
        }

        // Materializes StoreTotals row 0 into the dictionary the
        // dashboard VM expects; DBNull becomes null.
        private IDictionary<string, object?>? ExtractStoreTotalsDictionary()
        {
            // Returns null when there is no table or no row, which the dashboard builder receives
            // as no totals. Keys are the procedure's column names as returned, with DBNull mapped
            // to null.
            if (_storeTotalsData is null || _storeTotalsData.Rows.Count == 0)
                return null;

            var row = _storeTotalsData.Rows[0];
            var dict = new Dictionary<string, object?>();
            foreach (DataColumn col in _storeTotalsData.Columns)
                dict[col.ColumnName] = row[col] is DBNull ? null : row[col];
            return dict;
        }

        /// <summary>
        /// A null list gives an empty list. Cast throws if any element does not implement
        /// IDictionary&lt;string, object?&gt;; in BuildDashboard that exception lands in its catch
        /// and produces the empty dashboard.
        /// </summary>
        private static IReadOnlyList<IDictionary<string, object?>> AsDictList(
            List<object>? data)
        {
            return data is null
                ? new List<IDictionary<string, object?>>()
                : data.Cast<IDictionary<string, object?>>().ToList();
        }

        // Renders each visualization to a PNG via ChartImageExporter and
        // embeds it into a "Summary" worksheet, below the store quote totals
        // written as plain text rows.
        private void ExportSummaryWorksheet(XLWorkbook workbook)
        {
            // Builds a fresh dashboard model from the stored comparison lists, which
            // ExportToExcelAsync has switched to all reps just before. The sheet starts with a
            // small totals table and then stacks the chart images vertically.
            if (DashboardVm is null) return;

            var vm = QuoteConversionDashboardViewModel.Build(
                ExtractStoreTotalsDictionary(),
                AsDictList(_performanceComparisonData),
                AsDictList(_jobTypeComparisonData));

            var ws = workbook.Worksheets.Add("Summary");
            int row = 1;

            // Skips any empty render, so a chart that produced no image leaves neither title nor
            // gap. Each placed chart uses one title row plus 20 rows: a title at row 6 puts the
            // image at row 7 and the next title at row 27.
            void Place(byte[] png, string title)
            {
                if (png.Length == 0) return;
                ws.Cell(row, 1).Value = title;
                ws.Cell(row, 1).Style.Font.Bold = true;
                row += 1;
                using var ms = new MemoryStream(png);
                ws.AddPicture(ms).MoveTo(ws.Cell(row, 1));
                row += 20; // ~20 rows of space for an ~320px image at default row height
            }

            // Plain-text KPI rows only (no grid chrome, no totals table).
            {
                // Trace: the title goes in row 1, headers in row 2 (totalsFirst, column A left
                // blank), Converted in row 3 and Unconverted in row 4. Number formats cover rows
                // 3–4 of columns B and C, the border encloses A2:C4, and row then advances to 6
                // for the first chart title.
                ws.Cell(row, 1).Value = "Store Quote Totals";
                ws.Cell(row, 1).Style.Font.Bold = true;
                row += 1;
                int totalsFirst = row;
                ws.Cell(row, 2).Value = "Quotes";
                ws.Cell(row, 3).Value = "Value";
                ws.Range(row, 1, row, 3).Style.Font.Bold = true;
                ws.Range(row, 1, row, 3).Style.Fill.BackgroundColor = XLColor.LightGray;
                row += 1;

                ws.Cell(row, 1).Value = "Converted";
                ws.Cell(row, 2).Value = vm.ConvertedCount;
                ws.Cell(row, 3).Value = vm.ConvertedValue;
                row += 1;
                ws.Cell(row, 1).Value = "Unconverted";
                ws.Cell(row, 2).Value = vm.UnconvertedCount;
                ws.Cell(row, 3).Value = vm.UnconvertedValue;

                ws.Range(totalsFirst + 1, 2, row, 2).Style.NumberFormat.Format = "#,##0";
                ws.Range(totalsFirst + 1, 3, row, 3).Style.NumberFormat.Format = "$#,##0.00";

                ws.Range(totalsFirst, 1, row, 3).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

                ws.Column(1).Width = 16;
                ws.Column(3).Width = 18;
                row += 2; // blank gap before the charts
            }

            // Charts follow in a fixed order: the two donuts, the four per-rep bar charts, then
            // the job type chart, which has no highlight sections and so gets an empty array.
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderPie(vm.DonutCountSeries, 480, 320),
                  $"Quote Conversion (by count) - {vm.ConversionRateText} conversion rate");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderPie(vm.DonutValueSeries, 480, 320),
                  $"Quote Conversion (by $ value) - {vm.ValueConversionRateText} dollars converted");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderCartesian(
                    vm.RepConversionSeries, vm.RepConversionXAxes, vm.RepConversionYAxes, vm.RepConversionSections), "Conversion Rate by Rep");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderCartesian(
                    vm.RepDaysSeries, vm.RepDaysXAxes, vm.RepDaysYAxes, vm.RepDaysSections), "Avg. Days to Convert by Rep");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderCartesian(
                    vm.RepAvgValueSeries, vm.RepAvgValueXAxes, vm.RepAvgValueYAxes, vm.RepAvgValueSections), "Avg. Converted Value by Rep");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderCartesian(
                    vm.RepGpSeries, vm.RepGpXAxes, vm.RepGpYAxes, vm.RepGpSections), "Converted GP% by Rep");
            Place(Boost.App.UI.Components.Charts.ChartImageExporter.RenderCartesian(
                    vm.JobTypeConversionSeries, vm.JobTypeConversionXAxes, vm.JobTypeConversionYAxes,
                    Array.Empty<LiveChartsCore.SkiaSharpView.RectangularSection>()), "Conversion Rate by Job Type");
        }

        /// <summary>
        /// The grid binds to DefaultView, so the QuoteDate sort, and any later row filter or user
        /// sort, applies to the view while the table itself stays in procedure order. A missing
        /// QuoteDate column makes the sort throw, which LoadResultDataAsync catches.
        /// </summary>
        private void LoadQuoteDetailsGrid()
        {
            if (_quoteDetailsData is null) return;

            _quoteDetailsData.DefaultView.Sort = "QuoteDate ASC";
            QuoteDetailsGrid.ItemsSource = _quoteDetailsData.DefaultView;

            LoadQuoteDetailsGridSettings();
        }

        private void LoadSalesRepSummaryGrid()
        {
            if (_salesRepSummaryData is null) return;

            // Binds the view rather than the table, which lets CSV export and the clipboard
            // handler receive DataRowView items.
            SalesRepSummaryGrid.ItemsSource = _salesRepSummaryData.DefaultView;
            LoadDataGridSettings(SalesRepSummaryGrid, SalesRepSummaryGridIdentifier);
        }

        /// <summary>
        /// "ALL SALES REPS" is the sentinel that LoadFiltersAsync inserts at index 0; any other
        /// non-empty string is treated as a rep name. A null or empty selection clears both
        /// comparison grids and refreshes the empty states. Exceptions are caught because this
        /// handler is async void.
        /// </summary>
        private async void SalesRepComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var selectedItem = SalesRepComboBox.SelectedItem as string;
                if (selectedItem is not null && !string.IsNullOrEmpty(selectedItem))
                {
                    if (selectedItem == "ALL SALES REPS")
                    {
                        await LoadAllSalesRepsData();
                    }
                    else
                    {
                        await LoadSalesRepData(selectedItem);
                    }
                }
                else
                {
                    PerformanceComparisonGrid.ItemsSource = null;
                    JobTypeComparisonGrid.ItemsSource = null;
                    UpdateEmptyStates();
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading sales rep data: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// The wait cursor is set first, then a Background-priority yield lets it paint before the
        /// synchronous LINQ work runs on the UI thread. Results are stored for export and then
        /// bound at DataBind priority, with layouts reapplied to the new rows. The cursor is
        /// cleared on both success and failure.
        /// </summary>
        private async Task LoadSalesRepData(string salesRep)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

                IsAllSalesRepsSelected = false;

                var performanceComparison = ComputeSalesComp1Rep(salesRep);
                var jobTypeComparison = ComputeJobTypeComp1Rep(salesRep);

                _performanceComparisonData = performanceComparison;
                _jobTypeComparisonData = jobTypeComparison;

                await Dispatcher.InvokeAsync(() =>
                {
                    PerformanceComparisonGrid.ItemsSource = performanceComparison;
                    JobTypeComparisonGrid.ItemsSource = jobTypeComparison;
                    LoadDataGridSettings(PerformanceComparisonGrid, PerformanceComparisonGridIdentifier);
                    LoadDataGridSettings(JobTypeComparisonGrid, JobTypeComparisonGridIdentifier);
                    UpdateEmptyStates();
                }, DispatcherPriority.DataBind);

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                BoostMessageBox.Show($"Error loading sales rep data: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Same sequence as LoadSalesRepData but for every rep; it also sets
        /// IsAllSalesRepsSelected, which ExportToExcelAsync reads to decide whether to switch and
        /// restore.
        /// </summary>
        private async Task LoadAllSalesRepsData()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

                IsAllSalesRepsSelected = true;

                var performanceComparison = ComputeSalesCompAllRep();
                var jobTypeComparison = ComputeJobTypeCompAllRep();

                _performanceComparisonData = performanceComparison;
                _jobTypeComparisonData = jobTypeComparison;

                await Dispatcher.InvokeAsync(() =>
                {
                    PerformanceComparisonGrid.ItemsSource = performanceComparison;
                    JobTypeComparisonGrid.ItemsSource = jobTypeComparison;
                    LoadDataGridSettings(PerformanceComparisonGrid, PerformanceComparisonGridIdentifier);
                    LoadDataGridSettings(JobTypeComparisonGrid, JobTypeComparisonGridIdentifier);
                    UpdateEmptyStates();
                }, DispatcherPriority.DataBind);

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                BoostMessageBox.Show($"Error loading all sales reps data: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Two rows: a store average over all quotes with sort order 0, then the named rep with
        /// sort order 1. The rep match is case-insensitive on SalesRep1. A rep with no matching
        /// quotes still gets a row, computed over an empty sequence.
        /// </summary>
        private List<object> ComputeSalesComp1Rep(string salesRepName)
        {
            var result = new List<object>();
            if (_quoteDetailsData is null) return result;

            var quotes = _quoteDetailsData.AsEnumerable();

            // Store average row
            result.Add(QuoteConversionRules.ComputeSalesMetrics(quotes, "STORE AVERAGE", 0));

            // Rep row
            var repQuotes = quotes.Where(r =>
                string.Equals(r.Field<string>("SalesRep1"), salesRepName, StringComparison.OrdinalIgnoreCase));
            result.Add(QuoteConversionRules.ComputeSalesMetrics(repQuotes, salesRepName, 1));

            return result;
        }

        /// <summary>
        /// The store average comes first, then one row per distinct SalesRep1 value, ordered by
        /// key. Grouping uses the raw value with the default comparer, so only identical spellings
        /// share a group, and null forms its own group, which sorts first.
        /// </summary>
        private List<object> ComputeSalesCompAllRep()
        {
            var result = new List<object>();
            if (_quoteDetailsData is null) return result;

            var quotes = _quoteDetailsData.AsEnumerable();
            var repGroups = quotes.GroupBy(r => r.Field<string>("SalesRep1")).OrderBy(g => g.Key).ToList();

            // Store average row
            result.Add(QuoteConversionRules.ComputeSalesMetrics(quotes, "STORE AVERAGE", 0));

            // Per-rep rows
            foreach (var group in repGroups)
            {
                result.Add(QuoteConversionRules.ComputeSalesMetrics(group, group.Key, 1));
            }

            return result;
        }

        /// <summary>
        /// Covers only job types where the rep has quotes. Each job type gets a store row built
        /// from every rep's quotes of that type, then the rep's own row. A rep with quotes in job
        /// types A and B yields four rows: A store, A rep, B store, B rep. The store rows match
        /// JobType with ==, which is case-sensitive.
        /// </summary>
        private List<object> ComputeJobTypeComp1Rep(string salesRepName)
        {
            var result = new List<object>();
            if (_quoteDetailsData is null) return result;

            var quotes = _quoteDetailsData.AsEnumerable();
            var jobTypeGroups = quotes
                .Where(r => string.Equals(r.Field<string>("SalesRep1"), salesRepName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => r.Field<string>("JobType"))
                .OrderBy(g => g.Key)
                .ToList();

            foreach (var jtGroup in jobTypeGroups)
            {
                var storeRows = quotes.Where(r => r.Field<string>("JobType") == jtGroup.Key);
                result.Add(ComputeJobTypeMetrics(storeRows, jtGroup.Key, "STORE AVERAGE", 0));
                result.Add(ComputeJobTypeMetrics(jtGroup, jtGroup.Key, salesRepName, 1));
            }

            return result;
        }

        /// <summary>
        /// Each job type contributes its store row followed by one row per rep within it, so job
        /// type A with reps X and Y gives: A store, A X, A Y. Job types and reps are each ordered
        /// by raw key.
        /// </summary>
        private List<object> ComputeJobTypeCompAllRep()
        {
            var result = new List<object>();
            if (_quoteDetailsData is null) return result;

            var quotes = _quoteDetailsData.AsEnumerable();
            var jobTypeGroups = quotes.GroupBy(r => r.Field<string>("JobType")).OrderBy(g => g.Key).ToList();

            foreach (var jtGroup in jobTypeGroups)
            {
                result.Add(ComputeJobTypeMetrics(jtGroup, jtGroup.Key, "STORE AVERAGE", 0));

                var repGroups = jtGroup.GroupBy(r => r.Field<string>("SalesRep1")).OrderBy(g => g.Key).ToList();
                foreach (var repGroup in repGroups)
                {
                    result.Add(ComputeJobTypeMetrics(repGroup, jtGroup.Key, repGroup.Key, 1));
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a JobType entry to the metrics object through its dictionary interface (a null job
        /// type becomes an empty string) and returns that same object. The cast throws if the
        /// metrics object does not implement IDictionary&lt;string, object?&gt;.
        /// </summary>
        private static dynamic ComputeJobTypeMetrics(
            IEnumerable<DataRow> rows, string jobType, string label, int sortOrder)
        {
            var metrics = QuoteConversionRules.ComputeSalesMetrics(rows, label, sortOrder);
            var dict = (IDictionary<string, object?>)metrics;
            dict["JobType"] = jobType ?? string.Empty;
            return metrics;
        }

        /// <summary>
        /// DBNull returns the default, and any Convert.ChangeType failure does too: "abc" read as
        /// int gives 0, while 12.5m read as int gives 12 through round half to even. The DBNull
        /// check is outside the try, so a missing column still throws.
        /// </summary>
        private static T GetValueOrDefault<T>(DataRow row, string columnName, T defaultValue = default!)
        {
            if (row[columnName] == DBNull.Value) return defaultValue;
            try { return (T)Convert.ChangeType(row[columnName], typeof(T)); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// The schema comes from the first item only. For ExpandoObject items, column types follow
        /// the first item's runtime values (null maps to object) and items that are not expandos
        /// are skipped. Otherwise public properties define the columns, and a getter that throws
        /// writes DBNull. An empty list gives a table with no columns.
        /// </summary>
        private static DataTable ConvertDynamicListToDataTable(List<object> data)
        {
            var table = new DataTable();
            if (data.Count == 0) return table;

            var firstItem = data[0];
            if (firstItem is System.Dynamic.ExpandoObject expando)
            {
                foreach (var kvp in expando)
                {
                    var type = kvp.Value?.GetType() ?? typeof(object);
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        type = Nullable.GetUnderlyingType(type) ?? type;
                    table.Columns.Add(kvp.Key, type);
                }

                foreach (var item in data)
                {
                    if (item is System.Dynamic.ExpandoObject expandoItem)
                    {
                        var row = table.NewRow();
                        foreach (var kvp in expandoItem)
                            row[kvp.Key] = kvp.Value ?? DBNull.Value;
                        table.Rows.Add(row);
                    }
                }
            }
            else
            {
                var properties = firstItem.GetType().GetProperties();
                foreach (var prop in properties)
                {
                    var propertyType = prop.PropertyType;
                    if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        propertyType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
                    table.Columns.Add(prop.Name, propertyType);
                }

                foreach (var item in data)
                {
                    var row = table.NewRow();
                    foreach (var prop in properties)
                    {
                        try { row[prop.Name] = prop.GetValue(item) ?? DBNull.Value; }
                        catch { row[prop.Name] = DBNull.Value; }
                    }
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Binds the typed rows, applies the saved layout once the columns exist, and refreshes
        /// every empty state, since this grid's item count feeds
        /// UpdateJobTypePerformanceEmptyState.
        /// </summary>
        private void LoadJobTypePerformanceTab()
        {
            var jobTypePerformanceData = GetFlattenedJobTypePerformance();
            JobTypePerformanceGrid.ItemsSource = jobTypePerformanceData;
            LoadDataGridSettings(JobTypePerformanceGrid, JobTypePerformanceGridIdentifier);
            UpdateEmptyStates();
        }

        /// <summary>
        /// One typed row per procedure row, in procedure order. A null JobType becomes "UNKNOWN
        /// TYPE" and a null SalesRep becomes "UNKNOWN REP". A row whose SalesRep is exactly "TOTAL"
        /// is flagged IsTotal. This table's rep column is SalesRep, not the SalesRep1 used in the
        /// details table.
        /// </summary>
        private List<FlattenedJobTypePerformance> GetFlattenedJobTypePerformance()
        {
            var resultList = new List<FlattenedJobTypePerformance>();
            if (_jobTypePerformanceData is null) return resultList;

            resultList.AddRange(_jobTypePerformanceData.Rows
                .Cast<DataRow>()
                .Select(row => new { row, jobType = GetValueOrDefault(row, "JobType", "UNKNOWN TYPE") })
                .Select(a => new { a.row, a.jobType, salesRep = GetValueOrDefault(a.row, "SalesRep", "UNKNOWN REP") })
                .Select(a => new FlattenedJobTypePerformance
                {
                    JobType = a.jobType,
                    SalesRep = a.salesRep,
                    IsTotal = a.salesRep == "TOTAL",
                    TotalQuoteCount = GetValueOrDefault(a.row, "TotalQuoteCount", 0),
                    ConvertedQuoteCount = GetValueOrDefault(a.row, "ConvertedQuoteCount", 0),
                    TotalQuoteValue = GetValueOrDefault(a.row, "TotalQuoteValue", 0m),
                    ConvertedQuotesValue = GetValueOrDefault(a.row, "ConvertedQuotesValue", 0m),
                    AvgQuoteValue = GetValueOrDefault(a.row, "AvgQuoteValue", 0m),
                    AvgConvertedValue = GetValueOrDefault(a.row, "AvgConvertedValue", 0m),
                    AvgGrossProfitPerc = GetValueOrDefault(a.row, "AvgGrossProfitPerc", 0m),
                    ConvertedQuoteGpPerc = GetValueOrDefault(a.row, "ConvertedQuoteGpPerc", 0m),
                    TotalQuoteGpDol = GetValueOrDefault(a.row, "TotalQuoteGpDol", 0m),
                    ConvertedQuoteGpDol = GetValueOrDefault(a.row, "ConvertedQuoteGpDol", 0m),
                    ConversionRate = GetValueOrDefault(a.row, "ConversionRate", 0m),
                    ValueConverted = GetValueOrDefault(a.row, "ValueConverted", 0m),
                    AvgDaysToConversion = GetValueOrDefault(a.row, "AvgDaysToConversion", 0)
                }));

            return resultList;
        }

        /// <summary>
        /// The store filter is populated and filtered first, then three lists are built from the
        /// details table: trimmed, de-duplicated ignoring case while keeping the first spelling,
        /// and sorted. For " Smith", "SMITH" and "Jones" this gives ALL, Jones, Smith. The two
        /// detail combos start on their ALL entry.
        /// </summary>
        private async Task LoadFiltersAsync()
        {
            try
            {
                if (DetailStoreFilterControl is not null)
                {
                    await DetailStoreFilterControl.PopulateStoresAsync();
                    await UpdateStoreFilterAdditionalFilters();
                }

                if (_quoteDetailsData?.Rows is not null && _quoteDetailsData.Rows.Count > 0)
                {
                    var uniqueQuoteJobTypes = _quoteDetailsData.AsEnumerable()
                        .Select(row => row.Field<string>("JobType"))
                        .Where(jt => !string.IsNullOrEmpty(jt))
                        .Select(jt => jt!.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(jt => jt)
                        .OrderBy(jt => jt)
                        .ToList();

                    uniqueQuoteJobTypes.Insert(0, "ALL");
                    JobTypeComboBox.ItemsSource = uniqueQuoteJobTypes;
                    JobTypeComboBox.SelectedIndex = 0;
                }

                if (_quoteDetailsData?.Rows is not null && _quoteDetailsData.Rows.Count > 0)
                {
                    var uniqueQuoteSalesReps = _quoteDetailsData.AsEnumerable()
                        .Select(row => row.Field<string>("SalesRep1"))
                        .Where(sr => !string.IsNullOrEmpty(sr))
                        .Select(sr => sr!.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(sr => sr)
                        .OrderBy(sr => sr)
                        .ToList();

                    uniqueQuoteSalesReps.Insert(0, "ALL");
                    DetailSalesRepComboBox.ItemsSource = uniqueQuoteSalesReps;
                    DetailSalesRepComboBox.SelectedIndex = 0;
                }

                if (_quoteDetailsData?.Rows is not null && _quoteDetailsData.Rows.Count > 0)
                {
                    var uniqueSalesReps = _quoteDetailsData.AsEnumerable()
                        .Select(row => row.Field<string>("SalesRep1"))
                        .Where(sr => !string.IsNullOrEmpty(sr))
                        .Select(sr => sr!.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(sr => sr)
                        .OrderBy(sr => sr)
                        .ToList();

                    // Disable event handler temporarily to prevent unwanted reload
                    SalesRepComboBox.SelectionChanged -= SalesRepComboBox_SelectionChanged;

                    // This literal must match the checks in SalesRepComboBox_SelectionChanged and
                    // ExportToExcelAsync. The combo starts with no selection, so the comparison
                    // tab shows its empty state until a rep is picked.
                    uniqueSalesReps.Insert(0, "ALL SALES REPS");
                    SalesRepComboBox.ItemsSource = uniqueSalesReps;
                    // Don't select "ALL SALES REPS" initially - wait for the user to pick one
                    SalesRepComboBox.SelectedIndex = -1;

                    // Re-enable event handler
                    SalesRepComboBox.SelectionChanged += SalesRepComboBox_SelectionChanged;
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading filters: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Filtering changes how many rows the grids show, so the no-data panels are re-evaluated
        /// from the new item counts.
        /// </summary>
        private void DetailStoreFilterControl_FiltersApplied(object? sender, StoreFilterAppliedEventArgs e)
        {
            UpdateEmptyStates();
        }

        /// <summary>
        /// Every combo change rebuilds all three additional filters from the current inputs, not
        /// just the job type one.
        /// </summary>
        private async void JobTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                await UpdateStoreFilterAdditionalFilters();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error updating filters: {ex.Message}", "JobType Selection Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        private async void DetailSalesRepComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                await UpdateStoreFilterAdditionalFilters();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error updating filters: {ex.Message}", "Sales Rep Selection Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Tab and Enter both apply the search. Only Enter is marked handled, so Tab still moves
        /// focus after filtering.
        /// </summary>
        private async void SearchQuoteTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Tab || e.Key == Key.Enter)
                {
                    await UpdateStoreFilterAdditionalFilters();
                    if (e.Key == Key.Enter)
                    {
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error updating filters: {ex.Message}", "Search Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        private void QuoteButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the quote number from the clicked button and opens the detail window in quote
            // mode.
            OpenDetailWindow(sender, "QuoteNumber", isQuote: true);
        }

        /// <summary>
        /// Fixes the text a copy puts on the clipboard. Header cells have newlines replaced with
        /// spaces so each header stays on one line. In data rows, template columns carry buttons
        /// rather than text, so for the Quote Number and Avg Days columns the value is read from
        /// the row instead. Avg days becomes "-" when nothing converted, or otherwise N0 in the
        /// current culture, e.g. 1234 gives "1,234" under en-US. Other template columns keep their
        /// original content.
        /// </summary>
        private void DataGrid_CopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
        {
            // Handle column headers row specially
            if (e.IsColumnHeadersRow)
            {
                var replacementContent = new List<DataGridClipboardCellContent>();
                foreach (var clipboardCell in e.ClipboardRowContent)
                {
                    if (clipboardCell.Content is string headerText)
                    {
                        // Replace newlines with spaces in header text
                        var fixedHeader = headerText.Replace("\n", " ");
                        var newCell = new DataGridClipboardCellContent(clipboardCell.Item, clipboardCell.Column, fixedHeader);
                        replacementContent.Add(newCell);
                    }
                    else
                    {
                        replacementContent.Add(clipboardCell);
                    }
                }
                // Clear and replace the collection contents instead of assigning
                e.ClipboardRowContent.Clear();
                foreach (var cell in replacementContent)
                {
                    e.ClipboardRowContent.Add(cell);
                }
            }
            else
            {
                // For regular rows, fix columns with Button controls
                var replacementContent = new List<DataGridClipboardCellContent>();

                foreach (var clipboardCell in e.ClipboardRowContent)
                {
                    var column = clipboardCell.Column;
                    var rowItem = clipboardCell.Item;

                    // Check if this is a template column that contains a Button
                    bool isButtonColumn = column is DataGridTemplateColumn;

                    if (isButtonColumn)
                    {
                        string? correctNumber = null;

                        // Get column header to determine which field to extract
                        string columnHeader = column.Header?.ToString() ?? "";

                        // Columns are recognised by header substrings, so renaming a header in
                        // XAML changes which branch applies.
                        if (columnHeader.Contains("Quote") && columnHeader.Contains("Number"))
                        {
                            // Extract from QuoteNumber property
                            if (rowItem is System.Data.DataRowView dataRowView && dataRowView.Row.Table.Columns.Contains("QuoteNumber"))
                            {
                                correctNumber = dataRowView["QuoteNumber"]?.ToString();
                            }
                            else if (rowItem is not null)
                            {
                                var prop = rowItem.GetType().GetProperty("QuoteNumber");
                                if (prop is not null)
                                {
                                    correctNumber = prop.GetValue(rowItem)?.ToString();
                                }
                            }
                        }
                        else if (columnHeader.Contains("Avg Days") && columnHeader.Contains("Convert"))
                        {
                            // Extract from AvgDaysToConversion and ConvertedQuoteCount properties
                            if (rowItem is System.Data.DataRowView dataRowView)
                            {
                                var convertedCount = 0;
                                var avgDays = 0;
                                if (dataRowView.Row.Table.Columns.Contains("ConvertedQuoteCount"))
                                    int.TryParse(dataRowView["ConvertedQuoteCount"].ToString(), out convertedCount);
                                if (dataRowView.Row.Table.Columns.Contains("AvgDaysToConversion"))
                                    int.TryParse(dataRowView["AvgDaysToConversion"].ToString(), out avgDays);

                                // Return dash if converted count is 0
                                correctNumber = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                            }
                            else if (rowItem is not null)
                            {
                                var convertedCountProp = rowItem.GetType().GetProperty("ConvertedQuoteCount");
                                var avgDaysProp = rowItem.GetType().GetProperty("AvgDaysToConversion");
                                if (convertedCountProp is not null && avgDaysProp is not null)
                                {
                                    var convertedCount = Convert.ToInt32(convertedCountProp.GetValue(rowItem) ?? 0);
                                    var avgDays = Convert.ToInt32(avgDaysProp.GetValue(rowItem) ?? 0);
                                    correctNumber = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(correctNumber))
                        {
                            var newCell = new DataGridClipboardCellContent(rowItem, column, correctNumber);
                            replacementContent.Add(newCell);
                        }
                        else
                        {
                            replacementContent.Add(clipboardCell);
                        }
                    }
                    else
                    {
                        replacementContent.Add(clipboardCell);
                    }
                }

                // Clear and replace the collection contents instead of assigning
                e.ClipboardRowContent.Clear();
                foreach (var cell in replacementContent)
                {
                    e.ClipboardRowContent.Add(cell);
                }
            }
        }

        /// <summary>
        /// Opens a modal InvDetailWindow owned by this control's window. A non-button sender or an
        /// empty number does nothing, and construction or display errors are shown as a warning.
        /// </summary>
        private void OpenDetailWindow(object sender, string fieldName, bool isQuote)
        {
            try
            {
                if (sender is not Button button) return;

                string? number = GetNumberFromButton(button, fieldName);
                if (string.IsNullOrEmpty(number)) return;

                var owner = Window.GetWindow(this);
                var window = new InvDetailWindow(number, isQuote, _boostDbContext, _configuration)
                {
                    Owner = owner
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error opening quote details: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// The button's Tag wins if it holds a non-empty string. Otherwise the value comes from the
        /// bound DataRowView's fieldName column; DBNull turns into an empty string, so no window
        /// opens.
        /// </summary>
        private static string? GetNumberFromButton(Button button, string fieldName)
        {
            string? number = button.Tag as string;

            if (string.IsNullOrEmpty(number))
            {
                if (button.DataContext is DataRowView rowView)
                {
                    number = rowView[fieldName].ToString();
                }
            }

            return number;
        }

        /// <summary>
        /// Each named filter is set or cleared, then all of them are applied together. Values sit
        /// inside single-quoted expressions with each ' doubled, so a search for O'B becomes
        /// QuoteNumber LIKE '%O''B%'. An ALL or null combo value removes that filter;
        /// whitespace-only search text removes the search filter.
        /// </summary>
        private async Task UpdateStoreFilterAdditionalFilters()
        {
            try
            {
                if (DetailStoreFilterControl is null) return;

                if (!string.IsNullOrWhiteSpace(SearchQuoteTextBox.Text))
                {
                    var searchTerm = SearchQuoteTextBox.Text.Replace("'", "''");
                    DetailStoreFilterControl.SetAdditionalFilter("QuoteSearch", $"QuoteNumber LIKE '%{searchTerm}%'");
                }
                else
                {
                    DetailStoreFilterControl.ClearAdditionalFilter("QuoteSearch");
                }

                var selectedJobType = JobTypeComboBox.SelectedItem as string;
                if (selectedJobType is not null && selectedJobType != "ALL")
                {
                    DetailStoreFilterControl.SetAdditionalFilter("JobType", $"JobType = '{selectedJobType.Replace("'", "''")}'");
                }
                else
                {
                    DetailStoreFilterControl.ClearAdditionalFilter("JobType");
                }

                var selectedSalesRep = DetailSalesRepComboBox.SelectedItem as string;
                if (selectedSalesRep is not null && selectedSalesRep != "ALL")
                {
                    DetailStoreFilterControl.SetAdditionalFilter("SalesRep", $"SalesRep1 = '{selectedSalesRep.Replace("'", "''")}'");
                }
                else
                {
                    DetailStoreFilterControl.ClearAdditionalFilter("SalesRep");
                }

                await DetailStoreFilterControl.ApplyAllFiltersAsync();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error applying filters: {ex.Message}", "Filter Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Setting both combos back to index 0 selects their ALL entries. The store filter is then
        /// cleared, and finally the view's sort descriptions and the columns' sort arrows, so the
        /// rows return to the view's own order.
        /// </summary>
        private async void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SearchQuoteTextBox.Clear();
                JobTypeComboBox.SelectedIndex = 0;
                DetailSalesRepComboBox.SelectedIndex = 0;

                if (DetailStoreFilterControl is not null)
                {
                    await DetailStoreFilterControl.ClearAllFiltersAsync();
                }

                if (QuoteDetailsGrid?.ItemsSource is not null)
                {
                    var view = CollectionViewSource.GetDefaultView(QuoteDetailsGrid.ItemsSource);
                    if (view is not null && view.SortDescriptions is not null)
                    {
                        view.SortDescriptions.Clear();
                    }

                    foreach (var column in QuoteDetailsGrid.Columns)
                    {
                        column.SortDirection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error clearing filters: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        private void UpdateEmptyStates()
        {
            UpdateSalesRepDetailsEmptyState();
            UpdateSalesRepSummaryEmptyState();
            UpdateJobTypePerformanceEmptyState();
            UpdateQuoteDetailsEmptyState();
        }

        /// <summary>
        /// Unlike the other tabs, the comparison grids stay visible; the shared ResultsArea and the
        /// no-data panel swap instead, based on whether either grid has items.
        /// </summary>
        private void UpdateSalesRepDetailsEmptyState()
        {
            bool hasPerformanceComparison = PerformanceComparisonGrid.Items.Count > 0;
            bool hasJobTypeComparison = JobTypeComparisonGrid.Items.Count > 0;
            bool hasData = hasPerformanceComparison || hasJobTypeComparison;

            UpdateEmptyStateVisibility(ResultsArea, SalesRepDetailsNoData, hasData);
        }

        private void UpdateSalesRepSummaryEmptyState()
        {
            // With a null grid the lifted comparison gives false, so the no-data panel shows.
            bool hasData = SalesRepSummaryGrid?.Items.Count > 0;

            if (SalesRepSummaryGrid is not null)
                SalesRepSummaryGrid.Visibility = !hasData ? Visibility.Collapsed : Visibility.Visible;

            UpdateEmptyStateVisibility(null, SalesRepSummaryNoData, hasData);
        }

        private void UpdateJobTypePerformanceEmptyState()
        {
            bool hasData = JobTypePerformanceGrid?.Items.Count > 0;

            if (JobTypePerformanceGrid is not null)
                JobTypePerformanceGrid.Visibility = !hasData ? Visibility.Collapsed : Visibility.Visible;

            UpdateEmptyStateVisibility(null, JobTypePerformanceNoData, hasData);
        }

        private void UpdateQuoteDetailsEmptyState()
        {
            bool hasData = QuoteDetailsGrid?.Items.Count > 0;

            if (QuoteDetailsGrid is not null)
                QuoteDetailsGrid.Visibility = !hasData ? Visibility.Collapsed : Visibility.Visible;

            UpdateEmptyStateVisibility(null, QuoteDetailsNoData, hasData);
        }

        /// <summary>
        /// Either element may be null and is then left alone; content is visible exactly when the
        /// no-data panel is collapsed.
        /// </summary>
        private static void UpdateEmptyStateVisibility(FrameworkElement? contentElement, FrameworkElement? noDataElement, bool hasData)
        {
            if (contentElement is not null)
                contentElement.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            if (noDataElement is not null)
                noDataElement.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Excel export is enabled when any of the four main grids has items. The raw-data button
        /// is updated only while visible; ResultsTabControl_SelectionChanged calls this again when
        /// it becomes visible.
        /// </summary>
        private void UpdateExportButtonState()
        {
            var hasData = StoreTotalsGrid.Items.Count > 0 ||
                          SalesRepSummaryGrid.Items.Count > 0 ||
                          JobTypePerformanceGrid.Items.Count > 0 ||
                          QuoteDetailsGrid.Items.Count > 0;

            ExportButton.IsEnabled = hasData;

            if (ExportRawDataButton.Visibility == Visibility.Visible)
                ExportRawDataButton.IsEnabled = hasData;
        }

        /// <summary>
        /// Marks the listed navigation keys handled before the grid sees them, so the keyboard
        /// never moves the current cell. Other keys, such as copy shortcuts, pass through.
        /// </summary>
        private static void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Suppress the DataGrid's built-in keyboard navigation
            if (e.Key == Key.Enter || e.Key == Key.PageUp || e.Key == Key.PageDown ||
                e.Key == Key.Tab || e.Key == Key.Left || e.Key == Key.Right ||
                e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Home || e.Key == Key.End)
            {
                e.Handled = true;
            }
        }

        #endregion

        #region Export Methods

        /// <summary>
        /// After the user picks a path, the workbook is written, the overlay is cleared, and the
        /// file is opened with its default shell application. Any error clears the overlay and is
        /// shown.
        /// </summary>
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    FileName = $"QuoteConversionReport_{ExportFileNames.Date(DateTime.Now)}.xlsx"
                };

                if (saveFileDialog.ShowDialog() is not true) return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");
                await ExportToExcelAsync(saveFileDialog.FileName);
                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                    BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error exporting to Excel: {ex.Message}", "Export Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Only the Sales Rep Summary, Job Type Performance and Quote Details tabs map to a grid;
        /// any other tab or an empty grid shows the message and stops before the save dialog. The
        /// matching source table goes to the CSV export alongside the grid.
        /// </summary>
        private async void ExportRawData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string sheetName = "";
                DataGrid? currentDataGrid = null;

                if (ResultsTabControl.SelectedItem is TabItem selectedTab)
                {
                    if (selectedTab == SalesRepSummaryTab)
                    {
                        sheetName = "SalesRepSummary";
                        currentDataGrid = SalesRepSummaryGrid;
                    }
                    else if (selectedTab == JobTypePerformanceTab)
                    {
                        sheetName = "JobTypePerformance";
                        currentDataGrid = JobTypePerformanceGrid;
                    }
                    else if (selectedTab == QuoteDetailsTab)
                    {
                        sheetName = "QuoteDetails";
                        currentDataGrid = QuoteDetailsGrid;
                    }
                }

                if (currentDataGrid is null || currentDataGrid.Items.Count == 0)
                {
                    BoostMessageBox.Show("No data available to export.", "Export Information",
                        BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
                    return;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = $"QuoteConversionReport_{sheetName}_{ExportFileNames.Date(DateTime.Now)}.csv"
                };

                if (saveFileDialog.ShowDialog() is not true) return;

                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                DataTable? sourceData = currentDataGrid == SalesRepSummaryGrid ? _salesRepSummaryData :
                                       currentDataGrid == JobTypePerformanceGrid ? _jobTypePerformanceData :
                                       currentDataGrid == QuoteDetailsGrid ? _quoteDetailsData :
                                       null;

                await _exportService.ExportUnifiedDataGridToCsvAsync(currentDataGrid, saveFileDialog.FileName, sourceData);

                _globalLoadingService?.Reset();

                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                    BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error exporting to CSV: {ex.Message}", "Export Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Captures the rep selection and the parameter text first. The export forces the all-reps
        /// comparison so the Sales Rep Details sheet covers everyone, then writes the sheets in
        /// order. The finally block restores a single selected rep. A previously empty selection is
        /// not restored, so after export the grids stay on all reps.
        /// </summary>
        private async Task ExportToExcelAsync(string fileName)
        {
            string? currentSelectedSalesRep = SalesRepComboBox.SelectedItem as string;
            bool wasAllSalesRepsSelected = IsAllSalesRepsSelected;
            bool areAllStoresSelected = StoreSelector.AreAllStoresSelected();
            bool areAllJobTypesSelected = JobTypeSelector.AreAllTypesSelected();
            string storeDisplay = areAllStoresSelected ? "All Stores" : StoreSelector.GetSelectedGuiStoreValues();
            string jobTypeDisplay = areAllJobTypesSelected ? "All Job Types" : JobTypeSelector.GetSelectedTypeNames();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Enters unless both the flag and the combo already say all reps. The handler is
                // detached while the index is set, and the data is loaded directly, so the load
                // runs once. When the combo has no sentinel, nothing switches.
                if (!IsAllSalesRepsSelected || currentSelectedSalesRep != "ALL SALES REPS")
                {
                    int index = -1;
                    for (int i = 0; i < SalesRepComboBox.Items.Count; i++)
                    {
                        if (SalesRepComboBox.Items[i] as string == "ALL SALES REPS")
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        SalesRepComboBox.SelectionChanged -= SalesRepComboBox_SelectionChanged;
                        SalesRepComboBox.SelectedIndex = index;
                        SalesRepComboBox.SelectionChanged += SalesRepComboBox_SelectionChanged;
                        await LoadAllSalesRepsData();
                        // Yields at Background priority so the bindings finish before the grids'
                        // items are read for export.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    }
                }

                using XLWorkbook workbook = new();

                // Sheets appear in creation order: parameters, Summary, then each data sheet. A
                // data sheet is added only when its source has rows.
                var paramWorksheet = workbook.Worksheets.Add("Report Parameters");

                _exportService.ExportParametersToWorksheet(paramWorksheet, "Quote Conversion Report Parameters", QuoteFromDate, QuoteToDate, storeDisplay, jobTypeDisplay, "");

                // Summary Worksheet
                ExportSummaryWorksheet(workbook);

                // Store Totals Worksheet
                if (StoreTotalsGrid.Items.Count > 0)
                {
                    var storeTotalsWorksheet = workbook.Worksheets.Add("Store Totals");
                    var storeTotalsConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("StoreTotalsGrid");
                    _exportService.ExportDataGridToWorksheet(StoreTotalsGrid, storeTotalsWorksheet, storeTotalsConfig);
                }

                // Sales Rep Details Worksheet (combines performance comparison and job type comparison)
                bool hasPerformanceComparison = _performanceComparisonData?.Count > 0;
                bool hasJobTypeComparison = _jobTypeComparisonData?.Count > 0;

                if (hasPerformanceComparison || hasJobTypeComparison)
                {
                    var salesRepDetailsWorksheet = workbook.Worksheets.Add("Sales Rep Details");
                    int currentRow = 1;

                    // Export performance comparison data first
                    if (hasPerformanceComparison)
                    {
                        var performanceComparisonTable = ConvertDynamicListToDataTable(_performanceComparisonData!);
                        var performanceComparisonConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("PerformanceComparisonGrid");
                        _exportService.ExportDataGridToWorksheet(PerformanceComparisonGrid, salesRepDetailsWorksheet, performanceComparisonConfig, performanceComparisonTable, new[] { "SortOrder" }, 1, 2, false);

                        // The second table starts below the first: five data rows give currentRow
                        // 9. That value goes in the same argument position as the 1 used for the
                        // first table.
                        currentRow = performanceComparisonTable.Rows.Count + 4; // data + header + spacing
                    }

                    // Export job type comparison data below performance comparison
                    if (hasJobTypeComparison)
                    {
                        var jobTypeComparisonTable = ConvertDynamicListToDataTable(_jobTypeComparisonData!);
                        var jobTypeComparisonConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("JobTypeComparisonGrid");
                        _exportService.ExportDataGridToWorksheet(JobTypeComparisonGrid, salesRepDetailsWorksheet, jobTypeComparisonConfig, jobTypeComparisonTable, new[] { "SortOrder" }, currentRow, 1, false);
                    }
                }

                // Sales Rep Summary Worksheet
                if (SalesRepSummaryGrid.Items.Count > 0)
                {
                    var salesRepSummaryWorksheet = workbook.Worksheets.Add("Sales Rep Summary");
                    var salesRepSummaryConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("SalesRepSummaryGrid");
                    _exportService.ExportDataGridToWorksheet(SalesRepSummaryGrid, salesRepSummaryWorksheet, salesRepSummaryConfig, _salesRepSummaryData);
                }

                // Job Type Performance Worksheet
                if (_jobTypePerformanceData?.Rows.Count > 0)
                {
                    var jobTypePerformanceWorksheet = workbook.Worksheets.Add("Job Type Performance");
                    var jobTypePerformanceConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("JobTypePerformanceGrid");
                    _exportService.ExportDataGridToWorksheet(JobTypePerformanceGrid, jobTypePerformanceWorksheet, jobTypePerformanceConfig, _jobTypePerformanceData, new[] { "SortOrder" });
                }

                // Quote Details Worksheet
                if (QuoteDetailsGrid.Items.Count > 0)
                {
                    var quoteDetailsWorksheet = workbook.Worksheets.Add("Quote Details");
                    var quoteDetailsConfig = ReportColumnConfigurations.GetQuoteConversionColumnConfiguration("QuoteDetailsGrid");
                    _exportService.ExportDataGridToWorksheet(QuoteDetailsGrid, quoteDetailsWorksheet, quoteDetailsConfig, _quoteDetailsData);
                }

                // Nothing reaches disk until this call, so a failure in any earlier sheet leaves
                // no file.
                workbook.SaveAs(fileName);
            }
            finally
            {
                // Re-load original sales rep data if needed
                if (!wasAllSalesRepsSelected && currentSelectedSalesRep != "ALL SALES REPS" && currentSelectedSalesRep is not null)
                {
                    // Looks the previous rep up by exact string and reloads that rep's data with
                    // the handler detached, so the comparison tab looks as it did before the
                    // export.
                    int index = -1;
                    for (int i = 0; i < SalesRepComboBox.Items.Count; i++)
                    {
                        if (SalesRepComboBox.Items[i] as string == currentSelectedSalesRep)
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        SalesRepComboBox.SelectionChanged -= SalesRepComboBox_SelectionChanged;
                        SalesRepComboBox.SelectedIndex = index;
                        SalesRepComboBox.SelectionChanged += SalesRepComboBox_SelectionChanged;
                        await LoadSalesRepData(currentSelectedSalesRep);
                    }
                }

                Mouse.OverrideCursor = null;
            }
        }

        #endregion

        #region Settings Management


        /// <summary>
        /// Saves the date inputs' displayed text rather than DateVar, plus the selector value
        /// strings (which also refreshes the caches). Failures are swallowed.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var settings = new Dictionary<string, object?>
                {
                    ["QuoteFromDate"] = QuoteFromDate.DateInputControl.Text,
                    ["QuoteToDate"] = QuoteToDate.DateInputControl.Text,
                    ["SelectedStores"] = GetSelectedStoreValues(),
                    ["SelectedJobTypes"] = GetSelectedTypeValues()
                };
                _settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
            }
            catch (Exception)
            {
                // Silently fail settings save to avoid disrupting user experience
            }
        }

        /// <summary>
        /// Missing or non-string entries are ignored. Dates are set directly on the inputs, while
        /// stores and job types only fill the caches, which the later selector loads apply. Empty
        /// saved selections leave the caches untouched, so the selectors fall back to selecting
        /// all.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);

                if (settings.Count == 0) return;

                // Load quote dates
                if (settings.TryGetValue("QuoteFromDate", out var fromDate) && fromDate is string fromDateStr)
                {
                    QuoteFromDate?.SetText(fromDateStr);
                }

                if (settings.TryGetValue("QuoteToDate", out var toDate) && toDate is string toDateStr)
                {
                    QuoteToDate?.SetText(toDateStr);
                }

                // Load selected stores and types
                if (settings.TryGetValue("SelectedStores", out var storesObj) && storesObj is string storesStr)
                {
                    if (!string.IsNullOrEmpty(storesStr))
                    {
                        _cachedSelectedStores = storesStr;
                    }
                }

                if (settings.TryGetValue("SelectedJobTypes", out var typesObj) && typesObj is string typesStr)
                {
                    if (!string.IsNullOrEmpty(typesStr))
                    {
                        _cachedSelectedJobTypes = typesStr;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail settings load to avoid disrupting user experience
            }
        }

        #endregion

        #region DataGrid Settings Persistence
 
        /// <summary>
        /// Saves one entry per column, keyed by header text, with visibility, display order and
        /// width. Columns with the same header text overwrite each other when the settings are
        /// loaded back.
        /// </summary>
        private void SaveDataGridSettings(DataGrid dataGrid, string settingsIdentifier)
        {
            try
            {
                var columnSettings = dataGrid.Columns
                    .Select(column => new DataGridColumnSettings
                    {
                        Header = column.Header?.ToString() ?? string.Empty,
                        IsVisible = column.Visibility == Visibility.Visible,
                        DisplayIndex = column.DisplayIndex,
                        Width = Boost.App.UI.Components.DataGridColumnLayout.SavedWidth(column),
                        UserSized = Boost.App.UI.Components.DataGridColumnLayout.GetUserSized(column)
                    })
                    .ToList();

                _settingsManager.SaveDataGridSettings(settingsIdentifier, columnSettings);
            }
            catch (Exception)
            {
                // Silently fail to avoid disrupting user experience
            }
        }

        /// <summary>
        /// Clears stored layouts whose version is older than layoutVersion, then matches saved
        /// entries to columns by header. Duplicate headers make ToDictionary throw, and the outer
        /// catch keeps the default layout. Display indices apply only if every matched one is
        /// within 0..Count-1 and unique: saved indices 0, 1, 1, 3 on a four-column grid skip all
        /// reordering but still restore visibility and width. Columns without a saved entry keep
        /// their defaults.
        /// </summary>
        private void LoadDataGridSettings(DataGrid dataGrid, string settingsIdentifier, int layoutVersion = 1)
        {
            try
            {
                _settingsManager.ResetDataGridLayoutIfOutdated(settingsIdentifier, layoutVersion);
                var columnSettings = _settingsManager.LoadDataGridSettings(settingsIdentifier);
                if (columnSettings.Count == 0) return;

                var settingsDict = columnSettings.ToDictionary(s => s.Header, s => s);
                var maxIndex = dataGrid.Columns.Count - 1;
                var usedIndices = new HashSet<int>();

                // Check for duplicate display indices in saved settings
                bool hasValidIndices = true;
                foreach (var column in dataGrid.Columns)
                {
                    var header = column.Header?.ToString() ?? string.Empty;
                    if (settingsDict.TryGetValue(header, out var settings))
                    {
                        if (settings.DisplayIndex < 0 || settings.DisplayIndex > maxIndex ||
                            !usedIndices.Add(settings.DisplayIndex))
                        {
                            hasValidIndices = false;
                            break;
                        }
                    }
                }

                foreach (var column in dataGrid.Columns)
                {
                    var header = column.Header?.ToString() ?? string.Empty;

                    if (settingsDict.TryGetValue(header, out var settings))
                    {
                        try
                        {
                            column.Visibility = settings.IsVisible ? Visibility.Visible : Visibility.Collapsed;

                            // Restore width BEFORE DisplayIndex so the intermediate layout
                            // pass triggered by DisplayIndex uses correct column widths
                            Boost.App.UI.Components.DataGridColumnLayout.RestoreWidth(column, settings);

                            if (hasValidIndices && settings.DisplayIndex >= 0 && settings.DisplayIndex <= maxIndex)
                            {
                                column.DisplayIndex = settings.DisplayIndex;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip invalid indices to prevent crashes
                        }
                    }
                }

                // Minimum header widths are applied after the saved widths, so they take
                // precedence when a saved width is too narrow.
                Boost.App.UI.Components.DataGridHeaderMinWidth.Apply(dataGrid);
            }
            catch (Exception)
            {
                // Continue with default settings if there are issues
            }
        }

        /// <summary>
        /// Loads the saved QuoteDetailsGrid column layout.
        /// </summary>
        private void LoadQuoteDetailsGridSettings()
        {
            LoadDataGridSettings(QuoteDetailsGrid, QuoteDetailsGridIdentifier);
        }

        /// <summary>
        /// Debounce: each change records the grid and restarts a one-second timer, so a drag that
        /// fires several events within a second produces one save per affected grid. Grids not in
        /// _dataGridIdentifiers are ignored.
        /// </summary>
        private void DataGrid_ColumnChanged(object? sender, DataGridColumnEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            if (_dataGridIdentifiers?.TryGetValue(dataGrid, out var identifier) != true || identifier is null) return;

            _pendingGridSettingsSaves[dataGrid] = identifier;

            _gridSettingsSaveTimer ??= CreateGridSettingsSaveTimer();

            _gridSettingsSaveTimer.Stop();
            _gridSettingsSaveTimer.Start();
        }

        /// <summary>
        /// The timer is one-shot per burst: Tick stops it first, then takes a snapshot of the
        /// pending grids and clears the dictionary before saving, so changes arriving during the
        /// saves queue for the next tick instead of being lost.
        /// </summary>
        private DispatcherTimer CreateGridSettingsSaveTimer()
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };

            timer.Tick += (_, _) =>
            {
                timer.Stop();

                var pendingSaves = _pendingGridSettingsSaves.ToList();
                _pendingGridSettingsSaves.Clear();

                foreach (var (dataGrid, identifier) in pendingSaves)
                {
                    SaveDataGridSettings(dataGrid, identifier);
                }
            };

            return timer;
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent through _disposed. Settings are saved first, while the selectors and columns
        /// still hold their values, then flushed, then events, tables, the timer and the selectors
        /// are torn down. On the finalizer path only the flag is set, since UI objects must not be
        /// touched there.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                SaveViewSettings();
                _settingsManager.SaveImmediately();

                UnsubscribeFromEvents();
                ClearDataGrids();

                _gridSettingsSaveTimer?.Stop();
                _gridSettingsSaveTimer = null;
                _pendingGridSettingsSaves.Clear();

                StoreSelector?.Reset();
                JobTypeSelector?.Reset();
            }

            _disposed = true;
        }

        /// <summary>
        /// Removes everything InitializeControlAsync and InitializeEventHandlers added, plus the
        /// rep combo's handler. Removing a handler that was never added does nothing, so the null
        /// checks only guard against missing elements.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            // Unsubscribe from control events
            Loaded -= QuoteConversionControl_Loaded;
            Unloaded -= QuoteConversionControl_Unloaded;
            ParametersExpander.Expanded -= ParametersExpander_Expanded;
            ParametersExpander.Collapsed -= ParametersExpander_Collapsed;
            ResultsTabControl.SelectionChanged -= ResultsTabControl_SelectionChanged;

            // Unsubscribe from DataGrid events
            if (StoreTotalsGrid is not null)
            {
                StoreTotalsGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                StoreTotalsGrid.ColumnReordered -= DataGrid_ColumnChanged;
                StoreTotalsGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            if (PerformanceComparisonGrid is not null)
            {
                PerformanceComparisonGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                PerformanceComparisonGrid.ColumnReordered -= DataGrid_ColumnChanged;
                PerformanceComparisonGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            if (JobTypeComparisonGrid is not null)
            {
                JobTypeComparisonGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                JobTypeComparisonGrid.ColumnReordered -= DataGrid_ColumnChanged;
                JobTypeComparisonGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            if (JobTypePerformanceGrid is not null)
            {
                JobTypePerformanceGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                JobTypePerformanceGrid.ColumnReordered -= DataGrid_ColumnChanged;
                JobTypePerformanceGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            if (SalesRepSummaryGrid is not null)
            {
                SalesRepSummaryGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                SalesRepSummaryGrid.ColumnReordered -= DataGrid_ColumnChanged;
                SalesRepSummaryGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            if (QuoteDetailsGrid is not null)
            {
                QuoteDetailsGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;
                QuoteDetailsGrid.ColumnReordered -= DataGrid_ColumnChanged;
                QuoteDetailsGrid.ColumnDisplayIndexChanged -= DataGrid_ColumnChanged;
            }

            // Unsubscribe from combo box events
            if (SalesRepComboBox is not null)
            {
                SalesRepComboBox.SelectionChanged -= SalesRepComboBox_SelectionChanged;
            }

            // Unsubscribe from filter events
            if (DetailStoreFilterControl is not null)
            {
                DetailStoreFilterControl.FiltersApplied -= DetailStoreFilterControl_FiltersApplied;
            }
        }

        /// <summary>
        /// Runs Dispose(false), which only sets the flag; the UI and settings work needs Dispose()
        /// on the dispatcher thread.
        /// </summary>
        ~QuoteConversionControl()
        {
            Dispose(false);
        }

        #endregion

        #region Helper Types

        /// <summary>
        /// Typed row bound to JobTypePerformanceGrid. Its property names are the binding paths, and
        /// IsTotal flags the procedure's TOTAL rows so they can be styled differently.
        /// </summary>
        public class FlattenedJobTypePerformance
        {
            public string JobType { get; set; } = string.Empty;
            public string SalesRep { get; set; } = string.Empty;
            public bool IsTotal { get; set; }
            public int TotalQuoteCount { get; set; }
            public int ConvertedQuoteCount { get; set; }
            public decimal TotalQuoteValue { get; set; }
            public decimal ConvertedQuotesValue { get; set; }
            public decimal AvgQuoteValue { get; set; }
            public decimal AvgConvertedValue { get; set; }
            public decimal AvgGrossProfitPerc { get; set; }
            public decimal ConvertedQuoteGpPerc { get; set; }
            public decimal TotalQuoteGpDol { get; set; }
            public decimal ConvertedQuoteGpDol { get; set; }
            public decimal ConversionRate { get; set; }
            public decimal ValueConverted { get; set; }
            public int AvgDaysToConversion { get; set; }
        }

        #endregion
    }
}
