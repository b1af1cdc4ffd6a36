/*
 * Applies the report screens' rules to the result sets of their procedures, working only on the
 * DataTables and rows passed in. One method copies each billing group's rollup values onto the
 * matching detail rows as extra Grp_ columns. Others build DataView-style filter strings whose
 * conditions are joined with AND, giving an empty string when no condition applies. The rest turn
 * row sets into quote metrics, a per-store summary and display text. Each class is static and
 * keeps no state between calls.
 */
using System.Data;
using System.Text;
using System.Globalization;

namespace Boost.App.Reports;

// The report screens' rules over their procedures' result sets: they work on the tables alone,
// apart from the controls that show them.

internal static class GpComparisonRules
{
    /// <summary>
    /// Widens detail in place: each rollup column except BillingGroup becomes a Grp_ column on
    /// detail, filled from the rollup row with the same BillingGroup. Both tables must have a
    /// BillingGroup column, because indexing a missing column throws.
    /// </summary>
    internal static void MergeRollupIntoBillingGroupDetail(DataTable detail, DataTable rollup)
    {
        // With no detail columns or no rollup rows, nothing is added, not even the empty Grp_
        // columns.
        if (detail.Columns.Count == 0 || rollup.Rows.Count == 0)
            return;

        // Keys are compared as strings, and a DBNull group becomes "" through ToString. When a
        // group appears twice in the rollup, only its first row is used.
        var rollupRows = rollup.Rows.Cast<DataRow>()
            .GroupBy(r => r["BillingGroup"].ToString() ?? string.Empty)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (DataColumn sourceColumn in rollup.Columns)
        {
            if (sourceColumn.ColumnName == "BillingGroup")
                continue;

            var targetName = "Grp_" + sourceColumn.ColumnName;
            // A Grp_ column that already exists keeps its own type, so the values copied into it
            // later must fit that type.
            if (!detail.Columns.Contains(targetName))
                detail.Columns.Add(targetName, sourceColumn.DataType);
        }

        foreach (DataRow detailRow in detail.Rows)
        {
            var key = detailRow["BillingGroup"].ToString() ?? string.Empty;
            // Detail rows whose group has no rollup row keep the new Grp_ columns at their
            // default, DBNull.
            if (!rollupRows.TryGetValue(key, out var match))
                continue;

            foreach (DataColumn sourceColumn in rollup.Columns)
            {
                if (sourceColumn.ColumnName == "BillingGroup")
                    continue;

                detailRow["Grp_" + sourceColumn.ColumnName] = match[sourceColumn.ColumnName];
            }
        }
    }
}

internal static class SupplierSummaryRules
{
    /// <summary>
    /// Calculates the start date of the financial year for a given date.
    /// </summary>
    /// <param name="date">The date to calculate FY start for.</param>
    /// <param name="fyStartMonth">The FY start month (1-12).</param>
    /// <returns>The start date of the financial year containing the given date.</returns>
    internal static DateTime GetFinancialYearStart(DateTime date, int fyStartMonth)
    {
        // For example, with fyStartMonth 7, a date in month 3 of year Y gives the first day of
        // month 7 of year Y-1, while a date in month 9 gives month 7 of year Y.
        if (date.Month < fyStartMonth)
            return new DateTime(date.Year - 1, fyStartMonth, 1);
        return new DateTime(date.Year, fyStartMonth, 1);
    }

    internal static string BuildFilterExpression(string searchText, bool excludeInactive,
        string dateText, string dateDefaultDisplay,
        string dateVar, string dateDefaultVar)
    {
        var expressions = new List<string>();

        if (!string.IsNullOrEmpty(searchText))
        {
            // Doubling single quotes keeps the text inside the quoted LIKE literal. The % on each
            // side makes the search a substring match on any of the seven columns.
            var escapedSearchText = searchText.Replace("'", "''");
            var searchColumns = new[] { "Supplier", "PayTo", "Contact", "PayToContact", "Email", "RemitEmail", "SalesRepEmail" };
            var conditions = searchColumns.Select(column => $"{column} LIKE '%{escapedSearchText}%'");
            expressions.Add($"({string.Join(" OR ", conditions)})");
        }

        if (excludeInactive)
        {
            expressions.Add("Status = 'ACTIVE'");
        }

        // The date condition is only considered when the displayed date text is set and differs
        // from its default. Otherwise only the search and status conditions are returned.
        if (string.IsNullOrEmpty(dateText) || dateText == dateDefaultDisplay)
            return string.Join(" AND ", expressions);

        try
        {
            // The date comes from dateVar in yyyyMMdd form, not from dateText, and is added only
            // if it parses and differs from dateDefaultVar. The #...# form is the date literal
            // syntax of DataColumn expressions.
            if (!string.IsNullOrEmpty(dateVar) && dateVar != dateDefaultVar &&
                DateTime.TryParseExact(dateVar, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateValue))
            {
                var dateString = dateValue.ToString("MM/dd/yyyy");
                expressions.Add($"LastInvDate >= #{dateString}#");
            }
        }
        catch
        {
            // Invalid date
        }

        return string.Join(" AND ", expressions);
    }
}

internal static class QuoteConversionRules
{
    internal static dynamic ComputeSalesMetrics(IEnumerable<DataRow> rows, string label, int sortOrder)
    {
        var list = rows.ToList();
        int total = list.Count;
        // A row counts as converted when ExportDate is not DBNull. The converted sums below use
        // the same test.
        int converted = list.Count(r => r["ExportDate"] != DBNull.Value);
        // A DBNull total or GP counts as 0, so such rows still count toward the averages below.
        decimal totalValue = list.Sum(r => r["QuoteTotal"] is DBNull ? 0m : Convert.ToDecimal(r["QuoteTotal"]));
        decimal convertedValue = list.Where(r => r["ExportDate"] != DBNull.Value).Sum(r => r["QuoteTotal"] is DBNull ? 0m : Convert.ToDecimal(r["QuoteTotal"]));
        decimal totalGp = list.Sum(r => r["QuoteGpDol"] is DBNull ? 0m : Convert.ToDecimal(r["QuoteGpDol"]));
        decimal convertedGp = list.Where(r => r["ExportDate"] != DBNull.Value).Sum(r => r["QuoteGpDol"] is DBNull ? 0m : Convert.ToDecimal(r["QuoteGpDol"]));

        // Days are averaged over every row with a non-null DaysToConversion, whether or not it has
        // an ExportDate.
        var days = list.Where(r => r["DaysToConversion"] != DBNull.Value)
            .Select(r => Convert.ToDouble(r["DaysToConversion"])).ToList();

        var metrics = new System.Dynamic.ExpandoObject();
        var values = (IDictionary<string, object?>)metrics;
        values["SalesRep"] = label ?? string.Empty;
        values["SortOrder"] = sortOrder;
        values["TotalQuoteCount"] = total;
        values["ConvertedQuoteCount"] = converted;
        values["TotalQuoteValue"] = Math.Round(totalValue, 2);
        values["ConvertedQuotesValue"] = Math.Round(convertedValue, 2);
        // Every division is guarded, so an empty row set gives zeros rather than throwing.
        values["AvgQuoteValue"] = total > 0 ? Math.Round(totalValue / total, 2) : 0m;
        values["AvgConvertedValue"] = converted > 0 ? Math.Round(convertedValue / converted, 2) : 0m;
        values["AvgGrossProfitPerc"] = totalValue != 0 ? Math.Round(totalGp / totalValue, 4) : 0m;
        values["ConvertedQuoteGpPerc"] = convertedValue != 0 ? Math.Round(convertedGp / convertedValue, 4) : 0m;
        values["TotalQuoteGpDol"] = Math.Round(totalGp, 2);
        values["ConvertedQuoteGpDol"] = Math.Round(convertedGp, 2);
        // Ratios are kept as fractions to four places, so 3 converted out of 8 gives 0.3750.
        values["ConversionRate"] = total > 0 ? Math.Round((decimal)converted / total, 4) : 0m;
        values["ValueConverted"] = totalValue != 0 ? Math.Round(convertedValue / totalValue, 4) : 0m;
        // Math.Round on a double rounds halves to even by default, so an average of 2.5 days gives
        // 2.
        values["AvgDaysToConversion"] = days.Count > 0 ? (int)Math.Round(days.Average()) : 0;
        return metrics;
    }
}

internal static class CwFpPurchasesRules
{
    internal static string FormatDateDisplay(string yyyymmdd)
    {
        if (yyyymmdd.Length != 8) return yyyymmdd;
        // Reorders an 8-character yyyyMMdd string as dd/MM/yy, so "abcdefgh" comes out as
        // "gh/ef/cd". Text of any other length is returned unchanged.
        return $"{yyyymmdd.Substring(6, 2)}/{yyyymmdd.Substring(4, 2)}/{yyyymmdd.Substring(2, 2)}";
    }

    internal static bool IsDetailTotalRow(DataRow row)
    {
        string level = row["LevelType"].ToString() ?? "";
        // Only these three LevelType values mark total rows, and the match is exact and
        // case-sensitive.
        return level is "Customer Total" or "Product Code Total" or "Product Total";
    }
}

internal static class RescheduledJobsRules
{
    /// <summary>
    ///     Builds the DataTable filter expression based on current filter values
    /// </summary>
    internal static string BuildFilterExpression(string thresholdText, string searchText)
    {
        var conditions = new List<string>();

        // Reschedule threshold filter
        if (int.TryParse(thresholdText, out var threshold) && threshold > 0)
            conditions.Add($"(StartReschedules >= {threshold} OR ComplReschedules >= {threshold})");

        // Search filter
        searchText = searchText.Trim();
        if (!string.IsNullOrEmpty(searchText))
            conditions.Add($"ZENLAVO_Order LIKE '%{searchText.Replace("'", "''")}%'");

        return string.Join(" AND ", conditions);
    }
}

internal static class AdjustmentsReportRules
{
    public class StoreSummaryRow
    {
        public string Store { get; init; } = string.Empty;
        public string StoreName { get; init; } = string.Empty;
        public decimal Plus { get; init; }
        public decimal Minus { get; init; }
        public decimal Net { get; init; }
        public bool IsGrandTotal { get; init; }
        public string SortKey { get; init; } = string.Empty;
    }

    internal static string BuildFilterExpression(bool includeTransfers, string searchText)
    {
        var filters = new List<string>();

        if (!includeTransfers)
            filters.Add("IsTransfer = 0");

        searchText = searchText.Trim();

        if (string.IsNullOrEmpty(searchText))
            return string.Join(" AND ", filters);

        var escapedBuilder = new StringBuilder();
        foreach (char ch in searchText)
        {
            // In DataColumn LIKE patterns, [, ], * and % are escaped by enclosing each in
            // brackets, so "50%" becomes "50[%]". A single quote is doubled so the literal stays
            // closed.
            if (ch is '[' or ']' or '*' or '%')
                escapedBuilder.Append('[').Append(ch).Append(']');
            else if (ch == '\'')
                escapedBuilder.Append("''");
            else
                escapedBuilder.Append(ch);
        }

        string escapedText = escapedBuilder.ToString();

        filters.Add(
            $"(Supplier LIKE '%{escapedText}%' OR " +
            $"AP_Invoice_Num LIKE '%{escapedText}%' OR " +
            $"StyleItem LIKE '%{escapedText}%' OR " +
            $"ColorDesc LIKE '%{escapedText}%' OR " +
            $"Invent_Num LIKE '%{escapedText}%')");

        return string.Join(" AND ", filters);
    }

    /// <summary>One row per store (Plus, Minus, Net of the adjustment costs), then the grand total.</summary>
    internal static List<StoreSummaryRow> BuildStoreSummary(IEnumerable<DataRow> rows,
        Func<string, (string gui_Store, string gui_StoreName)> lookupStoreDisplay)
    {
        var storeGroups = rows
            .GroupBy(r => r["Store_Loc"].ToString() ?? "")
            .Select(g =>
                {
                    (string gui_Store, string gui_StoreName) storeInfo = lookupStoreDisplay(g.Key);

                    // Rows with a DBNull CalcGrossMat are left out, and a DBNull Store_Loc groups
                    // under "". lookupStoreDisplay is called once per group.
                    List<decimal>? validCosts = g
                        .Where(r => r["CalcGrossMat"] != DBNull.Value)
                        .Select(r => Convert.ToDecimal(r["CalcGrossMat"]))
                        .ToList();

                    // Zero costs fall into neither sum. Costs of 10, -4 and 0 give Plus 10, Minus
                    // -4 and Net 6.
                    decimal plusTotal = validCosts.Where(v => v > 0).Sum();
                    decimal minusTotal = validCosts.Where(v => v < 0).Sum();

                    return new StoreSummaryRow
                    {
                        Store = storeInfo.gui_Store,
                        StoreName = storeInfo.gui_StoreName,
                        Plus = plusTotal, Minus = minusTotal, Net = plusTotal + minusTotal,
                        SortKey = g.Key
                    };
                }
            )
            .OrderBy(s => s.SortKey)
            .ToList();

        // The grand total is appended after sorting, so it always comes last. With no rows at all,
        // it is the only entry and all its totals are zero.
        storeGroups.Add(new StoreSummaryRow
        {
            Store = "",
            StoreName = "Grand Total",
            Plus = storeGroups.Sum(s => s.Plus),
            Minus = storeGroups.Sum(s => s.Minus),
            Net = storeGroups.Sum(s => s.Net),
            SortKey = "ZZZZ",
            IsGrandTotal = true
        });

        return storeGroups;
    }
}
