/*
 * Shows the inventory maintenance tool. Each load fetches the run history and asks the runner
 * whether a stocktake blocks a run, then fills the last-run text, the history grid and the block
 * notice. A run and an export cannot overlap: two flags track them, and UpdateEnabledState turns
 * those flags into the enabled state of the button and the grid. While a run is in progress,
 * LeaveBlockedReason also stops the user from leaving the control. After every run, whether it
 * succeeded or failed, the view reloads, and a version counter lets only the newest load write to
 * the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.Reports;
using Boost.App.Tools.InventoryMaintenance;
using Boost.App.UI.Windows;

namespace Boost.App.Tools
{
    public sealed partial class InventoryMaintenanceControl : UserControl, IReportControl
    {
        private readonly IInventoryMaintenanceService _service;
        private readonly InventoryMaintenanceRunner _runner;
        private ILoadingService? _globalLoadingService;
        /// <summary>
        /// Starts true so the Run button stays disabled until the first load has confirmed the
        /// stocktake state.
        /// </summary>
        private bool _isBlocked = true;
        private bool _isRunning;
        private bool _isExporting;
        private bool _isDisposed;
        /// <summary>
        /// Incremented by each LoadAsync call so that a slower, older load can recognise it has
        /// been superseded and discard its results.
        /// </summary>
        private int _loadVersion;

        public InventoryMaintenanceControl(IInventoryMaintenanceService service, InventoryMaintenanceRunner runner)
        {
            _service = service;
            _runner = runner;
            InitializeComponent();
        }

        public string? LeaveBlockedReason
            => _isRunning ? "Inventory maintenance is running." : null;

        public Task InitializeControlAsync()
            => LoadAsync();

        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        /// <summary>
        /// Only sets a flag. A load still awaiting the service checks it afterwards and skips
        /// touching controls that have gone.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
        }

        private async Task LoadAsync()
        {
            int version = ++_loadVersion;

            // These defaults stand in when the history call throws, so the rest of the load can
            // still show the block state.
            MaintenanceRunInfo? last = null;
            IReadOnlyList<MaintenanceRunInfo> history = Array.Empty<MaintenanceRunInfo>();
            bool historyFailed = false;

            try
            {
                history = await _service.GetRunHistoryAsync();
                // Takes the first applied run in the order the service returns; a null result is
                // passed on to LastRun unchanged.
                last = history.FirstOrDefault(r => r.Status == MaintenanceRunStatus.Applied);
            }
            catch (Exception ex)
            {
                historyFailed = true;
                AppLog.Error("Could not load the inventory maintenance run history", ex);
            }

            StocktakeBlock block;

            try
            {
                block = await _runner.GetBlockAsync();
            }
            catch (Exception)
            {
                // A failed stocktake check becomes a block with an explanatory message instead of
                // an exception, so the load still completes and shows that message.
                block = new StocktakeBlock("Boost couldn't confirm that no stocktake is in progress. Try again.");
            }

            // Example: an initial load takes version 1 and a reload after a run takes version 2.
            // If the first finishes last, 1 no longer equals 2 and it returns without overwriting
            // newer data.
            if (_isDisposed || version != _loadVersion)
            {
                return;
            }

            LastRunText.Text = InventoryMaintenanceText.LastRun(last);

            HistoryGrid.ItemsSource = history.Select(r => new RunRow(r)).ToList();
            HistoryGrid.Visibility = historyFailed ? Visibility.Collapsed : Visibility.Visible;
            HistoryError.Visibility = historyFailed ? Visibility.Visible : Visibility.Collapsed;

            _isBlocked = block.IsBlocked;
            BlockNoticeText.Text = block.Reason ?? string.Empty;
            BlockNotice.Visibility = block.IsBlocked ? Visibility.Visible : Visibility.Collapsed;

            // Called last so the button reflects the block state just loaded, combined with the
            // current run and export flags.
            UpdateEnabledState();
        }

        private void UpdateEnabledState()
        {
            RunButton.IsEnabled = !_isBlocked && !_isRunning && !_isExporting;
            // The grid is disabled during either operation so that its per-row Export buttons
            // cannot start a second task.
            HistoryGrid.IsEnabled = !_isRunning && !_isExporting;
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click arriving while a run or an export is already active.
            if (_isRunning || _isExporting)
            {
                return;
            }

            _isRunning = true;
            UpdateEnabledState();

            // The exception is kept rather than handled in the catch so that the running flag is
            // cleared and the button re-enabled before the error box appears.
            Exception? failure = null;

            try
            {
                InventoryMaintenanceDialogs dialogs = new InventoryMaintenanceDialogs(Window.GetWindow(this), _globalLoadingService, _service);
                await _runner.RunAsync(dialogs);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            _isRunning = false;
            UpdateEnabledState();

            if (failure != null)
            {
                // Clears any loading overlay the failed run left open, so it does not sit over the
                // error message.
                _globalLoadingService?.Reset();

                BoostMessageBox.Show(
                    InventoryMaintenanceText.Failed(failure.Message),
                    "Inventory Maintenance",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    Window.GetWindow(this));
            }

            // Reloads after success or failure so the history and block notice show the outcome of
            // the run.
            await LoadAsync();
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isExporting || _isRunning)
            {
                return;
            }

            // The button lives in a grid row, so its DataContext is that row's RunRow; only rows
            // whose run was applied can export.
            if (sender is not FrameworkElement element || element.DataContext is not RunRow row || !row.CanExport)
            {
                return;
            }

            _isExporting = true;
            UpdateEnabledState();

            try
            {
                await ExportAsync(row);
            }
            finally
            {
                _isExporting = false;
                UpdateEnabledState();
            }
        }

        /// <summary>
        /// Fetches the run detail under a wait cursor, asks for a file name based on the run's
        /// start time, then saves on a worker thread. Every failure is reported through
        /// ShowExportError and ends the export.
        /// </summary>
        private async Task ExportAsync(RunRow row)
        {
            InventoryMaintenanceDialogs dialogs = new InventoryMaintenanceDialogs(Window.GetWindow(this), _globalLoadingService, _service);

            MaintenanceRunDetail detail;

            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                detail = await _service.GetRunDetailAsync(row.Run.RunId);
            }
            catch (Exception ex)
            {
                // The cursor is cleared before each dialog so the wait cursor is not shown over
                // the message.
                Mouse.OverrideCursor = null;
                dialogs.ShowExportError(ex.Message);
                return;
            }

            Mouse.OverrideCursor = null;

            string? path;

            try
            {
                path = dialogs.PickExportPath(InventoryMaintenanceExporter.DefaultFileName(row.Run.StartedAt));
            }
            catch (Exception ex)
            {
                dialogs.ShowExportError(ex.Message);
                return;
            }

            // A null path ends the export without any message.
            if (path == null)
            {
                return;
            }

            string? error = null;

            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Saving runs on the thread pool so the UI stays responsive while the file is
                // written.
                await Task.Run(() => InventoryMaintenanceExporter.Save(detail, path));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            Mouse.OverrideCursor = null;

            if (error != null)
            {
                dialogs.ShowExportError(error);
            }
        }

        private sealed class RunRow
        {
            public RunRow(MaintenanceRunInfo run)
            {
                Run = run;
            }

            public MaintenanceRunInfo Run { get; }

            public string Date
                => Run.StartedAt.ToString("d MMM yyyy, h:mm tt", CultureInfo.InvariantCulture);

            public string RunBy
                => InventoryMaintenanceText.UserDisplayName(Run.WindowsUser);

            public string RunByFull
                => Run.WindowsUser;

            public string Status
                => InventoryMaintenanceText.StatusLabel(Run.Status);

            public int RollsCorrected => Run.RollsChanged;
            public int ItemsCorrected => Run.ItemsChanged;
            public int ForReview => Run.ReviewCount;
            public int Skipped => Run.SkippedCount;

            public string Error
                => InventoryMaintenanceText.HistoryError(Run);

            public bool CanExport
                => Run.Status == MaintenanceRunStatus.Applied;
        }
    }
}
