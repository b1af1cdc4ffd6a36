/*
 * Loads HR deduction rows from the HR_Deduct_Execute call on the database context, turns them into
 * a DataTable and shows a filtered copy in DeductionsGrid. The unfiltered table is kept in
 * _originalDataTable: every filter run starts from it, and both exports pass it to
 * ReportExportService. The host should call SetGlobalLoadingService, if it wants a loading
 * overlay, before InitializeControlAsync; that method restores the column layout, then runs the
 * query. Search text is applied when the search box loses focus or filters are cleared, and the
 * _isFiltering flag stops filter runs from overlapping. Column layout is saved on Unloaded and
 * again on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using ClosedXML.Excel;
using Boost.App.Core.Data;
using Boost.App.Core.Services;
using Boost.App.UI.Windows;

namespace Boost.App.Reports
{
    public sealed partial class HrDeductControl : UserControl, IReportControl
    {
        /// <summary>
        /// Key under which the grid's column order and widths are loaded and saved through
        /// UserSettingsManager.
        /// </summary>
        private const string SettingsIdentifier = "HrDeduct/DeductionsGrid";

        private readonly BoostDbContext _boostDbContext;
        private readonly UserSettingsManager _settingsManager = new();
        private readonly ReportExportService _exportService;

        /// <summary>
        /// Unfiltered result table. It is set only when the query returns at least one row, and it
        /// is never modified by filtering.
        /// </summary>
        private DataTable _originalDataTable;
        /// <summary>
        /// Table currently bound to the grid. It is replaced on each filter run.
        /// </summary>
        private DataTable _filteredDataTable;
        private bool _disposed;
        /// <summary>
        /// Last trimmed search text that was filtered on. LostFocus compares against it so that
        /// unchanged text does not start another filter run.
        /// </summary>
        private string _previousSearchText = "";

        /// <summary>
        /// Optional; every use is null-conditional, so without SetGlobalLoadingService the report
        /// simply runs with no overlay.
        /// </summary>
        private ILoadingService _globalLoadingService;
        /// <summary>
        /// Re-entrancy guard, set and cleared only through SetFilteringState while ApplyFilters
        /// runs.
        /// </summary>
        private bool _isFiltering = false;

        public HrDeductControl(BoostDbContext boostDbContext)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _exportService = new ReportExportService();

            InitializeComponent();
            // Lets the XAML bindings resolve against this control's own members.
            DataContext = this;

            // The handlers added here are removed again in UnsubscribeFromEvents during Dispose.
            InitializeEventHandlers();
        }

        #region Public Methods

        /// <summary>
        /// Runs in this order: tab order, saved column layout, seed the search baseline, then the
        /// query. Errors are shown in a warning box and are not rethrown. The overlay is reset on
        /// every path.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Initializing HR deductions report...");
                ConfigureTabOrder();
                LoadColumnSettings();

                // Seeds the baseline before any data arrives, so leaving the search box without
                // editing it does not trigger a refilter.
                _previousSearchText = SearchTextBox.Text.Trim();

                await ExecuteReportAsync();
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show(
                    $"Error initializing HR Deductions report: {ex.Message}",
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

        #endregion

        #region Initialization

        /// <summary>
        /// Gives the search box, Clear, Export and Raw Export tab indices 0, 1, 2 and 3. The last
        /// index is assigned without a post-increment.
        /// </summary>
        private void ConfigureTabOrder()
        {
            int tabIndex = 0;
            SearchTextBox.TabIndex = tabIndex++;
            ClearFiltersButton.TabIndex = tabIndex++;
            ExportButton.TabIndex = tabIndex++;
            ExportRawButton.TabIndex = tabIndex;
        }

        private void InitializeEventHandlers()
        {
            Unloaded += HrDeductControl_Unloaded;
            DeductionsGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;

            SearchTextBox.LostFocus += FilterTextBox_LostFocus;
            SearchTextBox.KeyDown += FilterTextBox_KeyDown;
        }

        /// <summary>
        /// Matches saved entries to grid columns by header text, taking the first saved entry when
        /// headers repeat. Columns with no saved entry keep their XAML defaults. Every matched
        /// column is made visible whatever its saved state. Any exception is swallowed, so a bad or
        /// unreadable settings entry leaves the default layout.
        /// </summary>
        private void LoadColumnSettings()
        {
            try
            {
                var settings = _settingsManager.LoadDataGridSettings(SettingsIdentifier);
                if (settings == null || settings.Count == 0) return;

                foreach (var column in DeductionsGrid.Columns)
                {
                    var header = column.Header?.ToString() ?? string.Empty;
                    var colSetting = settings.FirstOrDefault(s => s.Header == header);
                    if (colSetting != null)
                    {
                        column.DisplayIndex = colSetting.DisplayIndex;
                        Boost.App.UI.Components.DataGridColumnLayout.RestoreWidth(column, colSetting);
                        column.Visibility = Visibility.Visible;
                    }
                }
                // Runs after all widths are restored, so the minimum header widths are applied to
                // the final layout.
                Boost.App.UI.Components.DataGridHeaderMinWidth.Apply(DeductionsGrid);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores one entry per column, keyed by header text, with IsVisible always true. Save
        /// errors are swallowed, so closing the report never fails because of layout persistence.
        /// </summary>
        private void SaveColumnSettings()
        {
            try
            {
                var settings = DeductionsGrid.Columns.Select(column => new DataGridColumnSettings
                {
                    Header = column.Header?.ToString() ?? string.Empty,
                    IsVisible = true,
                    DisplayIndex = column.DisplayIndex,
                    Width = Boost.App.UI.Components.DataGridColumnLayout.SavedWidth(column),
                    UserSized = Boost.App.UI.Components.DataGridColumnLayout.GetUserSized(column)
                }).ToList();

                _settingsManager.SaveDataGridSettings(SettingsIdentifier, settings);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Event Handlers - Page Lifecycle

        /// <summary>
        /// Saves and flushes the layout when the control leaves the visual tree. Dispose repeats
        /// the same two calls, so the layout can be written twice.
        /// </summary>
        private void HrDeductControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveColumnSettings();
            _settingsManager.SaveImmediately();
        }

        /// <summary>
        /// Opens the connection only if it is not already open. On ObjectDisposedException it shows
        /// its own message and rethrows. The rethrow passes through ExecuteReportAsync to
        /// InitializeControlAsync, which then shows a second warning.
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
                BoostMessageBox.Show(
                    "There was an issue with the database connection. Please restart the application.",
                    "Database Connection Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
                throw;
            }
        }

        #endregion

        #region Report Execution

        /// <summary>
        /// Fetches the data, then either keeps a copy and filters it, or shows the no-results path.
        /// When no rows come back, _originalDataTable keeps its earlier value, which is null on the
        /// first run. Exceptions reset the overlay and are rethrown for the caller to report.
        /// </summary>
        private async Task ExecuteReportAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Fetching HR deductions data...");

                await EnsureDatabaseConnectionIsOpen();
                var results = await ExecuteReportQueryAsync();

                if (results != null && results.Rows.Count > 0)
                {
                    _globalLoadingService?.ShowLoading("Processing results...");

                    // Copy keeps the stored table separate from the table built by the query.
                    _originalDataTable = results.Copy();
                    ResultsContainer.Visibility = Visibility.Visible;

                    // Binds the grid through a filter pass, which uses the current search text,
                    // before the empty-state and export-button states are computed.
                    await ApplyFilters();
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
        /// Builds the DataTable on a thread pool thread. The columns come from the keys of the
        /// first result row, and each column's type is the runtime type of that row's value; a null
        /// value gives typeof(object). Example: a first row {WorkerID=5, LastName=null} gives
        /// columns WorkerID:Int32 and LastName:Object. Rows that are not IDictionary&lt;string,
        /// object&gt; are skipped. If the first row is not one, the table stays empty. A later row
        /// with a key the first row lacks makes the row indexer throw, which surfaces as "Database
        /// query failed".
        /// </summary>
        private async Task<DataTable> ExecuteReportQueryAsync()
        {
            try
            {
                // Execute the stored procedure using Entity Framework Core
                var results = await _boostDbContext.HR_Deduct_Execute();

                // Convert the result list to `DataTable`
                var dataTable = await Task.Run(() =>
                {
                    var table = new DataTable();

                    if (results.Count > 0)
                    {
                        // Try to cast the first object to IDictionary<string, object>
                        if (results[0] is IDictionary<string, object> firstObj)
                        {
                            // Add columns from the first row
                            foreach (var kvp in firstObj)
                            {
                                var value = kvp.Value;
                                var type = value?.GetType() ?? typeof(object);
                                // DataColumn cannot hold Nullable<T>, so the underlying type is
                                // used, and missing values are stored as DBNull instead.
                                table.Columns.Add(kvp.Key, Nullable.GetUnderlyingType(type) ?? type);
                            }

                            // Add rows
                            foreach (var item in results)
                            {
                                if (item is IDictionary<string, object> expando)
                                {
                                    var row = table.NewRow();
                                    foreach (var kvp in expando)
                                    {
                                        // DataRow cells need DBNull.Value rather than null to
                                        // represent a missing value.
                                        row[kvp.Key] = kvp.Value ?? DBNull.Value;
                                    }
                                    table.Rows.Add(row);
                                }
                            }
                        }
                    }

                    return table;
                });

                return dataTable;
            }
            catch (Exception queryEx)
            {
                // If error is specifically "No data found", return empty DataTable
                if (queryEx.Message.Contains("No data found") || queryEx.Message.Contains("No records found"))
                {
                    return new DataTable();
                }
                throw new Exception($"Database query failed: {queryEx.Message}", queryEx);
            }
        }
        #endregion

        #region Filtering

        /// <summary>
        /// Mouse.OverrideCursor shows the wait cursor across the whole application, not just this
        /// control. Disabling the search box and Clear button blocks new filter requests from the
        /// UI while one is running.
        /// </summary>
        private void SetFilteringState(bool isFiltering)
        {
            _isFiltering = isFiltering;

            if (isFiltering)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SearchTextBox.IsEnabled = false;
                ClearFiltersButton.IsEnabled = false;
            }
            else
            {
                Mouse.OverrideCursor = null;
                SearchTextBox.IsEnabled = true;
                ClearFiltersButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns at once when there is no data, or when a run is already in progress. A request
        /// that arrives during a run is dropped, not queued. The filtering itself runs on a thread
        /// pool thread against _originalDataTable and always produces a new table, so the original
        /// is never changed. The result is bound on the dispatcher, and errors are shown in a
        /// "Filter Error" box.
        /// </summary>
        private async Task ApplyFilters()
        {
            if (_originalDataTable == null)
                return;

            if (_isFiltering)
                return;

            try
            {
                SetFilteringState(true);

                var searchText = SearchTextBox.Text.Trim();
                var filterExpression = BuildFilterExpression(searchText);

                await Task.Delay(50);

                DataTable filteredTable = null;

                await Task.Run(() =>
                {
                    if (string.IsNullOrEmpty(filterExpression))
                    {
                        // An empty expression means no filter, so the full table is copied.
                        filteredTable = _originalDataTable.Copy();
                    }
                    else
                    {
                        var filteredRows = _originalDataTable.Select(filterExpression);
                        // Clone copies only the schema, and ImportRow then copies the values of
                        // each matching row into it.
                        filteredTable = _originalDataTable.Clone();

                        foreach (var row in filteredRows)
                        {
                            filteredTable.ImportRow(row);
                        }
                    }
                });

                await Dispatcher.InvokeAsync(() =>
                {
                    _filteredDataTable = filteredTable;
                    // The grid is bound to the table's DefaultView, so user sorting acts on that
                    // view and leaves the table unchanged.
                    DeductionsGrid.ItemsSource = _filteredDataTable?.DefaultView;
                    UpdateAllEmptyStates();
                });

                await Task.Delay(50);
            }
            catch (Exception ex)
            {
                SetFilteringState(false);
                BoostMessageBox.Show(
                    $"Error applying filters: {ex.Message}",
                    "Filter Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
            finally
            {
                SetFilteringState(false);
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for synchronous event handlers. Despite its name it returns void
        /// and discards the task.
        /// </summary>
        private void ApplyFiltersAsync()
        {
            _ = ApplyFiltersSafelyAsync();
        }

        /// <summary>
        /// Shows any exception that escapes ApplyFilters in a warning box on the UI dispatcher.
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
                    BoostMessageBox.Show(
                        $"Filter error: {ex.Message}",
                        "Filter Error",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK);
                });
            }
        }

        /// <summary>
        /// Empty input joins an empty list into "", which ApplyFilters treats as "no filter".
        /// Otherwise it builds one substring clause over LastName, FirstName and WorkerID. Single
        /// quotes are doubled, so O'Neil becomes LIKE '%O''Neil%'. If any of these columns is
        /// missing from the table, Select throws and the error is reported as a filter error.
        /// </summary>
        private static string BuildFilterExpression(string searchText)
        {
            var filterParts = new List<string>();

            if (string.IsNullOrEmpty(searchText))
                return string.Join(" AND ", filterParts);

            // General search (workerID, name columns)
            var escapedSearch = searchText.Replace("'", "''");

            // CONVERT turns the numeric WorkerID into a string so that LIKE can match on it. The
            // text 12 matches WorkerID 3125.
            filterParts.Add($"(LastName LIKE '%{escapedSearch}%' OR " +
                            $"FirstName LIKE '%{escapedSearch}%' OR " +
                            $"CONVERT(WorkerID, 'System.String') LIKE '%{escapedSearch}%')");

            return string.Join(" AND ", filterParts);
        }

        #endregion

        #region UI State Management

        /// <summary>
        /// Clears and hides the results and resets the overlay before the modal box opens. After
        /// the user dismisses it, the control navigates back without confirmation, but only when it
        /// is hosted in MainWindowContainer.
        /// </summary>
        private void ShowNoResults()
        {
            ClearDataGrid();
            ResultsContainer.Visibility = Visibility.Collapsed;

            _globalLoadingService?.Reset();

            BoostMessageBox.Show(
                "No employee personal deduction records were found.",
                "No Results Found",
                BoostMessageBoxType.Information,
                BoostMessageBoxButtons.OK,
                owner: Window.GetWindow(this));

            // Redirect back to prior window
            if (Window.GetWindow(this) is Boost.App.UI.Windows.MainWindowContainer main)
            {
                main.NavigateBack(skipConfirmation: true);
            }
        }

        private void UpdateAllEmptyStates()
        {
            UpdateDeductionsEmptyState();
            UpdateExportButtonStates();
        }

        private void UpdateDeductionsEmptyState()
        {
            // Counts the grid's items, meaning the filtered view. A search that matches nothing
            // therefore shows NoDataMessage, while the export buttons stay enabled because they
            // check the unfiltered table.
            var hasData = DeductionsGrid?.Items?.Count > 0;
            if (DeductionsGrid != null)
                DeductionsGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            if (NoDataMessage != null)
                NoDataMessage.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateExportButtonStates()
        {
            bool hasData = _originalDataTable?.Rows.Count > 0;

            if (ExportButton != null)
                ExportButton.IsEnabled = hasData;

            if (ExportRawButton != null)
                ExportRawButton.IsEnabled = hasData;
        }

        private void ClearDataGrid()
        {
            DeductionsGrid.ItemsSource = null;
        }

        #endregion

        #region Event Handlers - Filtering

        /// <summary>
        /// Losing focus is how typed text reaches the filter. It only triggers when the trimmed
        /// text differs from the last applied text; "smith " after "smith" does nothing.
        /// </summary>
        private void FilterTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isFiltering) return;

            var currentText = SearchTextBox.Text.Trim();
            if (currentText == _previousSearchText) return;

            _previousSearchText = currentText;
            ApplyFiltersAsync();
        }

        /// <summary>
        /// Enter and Tab move focus to the grid, and the resulting LostFocus is what applies the
        /// search. Only Enter is marked handled; Tab is left unhandled.
        /// </summary>
        private void FilterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (_isFiltering) return;

            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                MoveFocusToDataGrid();

                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Resets the stored baseline along with the text, so a later LostFocus on the empty box
        /// does not refilter a second time. It also drops any grid sorting before refiltering.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = "";
            _previousSearchText = "";

            DeductionsGrid.Items.SortDescriptions.Clear();
            ApplyFiltersAsync();
        }

        #endregion

        #region Event Handlers - User Interface

        /// <summary>
        /// Only while results are shown, a click on the control moves focus to the grid, which also
        /// commits pending search text through LostFocus, and clears the grid selection.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ResultsContainer.Visibility != Visibility.Visible) return;

            MoveFocusToDataGrid();
            DeductionsGrid?.UnselectAll();
        }

        private void MoveFocusToDataGrid()
        {
            try
            {
                DeductionsGrid?.Focus();
            }
            catch
            {
                // Ignore focus errors
            }
        }

        /// <summary>
        /// These navigation keys are marked handled in the preview phase, so the grid never acts on
        /// them.
        /// </summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or
                         Key.PageUp or Key.PageDown or Key.Home or Key.End)
            {
                e.Handled = true;
            }
        }

        #endregion

        #region Export

        /// <summary>
        /// Asks for an .xlsx path, defaulting to the Desktop with a date-stamped name. It writes
        /// the workbook on a background thread, then opens the file and confirms. Cancelling the
        /// dialog exits with no export. Any error resets the overlay and shows a warning.
        /// </summary>
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_originalDataTable?.Rows.Count == 0)
                {
                    BoostMessageBox.Show(
                        "There is no data to export.",
                        "Export Error",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK);
                    return;
                }

                var formattedDate = FormatDateForFileName();

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    FileName = $"HR Deductions Report {formattedDate}",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");
                await ExportToExcelAsync(saveFileDialog.FileName);
                _globalLoadingService?.Reset();

                // UseShellExecute lets the operating system open the file with the application
                // associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName)
                {
                    UseShellExecute = true
                });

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
                    $"An error occurred during export: {ex.Message}",
                    "Export Error",
                    BoostMessageBoxType.Warning,
                    BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Writes a "Parameters" sheet with the title in B1 and the generation time in B3, inside a
        /// bordered A1:B3. It then writes a "Deductions" sheet from A1, using the HR deduction
        /// column configuration and the unfiltered table. The workbook is disposed once SaveAs
        /// returns.
        /// </summary>
        private async Task ExportToExcelAsync(string fileName)
        {
            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();

                // --- Parameters Worksheet ---
                var parametersSheet = workbook.Worksheets.Add("Parameters");

                // Title
                parametersSheet.Cell(1, 2).Value = "HR Deductions Report";
                parametersSheet.Cell(1, 2).Style.Font.Bold = true;
                parametersSheet.Cell(1, 2).Style.Font.FontSize = 16;

                // Generated Timestamp
                parametersSheet.Cell(3, 1).Value = "Report Generated:";
                parametersSheet.Cell(3, 1).Style.Font.Bold = true;
                parametersSheet.Cell(3, 2).Value = ExportDates.DateAndTime(DateTime.Now);

                // Add borders
                parametersSheet.Range(1, 1, 3, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

                // Auto-fit columns
                parametersSheet.Columns().AdjustToContents();

                // --- Deductions Worksheet ---
                var deductionsSheet = workbook.Worksheets.Add("Deductions");

                // Get column configuration for formatting
                var columnConfig = ReportColumnConfigurations.GetHrDeductColumnConfiguration("DeductionsGrid");

                _exportService.ExportDataGridToWorksheet(
                    DeductionsGrid,
                    deductionsSheet,
                    columnConfig,
                    _originalDataTable,
                    startRow: 1,
                    startColumn: 1);

                workbook.SaveAs(fileName);
            });
        }

        /// <summary>
        /// Same flow as the Excel export, but produces a date-stamped .csv through
        /// ExportUnifiedDataGridToCsvAsync from the unfiltered table.
        /// </summary>
        private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_originalDataTable?.Rows.Count == 0)
                {
                    BoostMessageBox.Show(
                        "There is no data to export.",
                        "Export Error",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK);
                    return;
                }

                var formattedDate = FormatDateForFileName();
                var defaultFileName = $"HR Deductions {formattedDate}.csv";

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    DefaultExt = "csv",
                    FileName = defaultFileName,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                await _exportService.ExportUnifiedDataGridToCsvAsync(
                    DeductionsGrid,
                    saveFileDialog.FileName,
                    _originalDataTable
                );

                _globalLoadingService?.Reset();

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName)
                {
                    UseShellExecute = true
                });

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
        /// Shared by both exports so that their default file names use the same date format.
        /// </summary>
        private static string FormatDateForFileName()
        {
            return ExportFileNames.Date(DateTime.Now);
        }

        #endregion

        #region Resource Cleanup

        /// <summary>
        /// Idempotent through _disposed. The layout is saved before events are unsubscribed and
        /// tables released. The finalizer path (disposing false) touches no managed or UI objects
        /// and only sets the flag.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                SaveColumnSettings();
                _settingsManager.SaveImmediately();
                UnsubscribeFromEvents();
                DisposeDataTables();
                ClearDataGrid();
            }

            _disposed = true;
        }

        private void UnsubscribeFromEvents()
        {
            Unloaded -= HrDeductControl_Unloaded;
            DeductionsGrid.PreviewKeyDown -= DataGrid_PreviewKeyDown;

            SearchTextBox.LostFocus -= FilterTextBox_LostFocus;
            SearchTextBox.KeyDown -= FilterTextBox_KeyDown;
        }

        /// <summary>
        /// Nulling the fields makes any later ApplyFilters return immediately instead of using
        /// disposed tables.
        /// </summary>
        private void DisposeDataTables()
        {
            _originalDataTable?.Dispose();
            _filteredDataTable?.Dispose();

            _originalDataTable = null;
            _filteredDataTable = null;
        }

        ~HrDeductControl()
        {
            Dispose(false);
        }

        #endregion
    }
}
