/*
 * Applies percentage changes to two cost columns of a price-list CSV and writes the result back
 * over the same file. The user picks a file and enters two percentages. The update handler
 * validates those inputs, detects the file's encoding, checks the header for both columns and asks
 * for confirmation with the record count. UpdateCostsByPercentRules then rewrites the rows on a
 * worker thread, and the file is saved in the encoding it was read with. Every failure after
 * validation lands in a single catch that clears the loading overlay and re-enables the button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Boost.App.Core.Services;
using Boost.App.Reports;
using Boost.App.UI.Windows;
using Microsoft.Win32;

namespace Boost.App.Tools
{
    public sealed partial class UpdateCostsByPercentControl : UserControl, IReportControl
    {
        /// <summary>
        /// Exact header texts FindColumnIndex looks up in the first CSV line; they are also shown
        /// to the user when a column is missing.
        /// </summary>
        private const string RollItemServiceCostHeader = "Roll_Item_ServiceCost";
        private const string CutCostHeader = "CutCost(R)";

        private ILoadingService? _globalLoadingService;

        public UpdateCostsByPercentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// There is no data to fetch up front; all work starts from the Update button.
        /// </summary>
        public Task InitializeControlAsync()
        {
            return Task.CompletedTask;
        }

        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        /// <summary>
        /// Empty, because the control holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                Title = "Select Price List CSV"
            };

            // ShowDialog returns a nullable bool, so only an explicit true (the user chose a file)
            // fills the text box.
            if (dialog.ShowDialog() == true)
            {
                FilePathTextBox.Text = dialog.FileName;
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string filePath = FilePathTextBox.Text;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    BoostMessageBox.Show(
                        "Please select a CSV file.",
                        "Validation",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                if (!File.Exists(filePath))
                {
                    BoostMessageBox.Show(
                        "The selected file does not exist.",
                        "Validation",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                // Parsed with the invariant culture, so the dot is the decimal separator whatever
                // the user's locale. A negative value lowers costs.
                if (!decimal.TryParse(RollItemServicePctTextBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal rollPct))
                {
                    BoostMessageBox.Show(
                        "Please enter a valid number for Roll/Item/Service Cost %.",
                        "Validation",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                if (!decimal.TryParse(CutCostPctTextBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cutPct))
                {
                    BoostMessageBox.Show(
                        "Please enter a valid number for Cut Cost %.",
                        "Validation",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                // The encoding is detected from the raw bytes and reused for both reading and
                // writing, so the rewritten file keeps the encoding it had.
                Encoding encoding = UpdateCostsByPercentRules.FileEncoding(await File.ReadAllBytesAsync(filePath));
                string[] lines = await Task.Run(() => File.ReadAllLines(filePath, encoding));

                // The first line is the header, so fewer than two lines means there are no data
                // rows to update.
                if (lines.Length < 2)
                {
                    BoostMessageBox.Show(
                        "The CSV file has no data rows.",
                        "Validation",
                        BoostMessageBoxType.Warning,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                List<string> headerFields = UpdateCostsByPercentRules.ParseCsvLine(lines[0]);
                int rollColIndex = UpdateCostsByPercentRules.FindColumnIndex(headerFields, RollItemServiceCostHeader);
                int cutColIndex = UpdateCostsByPercentRules.FindColumnIndex(headerFields, CutCostHeader);

                // Both lookups run before this check, so when both columns are missing the message
                // lists both names instead of stopping at the first.
                if (rollColIndex == -1 || cutColIndex == -1)
                {
                    List<string> missing = new List<string>();
                    if (rollColIndex == -1)
                    {
                        missing.Add(RollItemServiceCostHeader);
                    }
                    if (cutColIndex == -1)
                    {
                        missing.Add(CutCostHeader);
                    }

                    BoostMessageBox.Show(
                        "Could not find column(s): " + string.Join(", ", missing) + "\n\nPlease check the CSV format.",
                        "Column Not Found",
                        BoostMessageBoxType.Error,
                        BoostMessageBoxButtons.OK,
                        Window.GetWindow(this));
                    return;
                }

                // Counts every line after the header, including any blank ones; a header plus 3
                // lines gives 3.
                int recordCount = lines.Length - 1;

                // The "+" is added only for zero or positive values because a negative decimal
                // already prints its minus sign: 10 shows "+10%", -5 shows "-5%" and 0 shows
                // "+0%".
                BoostMessageBoxResult result = BoostMessageBox.Show(
                    $"{recordCount:N0} record(s) found.\n\n" +
                    $"Roll/Item/Service Cost: {(rollPct >= 0m ? "+" : "")}{rollPct}%\n" +
                    $"Cut Cost: {(cutPct >= 0m ? "+" : "")}{cutPct}%\n\n" +
                    "Do you want to proceed with the update?",
                    "Confirm Price Update",
                    BoostMessageBoxType.Question,
                    BoostMessageBoxButtons.YesNo,
                    Window.GetWindow(this));

                if (result != BoostMessageBoxResult.Yes)
                {
                    return;
                }

                // The overlay and the disabled button begin only after the user confirms, since
                // every earlier exit returns before any work starts.
                _globalLoadingService?.ShowLoading("Updating prices...");
                UpdateButton.IsEnabled = false;

                (string[] updatedLines, int rollUpdated, int cutUpdated) = await Task.Run(() =>
                    UpdateCostsByPercentRules.ProcessCsv(lines, rollColIndex, cutColIndex, rollPct, cutPct));

                // Overwrites the selected file in place, with no separate output file.
                await Task.Run(() => File.WriteAllLines(filePath, updatedLines, encoding));

                _globalLoadingService?.Reset();
                UpdateButton.IsEnabled = true;

                // The status line reports changed values per column against the total line count,
                // so each count may be lower than the record count.
                StatusText.Text = $"Updated {rollUpdated:N0} Roll/Item/Service costs and {cutUpdated:N0} Cut costs across {recordCount:N0} records.";

                BoostMessageBox.Show(
                    $"Prices updated successfully.\n\n" +
                    $"Roll/Item/Service Cost: {rollUpdated:N0} values updated\n" +
                    $"Cut Cost: {cutUpdated:N0} values updated",
                    "Update Complete",
                    BoostMessageBoxType.Success,
                    BoostMessageBoxButtons.OK,
                    Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // The same reset as on success, so a failure while processing or writing does not
                // leave the overlay up or the button disabled.
                _globalLoadingService?.Reset();
                UpdateButton.IsEnabled = true;

                BoostMessageBox.Show(
                    "An error occurred: " + ex.Message,
                    "Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    Window.GetWindow(this));
            }
        }
    }
}
