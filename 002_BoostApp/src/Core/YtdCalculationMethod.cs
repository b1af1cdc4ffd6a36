namespace Boost.App.Core;

/// <summary>
/// Method for calculating Year-to-Date (YTD) date ranges
/// </summary>
public enum YtdCalculationMethod
{
    /// <summary>
    /// Financial year starting on July 1st.
    /// YTD: July 1 of FY start year through today
    /// </summary>
    FinancialYear = 1,

    /// <summary>
    /// Calendar year starting on January 1st.
    /// YTD: January 1 of current year through today
    /// </summary>
    CalendarYear = 2,

    /// <summary>
    /// Rolling 12-month period.
    /// YTD: 365 days (or 366 in leap years) before today through today
    /// </summary>
    Rolling12Months = 3
}
