using System.Windows.Controls;
using Boost.App.Reports.Components.ColumnFilter;
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Boost.App.Core.Data;
using Boost.App.UI.Windows;
using System.Windows;
using System.Data;
using Microsoft.Win32;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Xps.Packaging;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.Eventing.Reader;
using Boost.App.Reports.EnterpriseManager;
using Boost.App.UI.Controls;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Diagnostics;
using Boost.App.Core.Services;
using System.Windows.Threading;

namespace Boost.App.Reports
{
    /// <summary>
    /// Interaction logic for EnterpriseManagerControl.xaml
    /// </summary>
    public sealed partial class EnterpriseManagerControl : UserControl, IReportControl, IDisposable
    {
        private const string SettingsIdentifier = "EnterpriseManager/SecurityGrid";

        private readonly UserSettingsManager _settingsManager = new();

        private readonly BoostDbContext _boostDbContext;
        private ILoadingService? _globalLoadingService; // Reference to the global loading service
        private DataTable? _originalDataTable; // The full query result (source for the coordinator).

        private readonly ColumnFilterCoordinator _coordinator;
        private readonly ReportExportService _exportService;
        private readonly DispatcherTimer _searchDebounce;
        private bool _syncingUi;
        private bool _disposed;

        /// <summary>The maintained attribute columns.</summary>
        private static readonly string[] MaintainedColumns = { "Name", "BRARELIOJobTitle", "ZENLAVOTitle", "CostCentre" };

        private const string MissingAttributesFilterKey = "__MissingAttributes";
        private const string ModuleColumn = "Module";
        private const string RoleColumn = "Role";
        

        // Constructor
        public EnterpriseManagerControl(BoostDbContext boostDbContext)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _exportService = new ReportExportService();
            InitializeComponent();
            this.DataContext = this;

            // The coordinator owns the filter chips, the distinct lists, the compute
            // pipeline and the filtered table.
            _coordinator = new ColumnFilterCoordinator(SecurityGrid, FilterBar);

            // The synthetic "attributes not yet maintained" filter.
            _coordinator.AddSyntheticFilter(MissingAttributesFilterKey, "Missing maintained attributes",
                row => IsMissingMaintained(row) ? "Yes" : "No");

            _coordinator.FiltersChanged += OnFiltersChanged;
            _coordinator.ComputeFailed += OnComputeFailed;

            // Search box debounce: the search is applied once typing pauses.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDebounce.Tick += SearchDebounce_Tick;
        }

        /// <summary>
        /// Initializes the control: configures tab order, column-visibility and loads initial data.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Initializing Enterprise Manager security report...");
                
                // Setup tab order
                ConfigureTabOrder();
                
                // Initialize column visibility control
                InitializeColumnVisibility();

                // Load initial data - no filtering applied
                await ExecuteReportAsync();
            }
            catch (Exception ex)
            {
                // Reset is also called in finally, so it runs twice on failure. Resetting here
                // first clears the overlay before the modal message appears.
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error initializing Enterprise Manager security report: {ex.Message}", "Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
            finally
            {
                _globalLoadingService?.Reset();
            }
        }

        /// <summary>
        /// Sets the global loading service so the control can report progress to the shell.
        /// </summary>
        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        /// <summary>
        /// Releases grid subscriptions and per-control resources (idempotent).
        /// </summary>
        public void Dispose()
        {
            // This guard stops a second Dispose from unsubscribing, saving settings, or disposing
            // the coordinator a second time.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _searchDebounce.Stop();
            // The handlers are removed before the coordinator is disposed, so any late
            // FiltersChanged cannot touch controls that are being torn down.
            _coordinator.FiltersChanged -= OnFiltersChanged;
            _coordinator.ComputeFailed -= OnComputeFailed;
            _coordinator.Dispose();

            // Column visibility is saved before SaveImmediately, so that flush writes the latest
            // layout.
            SecurityColumnVisibilityControl.SaveSettings();
            SecurityColumnVisibilityControl.Cleanup();

            _settingsManager.SaveImmediately();

            // The same table is shared with the coordinator, which has already been disposed
            // above.
            _originalDataTable?.Dispose();
            _originalDataTable = null;
            SecurityGrid.ItemsSource = null;

            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Configures tab order for controls.
        /// </summary>
        private void ConfigureTabOrder()
        {
            int tabIndex = 0;
            SearchTextBox.TabIndex = tabIndex++;
            MissingOnlyCheckBox.TabIndex = tabIndex++;
            ClearFiltersButton.TabIndex = tabIndex++;
            MaintainAttributesButton.TabIndex = tabIndex++;
            ExportButton.TabIndex = tabIndex++;
            ExportRawButton.TabIndex = tabIndex;
        }

        /// <summary>
        /// Initializes the column visibility control.
        /// </summary>
        private void InitializeColumnVisibility()
        {
            SecurityColumnVisibilityControl.SetSettingsManager(_settingsManager);
            // This must run before the first SetSource, so saved column visibility is applied to
            // the grid before the rows appear.
            SecurityColumnVisibilityControl.Initialize(SecurityGrid, SettingsIdentifier, Array.Empty<string>());
        }

        /// <summary>
        /// True when at least one maintained attribute (Name, TIG job title, ZENLAVO title, cost
        /// centre) is blank.
        /// </summary>
        private static bool IsMissingMaintained(DataRow row)
        {
            foreach (string column in MaintainedColumns)
            {
                // A maintained column absent from the result is skipped rather than counted as
                // missing. If none of them exist, no row is ever flagged.
                if (!row.Table.Columns.Contains(column))
                {
                    continue;
                }

                object value = row[column];
                if (value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the Module column, derived from each row's role name.
        /// </summary>
        private static void AddModuleColumn(DataTable table)
        {
            table.Columns.Add(ModuleColumn, typeof(string));
            foreach (DataRow row in table.Rows)
            {
                object value = row[RoleColumn];
                row[ModuleColumn] = EmRoleModule.Extract(value == null || value is DBNull ? null : value.ToString());
            }
        }

        /// <summary>
        /// A copy of the table in which each blank maintained text value is replaced with a
        /// "not maintained" note.
        /// </summary>
        private static DataTable BuildDisplayTable(DataTable source)
        {
            // The copy leaves _originalDataTable and the coordinator's table unchanged, so
            // filtering and the CSV export still see the real blanks.
            DataTable clone = source.Copy();

            foreach (string column in MaintainedColumns)
            {
                // Only string columns take the note, since writing text into a typed column would
                // throw.
                if (!clone.Columns.Contains(column) || clone.Columns[column].DataType != typeof(string))
                {
                    continue;
                }

                foreach (DataRow row in clone.Rows)
                {
                    object value = row[column];
                    if (value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        // This note is for display and Excel only. IsMissingMaintained on the copy
                        // would now return false for this row.
                        row[column] = "— not maintained —";
                    }
                }
            }

            return clone;
        }

        private async Task EnsureDatabaseConnectionIsOpen()
        {
            try
            {
                // The connection is opened by hand only when it is not already open. EF Core then
                // keeps it open for later calls instead of opening and closing it per query.
                if (_boostDbContext.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                {
                    await _boostDbContext.Database.OpenConnectionAsync();
                }
            }
            catch (ObjectDisposedException)
            {
                // Show a message and rethrow
                BoostMessageBox.Show("There was an issue with the database connection. Please restart the application.", "Database Connection Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);

                // The rethrow sends the failure to the caller's catch. That caller shows a second
                // message, or, for InitializeControlAsync, its own error text.
                throw;
            }
            
        }

        // Executes the report
        // Fetches data and hands it to the coordinator, or shows the no-results state
        // Ensures the database connection is open before executing the query
        private async Task ExecuteReportAsync()
        {
            try
            {
                // Show loading message
                _globalLoadingService?.ShowLoading("Fetching Enterprise Manager security data...");
                
                // Ensure the database is opened
                await EnsureDatabaseConnectionIsOpen();
                
                // Fetch report data
                DataTable? dataTable = await ExecuteReportQueryAsync();

                // Handle empty results
                if (dataTable?.Rows is not { Count: > 0 })
                {
                    // ShowNoResults navigates back instead of showing the in-panel empty state.
                    // That state is used only when filters match no rows.
                    ShowNoResults();
                    return;
                }

                // Show progress while processing results
                _globalLoadingService?.ShowLoading("Processing results...");

                // Store the original data table
                _originalDataTable?.Dispose();
                _originalDataTable = dataTable;

                ResultsContainer.Visibility = Visibility.Visible;
                // The coordinator is handed the same instance that _originalDataTable holds, so
                // disposing either one affects both.
                _coordinator.SetSource(dataTable);

            }
            finally
            {
                // Reset loading UI
                _globalLoadingService?.Reset();
            }
        }

     
        // Helper method to execute the report query
        private async Task<DataTable?> ExecuteReportQueryAsync()
        {
            try
            {
                var results = await _boostDbContext.EM_Security_Execute();

                return await Task.Run(() =>
                {
                    var dataTable = new DataTable();
                    if (results.Count <= 0)
                    {
                        return dataTable;
                    }

                    if (results[0] is not IDictionary<string, object?> firstRow)
                    {
                        return dataTable;
                    }

                    // Create columns from dynamic properties
                    foreach (var property in firstRow)
                    {
                        // Column types come from the first row only. A null there gives a string
                        // column. A later row with a value of another type in that column can fail
                        // on assignment, and the caught exception is rethrown as "Database query
                        // failed".
                        var underlyingType = property.Value?.GetType() ?? typeof(string);
                        var nullableType = Nullable.GetUnderlyingType(underlyingType) ?? underlyingType;
                        dataTable.Columns.Add(property.Key, nullableType);
                    }

                    // Fill DataTable
                    foreach (var result in results)
                    {
                        if (result is not IDictionary<string, object?> rowProperties)
                        {
                            continue;
                        }
                        var row = dataTable.NewRow();

                        foreach (var property in rowProperties)
                        {
                            // Keys that the first row lacked have no column, so the indexer throws
                            // for them.
                            row[property.Key] = property.Value ?? DBNull.Value;
                        }

                        dataTable.Rows.Add(row);
                    }

                    // The Module column is added after the rows are filled, so it holds one
                    // derived value per row. It requires a Role column and throws if the query
                    // returns none.
                    AddModuleColumn(dataTable);
                    return dataTable;
                });
            }
            catch (Exception ex)
            {
                // The inner exception is kept so the original database error and its stack stay
                // available.
                throw new Exception($"Database query failed: {ex.Message}", ex);
            }
        }
        
       
        /// <summary>
        /// Shows the "no results" state and navigates back.
        /// </summary>
        private void ShowNoResults()
        {
            SecurityGrid.ItemsSource = null;
            ResultsContainer.Visibility = Visibility.Collapsed;

            // Reset the loading UI
            _globalLoadingService?.Reset();

            BoostMessageBox.Show("No Enterprise Manager security records were found.", "No Results Found",
                BoostMessageBoxType.Information, BoostMessageBoxButtons.OK, Window.GetWindow(this));

            if (Window.GetWindow(this) is MainWindowContainer mainWindow)
            {
                mainWindow.NavigateBack(true);
            }
        }

        /// <summary>
        /// Updates the row count, the filter checkbox state and the panel/empty-state visibility
        /// whenever the coordinator recomputes.
        /// </summary>
        private void OnFiltersChanged(object? sender, EventArgs e)
        {
            RowCountText.Text = $"Showing {_coordinator.MatchedRowCount:N0} of {_coordinator.TotalRowCount:N0} rows";

            // Raising _syncingUi while setting IsChecked stops MissingOnlyCheckBox_Changed from
            // calling SetFilter again, which would start another recompute from inside this
            // handler.
            _syncingUi = true;
            try
            {
                MissingOnlyCheckBox.IsChecked = _coordinator.HasActiveFilter(MissingAttributesFilterKey);
            }
            finally
            {
                _syncingUi = false;
            }

            bool hasData = _coordinator.MatchedRowCount > 0;
            SecurityGrid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            NoDataMessage.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;

            // Export is enabled by the full data, not by the filtered count. The Excel handler
            // checks FilteredTable separately and reports "no data" when it is empty.
            bool canExport = _originalDataTable?.Rows.Count > 0;
            ExportButton.IsEnabled = canExport;
            ExportRawButton.IsEnabled = canExport;
        }

        /// <summary>
        /// Surfaces a recompute failure instead of leaving the UI stuck on the busy overlay.
        /// </summary>
        private void OnComputeFailed(object? sender, Exception ex)
        {
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"The column filters could not be applied: {ex.Message}\n\nClear the filters and try again.",
                "Filter Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }

        #region Filtering APIs

        /// <summary>
        /// The search box is debounced so each keystroke no longer triggers a full filter pass.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting the timer on every keystroke means the search only applies 250 ms after
            // the last change.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void SearchDebounce_Tick(object? sender, EventArgs e)
        {
            // The timer is one-shot: it is stopped before the search is applied, so it does not
            // fire again every 250 ms.
            _searchDebounce.Stop();
            _coordinator.SearchText = SearchTextBox.Text;
        }

        /// <summary>
        /// Toggles the synthetic "attributes not yet maintained" filter through the coordinator,
        /// which keeps the column chips and the filtered table in step.
        /// </summary>
        private void MissingOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // A change made by OnFiltersChanged while it mirrors the coordinator's state is
            // ignored here, so only a user click changes the filter.
            if (_syncingUi)
            {
                return;
            }

            _coordinator.SetFilter(MissingAttributesFilterKey,
                MissingOnlyCheckBox.IsChecked == true ? new[] { "Yes" } : Array.Empty<string>());
        }

        /// <summary>
        /// Resets the search, the missing-attributes toggle and all column filters.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged and starts the debounce again. The Stop on the next
            // line cancels it, so the search is cleared once, right away.
            SearchTextBox.Text = string.Empty;
            _searchDebounce.Stop();
            _coordinator.SearchText = string.Empty;
            // ClearAll also removes the missing-attributes filter. The checkbox is then unchecked
            // through OnFiltersChanged.
            _coordinator.ClearAll();
        }

        /// <summary>
        /// Opens the user directory maintenance screen and re-runs the report when a change was saved.
        /// </summary>
        private async void MaintainAttributes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = App.GetService<EmUserDirectoryDialog>();
                dialog.Owner = Window.GetWindow(this);

                if (dialog.ShowDialog() == true)
                {
                    // A change was saved — the report reflects it once re-executed.
                    _globalLoadingService?.ShowLoading("Refreshing report...");
                    // ExecuteReportAsync resets the loading service in its own finally. The Reset
                    // after it only matters if that flow is changed.
                    await ExecuteReportAsync();
                    _globalLoadingService?.Reset();
                }
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"Error opening the attribute maintenance screen: {ex.Message}",
                    "Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Headers of the columns currently not visible in the grid,
        /// to be written as hidden columns on the Excel/CSV export.
        /// </summary>
        private string[] GetHiddenColumnHeaders() =>
            SecurityGrid.Columns
                .Where(c => c.Visibility != Visibility.Visible)
                .Select(c => c.Header?.ToString() ?? string.Empty)
                .Where(s => s.Length > 0)
                .ToArray();

        #endregion

        #region Export APIs

        // Exports the filtered data to Excel
        // Uses ReportExportService to handle the actual export logic
        // Also handles file saving and success/error messages
        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Excel exports only the rows that pass the current filters and search. CSV
                // exports every row of _originalDataTable.
                DataTable? result = _coordinator.FilteredTable;
                if (result?.Rows is not { Count: > 0 })
                {
                    BoostMessageBox.Show("There is no data to export.", "Export Error",
                        BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                    return;
                }

                string formattedDate = FormatDateForFileName();

                // Create and configure save file dialog
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    FileName = $"Enterprise Manager Security Report {formattedDate}",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                {
                    return;
                }

                // Show progress
                _globalLoadingService?.ShowLoading("Exporting to Excel...");

                // Missing values are flagged on a copy, so the filtered table stays intact.
                var exportTable = BuildDisplayTable(result);
                // The summary and hidden headers are read here on the UI thread. The worker below
                // should not query coordinator or grid state.
                string filterSummary = _coordinator.BuildFilterSummary();
                string[] hiddenColumns = GetHiddenColumnHeaders();

                // Write into file
                await Task.Run(() =>
                {
                    using var workbook = new XLWorkbook();

                    // Add a new sheet containing the filters applicable to the report
                    ReportExportService.ExportParametersToWorksheetWithFilters(workbook.Worksheets.Add("Parameters"),
                        "Enterprise Manager Security Report", filterSummary);

                    // Add the data sheet
                    var worksheet = workbook.Worksheets.Add("Security");
                    // The configuration key must match the settings identifier suffix
                    // "SecurityGrid" used for this grid.
                    var columnConfig = ReportColumnConfigurations.GetEnterpriseManagerColumnConfiguration("SecurityGrid");
                    // SecurityGrid is passed into code that runs on a thread-pool thread. Any read
                    // of its dependency properties inside the export service must tolerate that.
                    _exportService.ExportDataGridToWorksheet(SecurityGrid, worksheet, columnConfig, exportTable,
                        hiddenColumns, 1, 1, true);

                    // Save the workbook
                    workbook.SaveAs(saveFileDialog.FileName);
                });

                _globalLoadingService?.Reset();

                // Open the file
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });

                BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                    BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show($"An error occurred during export: {ex.Message}", "Export Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            }
        }

        // Exports the full data to CSV via the unified export path
        private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_originalDataTable?.Rows is null or { Count: 0 })
                {
                    BoostMessageBox.Show("There is no data to export.", "Export Error",
                        BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                    return;
                }

                string formattedDate = FormatDateForFileName();

                // Create and configure save file dialog
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    DefaultExt = "csv",
                    FileName = $"Enterprise Manager Security {formattedDate}.csv",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (saveFileDialog.ShowDialog() != true)
                {
                    return;
                }

                // Show progress
                _globalLoadingService?.ShowLoading("Exporting to CSV...");

                // Perform the export (live grid for visibility, original data for full coverage)
                await _exportService.ExportUnifiedDataGridToCsvAsync(
                    SecurityGrid, saveFileDialog.FileName, _originalDataTable!, GetHiddenColumnHeaders());

                _globalLoadingService?.Reset();

                // Open the file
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
        #endregion

        #region Helper Methods and Classes

        private static string FormatDateForFileName() =>
            ExportFileNames.Date(DateTime.Now);
        
        #endregion
    }
}
