using System;
using System.Collections.Generic;
using System.Globalization;

namespace Boost.App.Reports.MonthEndInventoryBalance
{
    /// <summary>
    /// What a run was run with: the month, which stores, and the version. The report
    /// date is the last day of the month.
    /// </summary>
    public sealed record MeibrRunParameters(
        DateOnly Month,
        IReadOnlyList<int> Stores,
        string StoresDisplay,
        MeibrVersion Version,
        DateTime RunAt)
    {
        /// <summary>
        /// The report date is always the month's last day, and the day part of Month is ignored.
        /// Leap years come from DateTime.DaysInMonth, so February 2024 gives 2024-02-29.
        /// </summary>
        public DateOnly ReportDate => new(Month.Year, Month.Month, DateTime.DaysInMonth(Month.Year, Month.Month));

        /// <summary>
        /// The report date as yyyyMMdd, culture-invariant.
        /// </summary>
        public string ReportDateParameter => ReportDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }
}
