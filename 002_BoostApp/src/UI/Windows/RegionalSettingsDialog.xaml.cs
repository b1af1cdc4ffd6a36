/*
 * Lets a user choose a timezone and the month their financial year begins, showing the current
 * values when the window opens and saving them on confirm. On load it fills the timezone list from
 * the system's zones and preselects the stored or local zone. It then fills twelve months and
 * reads the stored FY month from the options table, defaulting to 7 when the organization country
 * is "AU" and to 4 otherwise. Saving writes the month to the database first, then sends the
 * timezone through the authentication service, offering retries while the month stays saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Dialog for configuring regional settings (timezone and FY start month).
    /// </summary>
    public partial class RegionalSettingsDialog : BrandWindow
    {
        /// <summary>
        /// Key of the options row that holds the FY start month; it is read on load and inserted or
        /// updated on save.
        /// </summary>
        private const string FYFirstMonthParameter = "FY_FirstMonth";
        private readonly IAuthenticationService _authService;
        private readonly IBoostDbContextFactory _dbContextFactory;
        /// <summary>
        /// Kept as fields because SelectedItem must be set to an instance from the ItemsSource
        /// list, so preselection searches these same lists.
        /// </summary>
        private List<TimezoneDisplayItem> _timezones = new();
        private List<MonthDisplayItem> _months = new();

        /// <summary>
        /// Display item for timezone selection.
        /// </summary>
        private class TimezoneDisplayItem
        {
            public TimeZoneInfo TimeZoneInfo { get; }
            public string DisplayName { get; }

            public TimezoneDisplayItem(TimeZoneInfo timeZoneInfo)
            {
                TimeZoneInfo = timeZoneInfo;
                // BaseUtcOffset ignores daylight saving, so the label shows the standard offset
                // all year.
                var offset = timeZoneInfo.BaseUtcOffset;
                var offsetSign = offset >= TimeSpan.Zero ? "+" : "-";
                // Duration removes the sign so hours and minutes format as two non-negative
                // digits; an offset of -3:30 gives sign "-" and "(UTC-03:30) ...".
                var offsetDuration = offset.Duration();
                DisplayName = $"(UTC{offsetSign}{offsetDuration.Hours:D2}:{offsetDuration.Minutes:D2}) {timeZoneInfo.DisplayName}";
            }
        }

        /// <summary>
        /// Display item for month selection.
        /// </summary>
        private class MonthDisplayItem
        {
            public int Month { get; }
            public string DisplayName { get; }

            public MonthDisplayItem(int month)
            {
                Month = month;
                // GetMonthName expects 1 to 12, and the name follows the current culture's
                // language.
                DisplayName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
            }
        }

        /// <summary>
        /// Creates a new instance of the regional settings dialog.
        /// </summary>
        /// <param name="authService">Authentication service for accessing organization country.</param>
        /// <param name="dbContextFactory">DbContext factory for database operations.</param>
        public RegionalSettingsDialog(IAuthenticationService authService, IBoostDbContextFactory dbContextFactory)
        {
            InitializeComponent();
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

            // Loading waits for Loaded so the combo boxes exist and the database read can be
            // awaited without blocking construction.
            Loaded += RegionalSettingsDialog_Loaded;
        }

        /// <summary>
        /// As an async void handler, it must catch its own exceptions. If a step throws, the later
        /// steps are skipped, so for example a failed timezone load leaves the month list empty.
        /// </summary>
        private async void RegionalSettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadTimezones();
                LoadCurrentTimezoneSetting();
                LoadMonths();
                await LoadCurrentFYMonthSettingAsync();
                TimezoneComboBox.Focus();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error loading regional settings: {ex.Message}",
                    "Regional Settings", BoostMessageBoxType.Warning);
            }
        }

        private void LoadTimezones()
        {
            // Sorting by base offset, then by name, runs the list from the most negative offset to
            // the most positive.
            _timezones = TimeZoneInfo.GetSystemTimeZones()
                .Select(tz => new TimezoneDisplayItem(tz))
                .OrderBy(t => t.TimeZoneInfo.BaseUtcOffset)
                .ThenBy(t => t.TimeZoneInfo.DisplayName)
                .ToList();

            TimezoneComboBox.ItemsSource = _timezones;
        }

        private void LoadCurrentTimezoneSetting()
        {
            // With no stored id, the machine's local zone is used.
            var currentTimezoneId = TimezoneService.GetCurrentTimezoneId() ?? TimeZoneInfo.Local.Id;
            var selected = _timezones.FirstOrDefault(t => t.TimeZoneInfo.Id == currentTimezoneId);

            // A stored id that matches no system zone falls back to the local zone.
            if (selected == null)
            {
                // Fallback to system timezone
                selected = _timezones.FirstOrDefault(t => t.TimeZoneInfo.Id == TimeZoneInfo.Local.Id);
            }

            // If neither id is found, nothing is selected, and Save will ask the user to choose a
            // timezone.
            if (selected != null)
            {
                TimezoneComboBox.SelectedItem = selected;
            }
        }

        private void LoadMonths()
        {
            _months = Enumerable.Range(1, 12)
                .Select(m => new MonthDisplayItem(m))
                .ToList();

            FYMonthComboBox.ItemsSource = _months;
        }

        private async Task LoadCurrentFYMonthSettingAsync()
        {
            var defaultMonth = _authService.CurrentOrganization.Country == "AU" ? 7 : 4;

            try
            {
                await using var dbContext = _dbContextFactory.CreateDbContext();
                var monthValue = await dbContext.BoostOptions
                    .Where(o => o.Parameter == FYFirstMonthParameter)
                    .Select(o => o.Value)
                    .FirstOrDefaultAsync();

                int month = defaultMonth;
                // Only integer text from 1 to 12 is accepted; a missing row, "13" or "abc" keeps
                // the country default.
                if (monthValue != null && int.TryParse(monthValue, out var parsed) && parsed >= 1 && parsed <= 12)
                {
                    month = parsed;
                }

                // The month is matched to an item from _months so the combo box recognises the
                // selection.
                FYMonthComboBox.SelectedItem = _months.FirstOrDefault(m => m.Month == month);
            }
            catch
            {
                // Fallback to default
                FYMonthComboBox.SelectedItem = _months.FirstOrDefault(m => m.Month == defaultMonth);
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both selections are checked before the cursor or button change, so a validation
            // return leaves the UI untouched.
            if (TimezoneComboBox.SelectedItem is not TimezoneDisplayItem selectedTimezone)
            {
                BoostMessageBox.Show("Please select a timezone.", "Regional Settings", BoostMessageBoxType.Warning);
                return;
            }

            if (FYMonthComboBox.SelectedItem is not MonthDisplayItem selectedMonth)
            {
                BoostMessageBox.Show("Please select a financial year start month.", "Regional Settings", BoostMessageBoxType.Warning);
                return;
            }

            // The wait cursor and disabled button block a second click until the save finishes.
            // They are restored in the catch below or inside AttemptTimezoneSaveAsync.
            Mouse.OverrideCursor = Cursors.Wait;
            SaveButton.IsEnabled = false;

            // The month is saved first, which is why the retry prompts can say the financial year
            // setting was saved. If that save throws, the timezone is never attempted.
            try
            {
                // Save FY start month to database
                await SaveFYMonthAsync(selectedMonth.Month);

                // Attempt to save timezone with retry
                await AttemptTimezoneSaveAsync(selectedTimezone.TimeZoneInfo.Id);
            }
            catch
            {
                Mouse.OverrideCursor = null;
                SaveButton.IsEnabled = true;
                BoostMessageBox.Show("An error occurred while saving settings.",
                    "Regional Settings", BoostMessageBoxType.Warning);
            }
        }

        private async Task SaveFYMonthAsync(int month)
        {
            await using var dbContext = _dbContextFactory.CreateDbContext();
            // Tracking is forced on both the context and the query so the fetched row's changed
            // Value is detected by SaveChangesAsync, whatever the context's default.
            dbContext.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.TrackAll;

            var existingOption = await dbContext.BoostOptions
                .AsTracking()
                .FirstOrDefaultAsync(o => o.Parameter == FYFirstMonthParameter);

            // Upsert by parameter: an existing row is updated, otherwise a new one is added, so
            // repeated saves keep a single row.
            if (existingOption != null)
            {
                existingOption.Value = month.ToString();
            }
            else
            {
                dbContext.BoostOptions.Add(new BoostOption
                {
                    Parameter = FYFirstMonthParameter,
                    Value = month.ToString()
                });
            }

            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Each retry the user accepts is a nested call of this method. Answering No returns with
        /// the dialog still open and Save re-enabled, so the user can edit and save again or
        /// cancel.
        /// </summary>
        private async Task AttemptTimezoneSaveAsync(string timezoneId)
        {
            try
            {
                var success = await _authService.UpdateTimezonePreferenceAsync(timezoneId);

                // The UI is restored before any message box so the prompt is shown without the
                // wait cursor.
                Mouse.OverrideCursor = null;
                SaveButton.IsEnabled = true;

                if (success)
                {
                    BoostMessageBox.Show("Settings saved successfully.", "Regional Settings", BoostMessageBoxType.Information);
                    // Setting DialogResult to true reports success to the ShowDialog caller.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    var result = BoostMessageBox.Show(
                        "Financial year setting was saved, but the timezone update failed. Would you like to try again?",
                        "Regional Settings", BoostMessageBoxType.Warning, BoostMessageBoxButtons.YesNo);

                    if (result == BoostMessageBoxResult.Yes)
                    {
                        await AttemptTimezoneSaveAsync(timezoneId);
                    }
                }
            }
            catch
            {
                Mouse.OverrideCursor = null;
                SaveButton.IsEnabled = true;
                var result = BoostMessageBox.Show(
                    "Financial year setting was saved, but unable to connect to the server for timezone. Would you like to try again?",
                    "Regional Settings", BoostMessageBoxType.Warning, BoostMessageBoxButtons.YesNo);

                if (result == BoostMessageBoxResult.Yes)
                {
                    await AttemptTimezoneSaveAsync(timezoneId);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel reports false to the caller and saves nothing.
            DialogResult = false;
            Close();
        }
    }
}
