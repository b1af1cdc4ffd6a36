/*
 * Final wizard step: on arrival it shows a read-only summary of the shared InstallerConfig, and
 * StartInstallation swaps that summary for a live log and runs an InstallOrchestrator. Logger
 * entries and orchestrator progress are queued onto the UI thread through the Dispatcher before
 * any control is touched. Success and failure each end in their own banner, progress colour and
 * log path display. InstallStarted and InstallFinished bracket one run, so the host can react, for
 * example by locking navigation.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Boost.Installer.Models;
using Boost.Installer.Services;

namespace Boost.Installer.Pages
{
    public partial class InstallPage : System.Windows.Controls.UserControl, Interfaces.IInstallerPage
    {
        private readonly InstallerConfig _config;
        /// <summary>
        /// Set before the first await and never cleared, so the page runs at most one installation,
        /// even on repeated calls.
        /// </summary>
        private bool _installStarted;

        public InstallPage(InstallerConfig config)
        {
            _config = config;
            InitializeComponent();
        }

        public event EventHandler? ValidationChanged;

        public void OnNavigatedTo()
        {
            InstallDirValue.Text = _config.InstallDirectory;
            DeploymentNameValue.Text = _config.DeploymentName;
            CompanyNameValue.Text = _config.CompanyName;
            SqlServerValue.Text = _config.SqlServerName;
            ZenlavoDbValue.Text = _config.ZenlavoDbName;
            BoostDbValue.Text = _config.BoostDbName;
            SqlLoginValue.Text = _config.BoostLoginName;
            CreateShortcutValue.Text = _config.CreateShortcut ? "Yes" : "No";
            // The location label and value are hidden together when no shortcut is requested.
            ShortcutLocationLabel.Visibility = _config.CreateShortcut ? Visibility.Visible : Visibility.Collapsed;
            ShortcutLocationValue.Visibility = _config.CreateShortcut ? Visibility.Visible : Visibility.Collapsed;
            ShortcutLocationValue.Text = _config.ShortcutLocation;
        }

        /// <summary>
        /// The summary has no inputs, so this page never blocks navigation.
        /// </summary>
        public bool Validate() => true;

        public void OnNavigatedFrom()
        {
        }

        /// <summary>Raised when the installation starts.</summary>
        public event EventHandler? InstallStarted;

        /// <summary>Raised when the installation finishes, whether it succeeded or failed.</summary>
        public event EventHandler? InstallFinished;

        /// <summary>
        /// Callers cannot await this async void method; they learn of completion through
        /// InstallFinished, which is raised whether the run succeeds or fails.
        /// </summary>
        public async void StartInstallation()
        {
            if (_installStarted) return;
            _installStarted = true;

            InstallStarted?.Invoke(this, EventArgs.Empty);

            StepLabel.Visibility = Visibility.Collapsed;
            PageHeader.Visibility = Visibility.Collapsed;
            SummaryTable.Visibility = Visibility.Collapsed;
            LogSection.Visibility = Visibility.Visible;

            var logger = new InstallLogger();
            // BeginInvoke queues the append on the UI thread instead of blocking whichever thread
            // raised the entry.
            logger.EntryAdded += entry => Dispatcher.BeginInvoke(() => AppendLogEntry(entry));
            logger.Info("Starting installation...");

            var orchestrator = new InstallOrchestrator(_config, logger);
            // At 100 or more the label reads "Complete" and turns green; below that, 42 shows
            // "Installing... 42%".
            orchestrator.ProgressChanged += pct => Dispatcher.BeginInvoke(() =>
            {
                ProgressBar.Value = pct;
                ProgressLabel.Text = pct >= 100 ? "Complete" : $"Installing... {pct}%";
                if (pct >= 100)
                {
                    // Switch to green on completion
                    ProgressBarFill.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    ProgressLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                }
            });

            try
            {
                await orchestrator.RunAsync();
                // This path only displays the install.log location; unlike the failure path,
                // nothing here writes the file.
                SuccessBanner.Visibility = Visibility.Visible;
                // Show log file path
                LogFilePath.Text = System.IO.Path.Combine(_config.InstallDirectory, "install.log");
                LogFilePathPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Logged so the failure also appears in the on-screen log and in the saved file.
                logger.Error($"Installation failed: {ex.Message}");
                // Switch to red on failure
                ProgressBarFill.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                ProgressLabel.Text = "Failed";
                ProgressLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
                FailureBanner.Visibility = Visibility.Visible;
                FailureMessage.Text = ex.Message;
                // Save log for troubleshooting even on failure
                try
                {
                    var logPath = System.IO.Path.Combine(_config.InstallDirectory, "install.log");
                    logger.WriteToFile(logPath);
                    LogFilePath.Text = logPath;
                    LogFilePathPanel.Visibility = Visibility.Visible;
                }
                catch { }
            }

            // Reached after both outcomes, because the catch above handles every exception from
            // the run.
            InstallFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Renders one entry as a paragraph of a gray timestamp plus the message in its level
        /// colour, appends it and scrolls to the newest line; an unlisted level falls back to the
        /// default gray.
        /// </summary>
        private void AppendLogEntry(LogEntry entry)
        {
            var color = entry.Level switch
            {
                LogLevel.Info => System.Windows.Media.Color.FromRgb(147, 197, 253),    // blue
                LogLevel.Success => System.Windows.Media.Color.FromRgb(110, 231, 183), // green
                LogLevel.Warning => System.Windows.Media.Color.FromRgb(252, 211, 77),  // yellow
                LogLevel.Error => System.Windows.Media.Color.FromRgb(252, 165, 165),   // red
                LogLevel.Detail => System.Windows.Media.Color.FromRgb(107, 114, 128),  // gray
                _ => System.Windows.Media.Color.FromRgb(209, 213, 219)                 // default gray
            };

            var paragraph = new Paragraph
            {
                Margin = new Thickness(0),
                LineHeight = 1.0
            };

            // Timestamp (dim gray)
            paragraph.Inlines.Add(new Run($"{entry.Timestamp:HH:mm:ss}  ")
            {
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128))
            });

            // Actual log message with level color
            paragraph.Inlines.Add(new Run(entry.Message)
            {
                Foreground = new SolidColorBrush(color)
            });

            LogRichTextBox.Document.Blocks.Add(paragraph);
            LogRichTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Sizes the fill as a share of its parent's width, e.g. a 400-pixel grid at value 25 gives
        /// a 100-pixel fill.
        /// </summary>
        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var parentGrid = ProgressBarFill.Parent as Grid;
            // Skipped while the parent is not a Grid or has no laid-out width yet, since the width
            // would compute to zero.
            if (parentGrid is not null && parentGrid.ActualWidth > 0)
            {
                ProgressBarFill.Width = parentGrid.ActualWidth * (e.NewValue / 100.0);
            }
        }
    }
}
