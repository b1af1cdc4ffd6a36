using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        private const string RollItemServiceCostHeader = "Roll_Item_ServiceCost";
        private const string CutCostHeader = "CutCost(R)";

        private ILoadingService? _globalLoadingService;

        public UpdateCostsByPercentControl()
        {
            InitializeComponent();
        }

        public Task InitializeControlAsync()
        {
            return Task.CompletedTask;
        }

        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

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

            if (dialog.ShowDialog() == true)
            {
                FilePathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Validates input, confirms with the user, then rewrites the same file in place; nothing
        /// is written unless the user answers Yes.
        /// </summary>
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

                // Invariant culture: a comma is not read as a decimal separator, so "12,5" does
                // not parse as 12.5. Negative values lower costs.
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

                string[] lines = await Task.Run(() => File.ReadAllLines(filePath));

                // Line 0 is always the header, so fewer than two lines means no records to change.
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

                List<string> headerFields = ParseCsvLine(lines[0]);
                int rollColIndex = FindColumnIndex(headerFields, RollItemServiceCostHeader);
                int cutColIndex = FindColumnIndex(headerFields, CutCostHeader);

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

                // Counts every line after the header, blank ones included, so it can exceed the
                // rows actually updated.
                int recordCount = lines.Length - 1;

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

                _globalLoadingService?.ShowLoading("Updating prices...");
                UpdateButton.IsEnabled = false;

                (string[] updatedLines, int rollUpdated, int cutUpdated) = await Task.Run(() =>
                    ProcessCsv(lines, rollColIndex, cutColIndex, rollPct, cutPct));

                // Overwrites the source file; no backup is kept.
                await Task.Run(() => File.WriteAllLines(filePath, updatedLines));

                _globalLoadingService?.Reset();
                UpdateButton.IsEnabled = true;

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

        /// <summary>
        /// Rows too short to reach a column leave that column alone; the header line is copied
        /// unchanged.
        /// </summary>
        private static (string[] Lines, int RollUpdated, int CutUpdated) ProcessCsv(
            string[] lines,
            int rollColIndex,
            int cutColIndex,
            decimal rollPct,
            decimal cutPct)
        {
            // A percentage becomes a factor: +10 gives 1.10, -25 gives 0.75, so 8.00 at -25
            // becomes 6.00.
            decimal rollMultiplier = 1m + (rollPct / 100m);
            decimal cutMultiplier = 1m + (cutPct / 100m);

            string[] updatedLines = new string[lines.Length];
            updatedLines[0] = lines[0];

            int rollUpdated = 0;
            int cutUpdated = 0;

            for (int i = 1; i < lines.Length; i++)
            {
                List<string> fields = ParseCsvLine(lines[i]);

                if (rollColIndex < fields.Count)
                {
                    string? updated = ApplyPercentage(fields[rollColIndex], rollMultiplier);
                    if (updated != null)
                    {
                        fields[rollColIndex] = updated;
                        rollUpdated++;
                    }
                }

                if (cutColIndex < fields.Count)
                {
                    string? updated = ApplyPercentage(fields[cutColIndex], cutMultiplier);
                    if (updated != null)
                    {
                        fields[cutColIndex] = updated;
                        cutUpdated++;
                    }
                }

                // Rejoined with bare commas; fields keep whatever quotes they had, because the
                // parser leaves them in.
                updatedLines[i] = string.Join(",", fields);
            }

            return (updatedLines, rollUpdated, cutUpdated);
        }

        /// <summary>
        /// Returns null when the field is left unchanged: empty, non-numeric or zero. Only changed
        /// fields add to the counts.
        /// </summary>
        private static string? ApplyPercentage(string rawField, decimal multiplier)
        {
            string trimmed = rawField.Trim();

            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            // A quoted number keeps its quotes on output, so the file's quoting style is
            // preserved.
            bool isQuoted = trimmed.StartsWith('"') && trimmed.EndsWith('"');

            string valueToken = isQuoted
                ? trimmed[1..^1]
                : trimmed;

            if (!decimal.TryParse(valueToken, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal currentValue))
            {
                return null;
            }

            // Zero would stay zero anyway; skipping it keeps it out of the updated count.
            if (currentValue == 0m)
            {
                return null;
            }

            // Rounded to five decimal places; 1.23456 × 1.1 = 1.358016 becomes 1.35802.
            decimal newValue = Math.Round(currentValue * multiplier, 5);
            string newValueStr = newValue.ToString(CultureInfo.InvariantCulture);

            return isQuoted
                ? "\"" + newValueStr + "\""
                : newValueStr;
        }

        /// <summary>
        /// Matches case-insensitively after trimming and removing one pair of surrounding quotes.
        /// The first match wins if a header repeats, and -1 means not found.
        /// </summary>
        private static int FindColumnIndex(List<string> headerFields, string columnName)
        {
            for (int i = 0; i < headerFields.Count; i++)
            {
                string trimmed = headerFields[i].Trim();

                if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
                {
                    trimmed = trimmed[1..^1];
                }

                if (trimmed.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Splits on commas outside quotes but keeps the quote characters, including doubled ones,
        /// in the field text so the line can be rejoined as it was.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            current.Append('"');
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else if (c == '"')
                {
                    current.Append('"');
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // Adds the last field, so an empty line gives one empty field and a trailing comma
            // gives an empty last field.
            fields.Add(current.ToString());

            return fields;
        }
    }
}
