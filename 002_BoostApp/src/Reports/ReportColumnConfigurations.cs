/*
 * Builds the column layout for each grid of several spreadsheet reports: a caller passes a grid
 * name and gets back a new ColumnConfiguration. Each column is given a name, a width, a ClosedXML
 * horizontal alignment and a ColumnFormatType. Every method creates its own configuration on each
 * call, matches the grid name against string literals, adds that grid's columns and returns it. A
 * name that matches nothing returns a configuration with no columns added rather than throwing.
 * The class has no fields, so calls share no state and can be made in any order.
 */
using ClosedXML.Excel;

namespace Boost.App.Reports;

/// <summary>
/// Static class containing column configurations for all reports
/// </summary>
public static class ReportColumnConfigurations
{
    #region GP Comparison Report

    /// <summary>
    /// Selects one of four layouts for the gross-profit comparison grids by exact grid name. The
    /// summary layouts describe store-level totals and the detail layouts describe per-order rows.
    /// Any other name, including null, matches no case and returns the configuration untouched.
    /// </summary>
    public static ColumnConfiguration GetGpComparisonColumnConfiguration(string gridName)
    {
        // A new configuration per call means callers can modify the result without affecting later
        // exports of the same grid.
        var config = new ColumnConfiguration();

        // Switching on a string compares ordinally, so the match is case-sensitive:
        // "storesummarygrid" would fall through to the return with no columns.
        switch (gridName)
        {
            // These two labels share one body, so both grids get the same 15 columns, starting
            // with Store at width 8. GetGpComparisonColumnConfiguration("SplitSummaryDataGrid")
            // and ("StoreSummaryGrid") therefore return identical layouts, and a change here
            // affects both.
            case "StoreSummaryGrid":
            case "SplitSummaryDataGrid":
                // Store is formatted as an integer in this report, but as text in the
                // quote-conversion and margin-review layouts.
                config.AddColumn("Store", 8, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                // In these summary layouts, percentage columns use width 12 and are centred.
                // Currency columns use width 15 and are right-aligned.
                config.AddColumn("OverallPercentVariance", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("OverallDollarVariance", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AssocSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("UnAssocSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AssocGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("UnAssocGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AssocGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ActualGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("UnAssocGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                break;

            // Same 14 columns as the store and split summaries, in the same order, but without the
            // leading Store column. When a summary column is added or reordered above, this list
            // needs the same edit to stay aligned with them.
            case "CombinedSummaryDataGrid":
                config.AddColumn("OverallPercentVariance", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("OverallDollarVariance", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AssocSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("UnAssocSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AssocGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("UnAssocGPDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AssocGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ActualGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("UnAssocGPPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                break;

            // Per-order layout with 22 columns. Store and BillingGroup are integers, the two dates
            // use Date format, and names and reps are left-aligned text at widths 35 and 25.
            case "DetailDataGrid":
                config.AddColumn("Store", 8, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("BillingGroup", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("OrderNumber", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("OrderDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("CostedDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("CustomerName", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("SalesRep", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("FromQuote", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("ExportedQuote", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("QuoteType", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("NetSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalCost", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalLoad", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedNetSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedCost", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedLoad", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGP_Amount", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGP_Amount", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGP_Percent", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("QuotedGP_Percent", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("GP_Amount_Variance", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                // The GP percent variance column is centred like the other percentages but given
                // width 15, the width used by the currency columns.
                config.AddColumn("GP_Percent_Variance", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                break;

            // Same sequence as the detail layout minus BillingGroup and ExportedQuote, giving 20
            // columns. Edits to shared detail columns should be mirrored here.
            case "BillingGroupDataGrid":
                config.AddColumn("Store", 8, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("OrderNumber", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("OrderDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("CostedDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("CustomerName", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("SalesRep", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("FromQuote", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("QuoteType", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("NetSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalCost", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("TotalLoad", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedNetSales", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedCost", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedLoad", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGP_Amount", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuotedGP_Amount", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ActualGP_Percent", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("QuotedGP_Percent", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("GP_Amount_Variance", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("GP_Percent_Variance", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                break;
        }

        // Reached both after a matched case and when no case matched; in the latter case no
        // AddColumn call was made.
        return config;
    }

    #endregion

    #region Quote Conversion Report

    /// <summary>
    /// Chooses among six quote-conversion grid layouts by exact, case-sensitive grid name. Unknown
    /// or null names return the configuration with no columns added.
    /// </summary>
    public static ColumnConfiguration GetQuoteConversionColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        switch (gridName)
        {
            // Store-level conversion totals with 15 columns: counts are integers, values and GP
            // dollars are right-aligned currency at width 18, and rates are centred percentages at
            // width 15.
            case "StoreTotalsGrid":
                // Store is text here, unlike the integer Store column in the GP comparison
                // layouts.
                config.AddColumn("Store", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                // TotalQuotes and TotalQuoteCount are two separate entries, as are the
                // ConvertedQuotes and ConvertedQuoteCount pair below. Each needs its own exact
                // name.
                config.AddColumn("TotalQuotes", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("TotalQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuotes", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("TotalQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                // ConvertedQuoteValue and ConvertedQuotesValue differ by one letter and are added
                // as two distinct columns. Renaming either changes which column is configured.
                config.AddColumn("ConvertedQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuotesValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConversionRate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ValueConverted", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgConvertedValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                // The average days to conversion is formatted as an integer, so it is shown
                // without a fractional part.
                config.AddColumn("AvgDaysToConversion", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                break;

            // Per-quote rows with 13 columns: two date columns, an integer day count, and currency
            // and percentage columns for the quote's cost, total and gross profit.
            case "QuoteDetailsGrid":
                config.AddColumn("Store", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("QuoteNumber", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("QuoteType", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("QuoteDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("ExportDate", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
                config.AddColumn("DaysToConversion", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("SalesRep1", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                // SecondRep is a narrow centred text column (width 10), while SalesRep1 gets width
                // 35.
                config.AddColumn("SecondRep", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
                config.AddColumn("JobType", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("QuoteCost", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuoteTotal", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("QuoteGpPerc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("QuoteGpDol", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                break;

            // Per-rep summary with 14 columns. PerformanceComparisonGrid uses the same names,
            // widths, alignments and formats in the same order, so an edit here usually needs a
            // matching edit there.
            case "SalesRepSummaryGrid":
                config.AddColumn("SalesRep", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("TotalQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("TotalQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuotesValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConversionRate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ValueConverted", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AvgQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgConvertedValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgGrossProfitPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("TotalQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgDaysToConversion", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                break;

            // Same 14 columns as the rep summary with JobType placed in front, giving 15 columns.
            // JobType and SalesRep are both left-aligned text at width 35.
            case "JobTypePerformanceGrid":
                config.AddColumn("JobType", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("SalesRep", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("TotalQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("TotalQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuotesValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConversionRate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ValueConverted", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AvgQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgConvertedValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgGrossProfitPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("TotalQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgDaysToConversion", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                break;

            // Identical to the SalesRepSummaryGrid layout, column for column.
            case "PerformanceComparisonGrid":
                config.AddColumn("SalesRep", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("TotalQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("TotalQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuotesValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConversionRate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ValueConverted", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AvgQuoteValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgConvertedValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgGrossProfitPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("TotalQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgDaysToConversion", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                break;

            // Reduced layout of 11 columns in its own order: it omits TotalQuoteValue,
            // AvgQuoteValue, AvgGrossProfitPerc and TotalQuoteGpDol. Rates and days come before
            // the GP and value columns, unlike the other summary grids.
            case "JobTypeComparisonGrid":
                config.AddColumn("JobType", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("SalesRep", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
                config.AddColumn("TotalQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteCount", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConversionRate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ValueConverted", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("AvgDaysToConversion", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
                config.AddColumn("ConvertedQuoteGpPerc", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
                config.AddColumn("ConvertedQuoteGpDol", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("ConvertedQuotesValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                config.AddColumn("AvgConvertedValue", 18, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
                break;
        }

        // No column is added unless one of the six case labels matched.
        return config;
    }

    #endregion

    #region Rescheduled Jobs Report

    /// <summary>
    /// Only "JobsGrid" is recognised; any other value, including null, fails the ordinal ==
    /// comparison and gets a configuration with no columns.
    /// </summary>
    public static ColumnConfiguration GetRescheduledJobsColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        if (gridName == "JobsGrid")
        {
            // The order number is text, so values keep their exact characters rather than being
            // formatted as numbers.
            config.AddColumn("ZENLAVO_Order", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("Depot", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Crew", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // Scheduled start and completion dates are centred Date columns at width 15.
            config.AddColumn("SchedStartDate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            config.AddColumn("SchedComplDate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            // The two reschedule counters are integers, one for start-date changes and one for
            // completion-date changes.
            config.AddColumn("StartReschedules", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
            config.AddColumn("ComplReschedules", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
            // The start and completion edit details each form a group of three: two user columns
            // at width 25 and an edit date at width 18. The start group is added before the
            // completion group.
            config.AddColumn("StartLastEditSPUser", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("StartLastEditWinUser", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("StartLastEditDate", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            config.AddColumn("ComplLastEditSPUser", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("ComplLastEditWinUser", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("ComplLastEditDate", 18, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            // The free-text reason is left-aligned at width 30, the widest column in this layout
            // after Crew.
            config.AddColumn("LastEditReason", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
        }

        return config;
    }

    #endregion

    #region HR Deduct Report

    /// <summary>
    /// Builds the 14-column deductions layout only for "DeductionsGrid"; every other name returns a
    /// configuration with no columns added.
    /// </summary>
    public static ColumnConfiguration GetHrDeductColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        if (gridName == "DeductionsGrid")
        {
            // Name columns are left-aligned text at width 20, last name before first name.
            config.AddColumn("LastName", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("FirstName", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // Worker ID and the account and sub codes are text, so they are formatted as text
            // rather than as numbers.
            config.AddColumn("WorkerID", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("Description", 15, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("AcctCode", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("SubCode", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("Cycle", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            // BaseAmt is centred text at width 15 rather than currency, so it does not get the
            // currency format applied to Dollar and the limits below.
            config.AddColumn("BaseAmt", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            // Perc is the only percentage column here; the dollar, maximum, current total and
            // limit columns that follow are right-aligned currency at width 15.
            config.AddColumn("Perc", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Percentage);
            config.AddColumn("Dollar", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            config.AddColumn("MaxDeduct", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            config.AddColumn("CurrentTot", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            config.AddColumn("EmpLimit", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            // Perpetual is a narrow centred text column at width 10.
            config.AddColumn("Perpetual", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
        }

        return config;
    }

    #endregion

    #region Enterprise Manager Report

    /// <summary>
    /// Returns the nine-column security layout only for "SecurityGrid"; other names get a
    /// configuration with no columns added.
    /// </summary>
    public static ColumnConfiguration GetEnterpriseManagerColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        if (gridName == "SecurityGrid")
        {
            // Every column in this layout is left-aligned text, with widths from 12 (Module) to 35
            // (Role).
            config.AddColumn("User", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Name", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // Column names containing upper-case prefixes are used exactly as written and must
            // match character for character.
            config.AddColumn("BRARELIOJobTitle", 22, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("ZENLAVOTitle", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("CostCentre", 18, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Notes", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Group", 22, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Module", 12, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Role", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
        }

        return config;
    }

    #endregion

    #region Margin Review Report

    /// <summary>
    /// Takes no grid name, so every call returns the same layout of 31 columns. Loops add each
    /// group of names in array order with one shared width, alignment and format per group. The
    /// resulting order is group by group: six texts, seven texts, two texts, five single columns,
    /// three dates, five currencies and three percentages.
    /// </summary>
    public static ColumnConfiguration GetMarginReviewColumnConfiguration()
    {
        var config = new ColumnConfiguration();

        // Six descriptive text columns, each left-aligned at width 24.
        foreach (var col in new[] { "Classification", "Customer", "StoreName", "OrderType", "Salesperson", "Color" })
            config.AddColumn(col, 24, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);

        // Seven identifier-style columns, all left-aligned text at width 16, including OrderNumber
        // and InvNum.
        foreach (var col in new[] { "ReviewPriority", "OrderNumber", "BillingGroup", "PONumber", "JobType", "InvNum", "Highlight" })
            config.AddColumn(col, 16, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);

        // Two short codes at width 8.
        foreach (var col in new[] { "Type", "PC" })
            config.AddColumn(col, 8, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);

        // StyleItem (34) and ShipAddress (40) are added singly because each needs its own width.
        config.AddColumn("StyleItem", 34, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
        config.AddColumn("ShipAddress", 40, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
        // Store is left-aligned text here, unlike the centred integer Store column in the GP
        // comparison layouts.
        config.AddColumn("Store", 8, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
        // Line is a right-aligned integer; Qty below uses the general Number format, so fractional
        // quantities are not forced to whole numbers.
        config.AddColumn("Line", 8, XLAlignmentHorizontalValues.Right, ColumnFormatType.Integer);
        config.AddColumn("Qty", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Number);

        // The three date columns are left-aligned at width 14, while most other reports centre
        // their date columns.
        foreach (var col in new[] { "OrderDate", "DeliveredDate", "GeneratedDate" })
            config.AddColumn(col, 14, XLAlignmentHorizontalValues.Left, ColumnFormatType.Date);

        // Cost, sale and GP dollar amounts share width 14 with right-aligned currency formatting.
        foreach (var col in new[] { "UnitCost", "UnitSale", "TotalCost", "TotalSale", "GPDollars" })
            config.AddColumn(col, 14, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);

        // The three percentage columns are right-aligned at width 12, where most other reports
        // centre their percentages.
        foreach (var col in new[] { "GPPercent", "BgGpDel", "BgGpAll" })
            config.AddColumn(col, 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Percentage);

        // The result does not depend on any input, so repeated calls give equal but separate
        // configurations.
        return config;
    }

    #endregion

    #region Supplier Summary Report

    /// <summary>
    /// Builds the 36-column supplier layout only for "SuppliersGrid"; any other name returns a
    /// configuration with no columns added.
    /// </summary>
    public static ColumnConfiguration GetSupplierSummaryColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        if (gridName == "SuppliersGrid")
        {
            // Status is placed first, as a narrow centred text column at width 10, followed by the
            // supplier name at width 35.
            config.AddColumn("Status", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("Supplier", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // The last invoice date and year-to-date gross amount come before the address and
            // contact columns.
            config.AddColumn("LastInvDate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            config.AddColumn("YTDgross", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            // The main address and pay-to address each use three lines at widths 30, 30 and 25,
            // followed by a contact at 25 and a phone at 18.
            config.AddColumn("Add1", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Add2", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Add3", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Contact", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // Phone numbers are text, so leading zeros and separators are kept as entered.
            config.AddColumn("Phone", 18, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayTo", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayToAdd1", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayToAdd2", 30, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayToAdd3", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayToContact", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("PayToPhone", 18, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // TermsDays is the only integer column in this layout.
            config.AddColumn("TermsDays", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
            // DiscPerc and Load are right-aligned percentages at width 12.
            config.AddColumn("DiscPerc", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Percentage);
            config.AddColumn("Load", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Percentage);
            // Account, tax and GST identifiers are text at width 20, so they are not formatted as
            // numbers.
            config.AddColumn("AcctNum", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("TaxID", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("GSTnum", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // The email columns use width 35, the same as Supplier and PayTo.
            config.AddColumn("Email", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("RemitEmail", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("OrderDesk", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("CustServ", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("SalesRepPh", 18, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("SalesRepMob", 18, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("SalesRepEmail", 35, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("DistrictManager", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("CreditDept", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("BankAcct", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Type", 12, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // DoNotPay and DoNotAccrue are centred text flags; DoNotAccrue is 2 characters wider.
            config.AddColumn("DoNotPay", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("DoNotAccrue", 14, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            // Created and last-changed dates are added last, as centred Date columns at width 15.
            config.AddColumn("CreatedDate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            config.AddColumn("LastChangedDate", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
        }

        return config;
    }

    #endregion

    #region Adjustments Report

    /// <summary>
    /// Builds the 16-column adjustments layout only for "AdjustmentsGrid"; other names return a
    /// configuration with no columns added.
    /// </summary>
    public static ColumnConfiguration GetAdjustmentsReportColumnConfiguration(string gridName)
    {
        var config = new ColumnConfiguration();

        if (gridName == "AdjustmentsGrid")
        {
            // GuiStore is centred text, so store codes are not formatted as integers in this
            // report.
            config.AddColumn("GuiStore", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Text);
            config.AddColumn("Adj_Date", 12, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            config.AddColumn("Supplier", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("AP_Invoice_Num", 15, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Adj_Desc", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Details", 25, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("Pr_Code", 15, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("StyleItem", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            config.AddColumn("ColorDesc", 20, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // Width is an integer column; it is unrelated to the display width values passed in
            // each call.
            config.AddColumn("Width", 10, XLAlignmentHorizontalValues.Center, ColumnFormatType.Integer);
            config.AddColumn("Invent_Num", 15, XLAlignmentHorizontalValues.Left, ColumnFormatType.Text);
            // The adjustment date and inventory received date are the two centred Date columns,
            // both formatted alike.
            config.AddColumn("Invent_Rcvd_Date", 15, XLAlignmentHorizontalValues.Center, ColumnFormatType.Date);
            // Unit_Cost and OldUnitCost are right-aligned currency at width 12, placed side by
            // side.
            config.AddColumn("Unit_Cost", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            config.AddColumn("OldUnitCost", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
            // Adj_Amt uses the general Number format rather than currency, unlike the cost columns
            // on either side of it.
            config.AddColumn("Adj_Amt", 12, XLAlignmentHorizontalValues.Right, ColumnFormatType.Number);
            // CalcGrossMat is the last column and the only currency column at width 15.
            config.AddColumn("CalcGrossMat", 15, XLAlignmentHorizontalValues.Right, ColumnFormatType.Currency);
        }

        // When the grid name did not match, this returns the configuration with no AddColumn calls
        // made.
        return config;
    }

    #endregion
}
