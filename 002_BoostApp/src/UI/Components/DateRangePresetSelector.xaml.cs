namespace Boost.App.UI.Components;

using System;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

#region Public Types

/// <summary>
///     A preset date range used by <see cref="DateRangePresetSelector" />. Cy and Fy presets refer
///     to calendar-year and financial-year ranges.
/// </summary>
public enum DateRangePreset
{
    /// <summary>Month to date.</summary>
    MonthToDate = 0,

    /// <summary>Last month.</summary>
    LastMonth = 1,

    /// <summary>Calendar year to date.</summary>
    CyYearToDate = 2,

    /// <summary>Calendar quarter to date.</summary>
    CyQtrToDate = 3,

    /// <summary>Last calendar year.</summary>
    CyLastYear = 4,

    /// <summary>Last calendar quarter.</summary>
    CyLastQtr = 5,

    /// <summary>Financial year to date.</summary>
    FyYearToDate = 6,

    /// <summary>Financial quarter to date.</summary>
    FyQtrToDate = 7,

    /// <summary>Last financial year.</summary>
    FyLastYear = 8,

    /// <summary>Last financial quarter.</summary>
    FyLastQtr = 9,

    /// <summary>Custom date range (user picks start and end dates).</summary>
    CustomRange = 10
}

/// <summary>
///     A UserControl for selecting a date range using preset options.
///     Combines a preset ComboBox with an optional custom date range picker.
/// </summary>
public partial class DateRangePresetSelector : UserControl
{
    #region Fields

    /// <summary>
    /// Kept in the range 1 to 12 by the FyFirstMonth setter, so GetFyYearStart can always build a
    /// valid first-of-month date.
    /// </summary>
    private int _fyFirstMonth = 4; // Default: April

    #endregion Fields

    #region Public Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DateRangePresetSelector" /> class.
    /// </summary>
    public DateRangePresetSelector()
    {
        // SelectedIndex is set below, after InitializeComponent, so SelectionChanged fires once
        // the named elements exist and the label shows the Month to Date range on open.
        this.InitializeComponent();

        // Populate preset combobox
        this.PresetComboBox.ItemsSource = new[]
        {
            new { Value = DateRangePreset.MonthToDate, Display = "Month to Date" },
            new { Value = DateRangePreset.LastMonth, Display = "Last Month" },
            new { Value = DateRangePreset.CyYearToDate, Display = "CY Year to Date" },
            new { Value = DateRangePreset.CyQtrToDate, Display = "CY Qtr to Date" },
            new { Value = DateRangePreset.CyLastYear, Display = "CY Last Year" },
            new { Value = DateRangePreset.CyLastQtr, Display = "CY Last Qtr" },
            new { Value = DateRangePreset.FyYearToDate, Display = "FY Year to Date" },
            new { Value = DateRangePreset.FyQtrToDate, Display = "FY Qtr to Date" },
            new { Value = DateRangePreset.FyLastYear, Display = "FY Last Year" },
            new { Value = DateRangePreset.FyLastQtr, Display = "FY Last Qtr" },
            new { Value = DateRangePreset.CustomRange, Display = "Custom Range" }
        };
        // The items are anonymous objects, so the combo box reads them by property name; these
        // paths must match the Value and Display members above.
        this.PresetComboBox.DisplayMemberPath = "Display";
        this.PresetComboBox.SelectedValuePath = "Value";
        this.PresetComboBox.SelectedIndex = 0;
    }

    #endregion Public Constructors

    #region Public Properties

    /// <summary>
    ///     Gets or sets the first month of the financial year (1-12; e.g., 4 for April).
    ///     Used to calculate FY preset dates. Default is 4 (April).
    /// </summary>
    public int FyFirstMonth
    {
        get => this._fyFirstMonth;
        // Out-of-range values fall back to April rather than throwing. For example, 0 or 13
        // becomes 4.
        set => this._fyFirstMonth = value is >= 1 and <= 12 ? value : 4;
    }

    /// <summary>
    ///     Gets or sets the currently selected preset.
    /// </summary>
    public DateRangePreset SelectedPreset
    {
        // Falls back to MonthToDate when nothing is selected or the selected value is not a
        // preset.
        get => this.PresetComboBox.SelectedValue is DateRangePreset p
            ? p
            : DateRangePreset.MonthToDate;
        set => this.PresetComboBox.SelectedValue = value;
    }

    /// <summary>
    ///     Gets the display name of the currently selected preset.
    /// </summary>
    public string SelectedPresetDisplayName =>
        ((dynamic?)this.PresetComboBox.SelectedItem)?.Display ?? "Month to Date";

    /// <summary>
    ///     Gets the start date string in YYYYMMDD format.
    /// </summary>
    public string StartDate
    {
        get
        {
            if (this.SelectedPreset == DateRangePreset.CustomRange)
            {
                // Custom dates are passed through from the date inputs as they stand; no ordering
                // check or reformatting is applied here.
                return this.CustomFromDate.DateVar;
            }

            // Compute start date from preset
            var (startDate, _) = this.ComputeDateRange(this.SelectedPreset);
            return startDate.ToString("yyyyMMdd");
        }
    }

    /// <summary>
    ///     Gets the end date string in YYYYMMDD format.
    /// </summary>
    public string EndDate
    {
        get
        {
            if (this.SelectedPreset == DateRangePreset.CustomRange)
            {
                return this.CustomToDate.DateVar;
            }

            // Compute end date from preset
            var (_, endDate) = this.ComputeDateRange(this.SelectedPreset);
            return endDate.ToString("yyyyMMdd");
        }
    }

    #endregion Public Properties

    #region Event Handlers

    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can be raised while InitializeComponent is still building the tree,
        // before these named elements are assigned.
        if (this.CustomDatePanel == null || this.ComputedDateLabel == null)
        {
            return;
        }

        if (this.SelectedPreset == DateRangePreset.CustomRange)
        {
            this.CustomDatePanel.Visibility = Visibility.Visible;
            this.ComputedDateLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.CustomDatePanel.Visibility = Visibility.Collapsed;
            this.ComputedDateLabel.Visibility = Visibility.Visible;
            this.UpdateComputedDateLabel();
        }
    }

    #endregion Event Handlers

    #region Private Methods

    private void UpdateComputedDateLabel()
    {
        var (startDate, endDate) = this.ComputeDateRange(this.SelectedPreset);
        // An end date equal to today is shown as "Today"; any other end date is shown as dd/MM/yy,
        // e.g. "01/03/24 - 31/03/24".
        var endDisplay = endDate.Date == DateTime.Today ? "Today" : endDate.ToString("dd/MM/yy");
        this.ComputedDateLabel.Text = $"{startDate:dd/MM/yy} - {endDisplay}";
    }

    /// <summary>
    /// The range is computed from DateTime.Today on every call, so the result moves forward at
    /// midnight. Both ends are dates with no time part, and the end is inclusive.
    /// </summary>
    private (DateTime StartDate, DateTime EndDate) ComputeDateRange(DateRangePreset preset)
    {
        var today = DateTime.Today;

        switch (preset)
        {
            case DateRangePreset.MonthToDate:
                // First day of current month to today
                return (new DateTime(today.Year, today.Month, 1), today);

            case DateRangePreset.LastMonth:
                // First day of last month to last day of last month
                var lastMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                // The day before the first of this month is always the last day of last month.
                // This handles 28-, 29-, 30- and 31-day months and the January-to-December year
                // change.
                var lastMonthEnd = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                return (lastMonth, lastMonthEnd);

            case DateRangePreset.CyYearToDate:
                // January 1 of current year to today
                return (new DateTime(today.Year, 1, 1), today);

            case DateRangePreset.CyQtrToDate:
                // First day of current quarter to today
                var cyQtrStart = GetCyQuarterStart(today);
                return (cyQtrStart, today);

            case DateRangePreset.CyLastYear:
                // Last full year (January 1 - December 31 of previous year)
                return (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31));

            case DateRangePreset.CyLastQtr:
                // Last full calendar quarter
                var cyLastQtrStart = GetCyQuarterStart(today).AddMonths(-3);
                // The day before the current quarter start is the last day of the previous
                // quarter. For example, on 15 May the range is 1 Jan to 31 Mar.
                var cyLastQtrEnd = GetCyQuarterStart(today).AddDays(-1);
                return (cyLastQtrStart, cyLastQtrEnd);

            case DateRangePreset.FyYearToDate:
                // First day of current financial year to today
                var fyYearStart = this.GetFyYearStart(today);
                return (fyYearStart, today);

            case DateRangePreset.FyQtrToDate:
                // First day of current financial quarter to today
                var fyQtrStart = this.GetFyQuarterStart(today);
                return (fyQtrStart, today);

            case DateRangePreset.FyLastYear:
                // Last full financial year
                var fyLastYearStart = this.GetFyYearStart(today).AddYears(-1);
                // With an April start, on 10 Feb 2025 the current FY began 1 Apr 2024, so the last
                // FY is 1 Apr 2023 to 31 Mar 2024.
                var fyLastYearEnd = this.GetFyYearStart(today).AddDays(-1);
                return (fyLastYearStart, fyLastYearEnd);

            case DateRangePreset.FyLastQtr:
                // Last full financial quarter
                var fyLastQtrStart = this.GetFyQuarterStart(today).AddMonths(-3);
                var fyLastQtrEnd = this.GetFyQuarterStart(today).AddDays(-1);
                return (fyLastQtrStart, fyLastQtrEnd);

            default:
                // Also reached for CustomRange; StartDate and EndDate never call this for
                // CustomRange, but the computed label can.
                return (new DateTime(today.Year, today.Month, 1), today);
        }
    }

    private static DateTime GetCyQuarterStart(DateTime date)
    {
        var month = date.Month;
        // Integer division maps months 1-3 to 1, 4-6 to 4, 7-9 to 7 and 10-12 to 10.
        var quarterMonth = ((month - 1) / 3 * 3) + 1;
        return new DateTime(date.Year, quarterMonth, 1);
    }

    private DateTime GetFyYearStart(DateTime date)
    {
        // FY starts in `_fyFirstMonth`. If currently before `_fyFirstMonth`, FY started in previous calendar year.
        if (date.Month < this._fyFirstMonth)
        {
            return new DateTime(date.Year - 1, this._fyFirstMonth, 1);
        }
        else
        {
            return new DateTime(date.Year, this._fyFirstMonth, 1);
        }
    }

    private DateTime GetFyQuarterStart(DateTime date)
    {
        var fyYearStart = this.GetFyYearStart(date);
        // Gives months elapsed since the FY start, 0 to 11. For example, with an April start, on
        // 20 Jan 2025 the FY start is Apr 2024, so this is 12 + (1 - 4) = 9.
        var monthsSinceFyStart = ((date.Year - fyYearStart.Year) * 12) + (date.Month - fyYearStart.Month);
        // Rounds down to a multiple of 3. In the example above, 9 gives a quarter start of 1 Jan
        // 2025.
        var quarterMonth = monthsSinceFyStart / 3 * 3;
        return fyYearStart.AddMonths(quarterMonth);
    }

    #endregion Private Methods
}

#endregion Public Types
