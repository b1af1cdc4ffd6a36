using System.Text.Json;

namespace Boost.App.UI.Components
{
    /// <summary>
    /// Cy and Fy presets refer to calendar-year and financial-year ranges.
    /// </summary>
    public enum DateRangePreset
    {
        MonthToDate,
        LastMonth,
        CyYearToDate,
        CyQtrToDate,
        CyLastYear,
        CyLastQtr,
        FyYearToDate,
        FyQtrToDate,
        FyLastYear,
        FyLastQtr,
        CustomRange
    }

    /// <summary>
    /// The validation state of a typed month entry.
    /// </summary>
    public enum MonthEntryStatus
    {
        Empty,

        Incomplete,

        Invalid,

        Future,
        Valid
    }
}
