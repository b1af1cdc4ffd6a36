/*
 * Exercises the report rule helpers on small in-memory tables: adjustment summaries and filters,
 * merging a GP rollup into detail rows, quote conversion metrics and the dashboard built from
 * them, supplier and rescheduled-job filters, date display, the Excel export header, the column
 * filter engine and the navigation guard. Most tests build a DataTable with Table, hand it or its
 * rows to a static rule method, and check the result. Generated filter strings are run through
 * DataTable.Select, so the parser that will read them confirms their escaping.
 */
using System.Data;
using System.Globalization;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Reports;
using Boost.App.Reports.Components.ColumnFilter;
using ClosedXML.Excel;
using LiveChartsCore.SkiaSharpView;

namespace Boost.Tests.Reports;

public class StandardReportTests
{
    /// <summary>
    /// The column spec is a comma list of Name or Name:Type, where Type is a System type name such
    /// as Decimal or Int32; a column without a suffix is a string. Each row array must line up with
    /// the columns, and a null cell is stored as DBNull.Value.
    /// </summary>
    private static DataTable Table(string columns, params object?[][] rows)
    {
        var table = new DataTable();
        foreach (var c in columns.Split(','))
        {
            var parts = c.Split(':');
            table.Columns.Add(parts[0], parts.Length > 1 ? Type.GetType("System." + parts[1])! : typeof(string));
        }
        foreach (var r in rows) table.Rows.Add(r.Select(v => v ?? DBNull.Value).ToArray());
        return table;
    }

    [Fact]
    public void Adjustments_SummaryPerStoreAndGrandTotal_AndSearchEscaping()
    {
        // For store 2, Plus is 10 + 3 = 13 and Minus is -4, so Net is 9; the zero row changes
        // neither. For store 1, the null amount adds nothing, giving -1.5. Store 1 is expected
        // first even though its rows come last. The third entry is the grand total: 13, -5.5 and
        // 7.5.
        var rows = Table("Store_Loc,CalcGrossMat:Decimal", ["2", 10m], ["2", -4m], ["2", 3m], ["2", 0m], ["1", null], ["1", -1.5m]);
        var summary = AdjustmentsReportRules.BuildStoreSummary(rows.AsEnumerable(), code => ("S" + code, "Store " + code));

        Assert.Equal([("S1", 0m, -1.5m, -1.5m), ("S2", 13m, -4m, 9m)], summary.Take(2).Select(s => (s.Store, s.Plus, s.Minus, s.Net)));
        Assert.Equal(("Grand Total", 13m, -5.5m, 7.5m, true), (summary[2].StoreName, summary[2].Plus, summary[2].Minus, summary[2].Net, summary[2].IsGrandTotal));

        // With false and a search of only spaces, the whole expression is the transfer test.
        Assert.Equal("IsTransfer = 0", AdjustmentsReportRules.BuildFilterExpression(false, "  "));
        // The surrounding spaces are dropped and the quote is doubled. Each of %, [, ] and * is
        // wrapped in brackets so that LIKE reads it as a literal character.
        var filter = AdjustmentsReportRules.BuildFilterExpression(true, " O'Brien 50%[x]* ");
        Assert.StartsWith("(Supplier LIKE '%O''Brien 50[%][[]x[]][*]%' OR ", filter);
        // Both rows have IsTransfer 0, so only the search decides. Just the row whose supplier
        // holds those exact characters may match.
        var table = Table("Supplier,AP_Invoice_Num,StyleItem,ColorDesc,Invent_Num,IsTransfer:Int32", ["O'Brien 50%[x]*", "", "", "", "", 0], ["Other", "", "", "", "", 0]);
        Assert.Single(table.Select(filter));
    }

    [Fact]
    public void GpComparison_RollupIsCopiedOntoItsGroupsDetailRows()
    {
        // The null detail group takes the 7 from the empty-string rollup group. B1 takes the first
        // of its two rollup rows, 500 rather than 900. B2 has no rollup row and gets DBNull.
        var detail = Table("BillingGroup,OrderNumber", ["B1", "1"], ["B1", "2"], ["B2", "3"], [null, "4"]);
        var rollup = Table("BillingGroup,QuotedGP:Decimal", ["B1", 500m], ["B1", 900m], ["", 7m]);
        GpComparisonRules.MergeRollupIntoBillingGroupDetail(detail, rollup);

        Assert.Equal(typeof(decimal), detail.Columns["Grp_QuotedGP"]!.DataType);
        Assert.Equal([500m, 500m, DBNull.Value, 7m], detail.AsEnumerable().Select(r => r["Grp_QuotedGP"]));

        // An empty rollup adds no column to the detail table.
        var untouched = Table("BillingGroup", ["B1"]);
        GpComparisonRules.MergeRollupIntoBillingGroupDetail(untouched, Table("BillingGroup,QuotedGP:Decimal"));
        Assert.Single(untouched.Columns);
    }

    [Fact]
    public void QuoteConversion_SalesMetrics_AndDashboardSeries()
    {
        // The two rows with an export date and days count as converted, so ConversionRate is 2 / 4
        // = 0.5. Value sums skip the all-null row: 10000 in total and 2500 converted, which gives
        // 0.25. GP is 1550 / 10000 = 0.155 overall and 550 / 2500 = 0.22 for converted quotes.
        // Average days are (3 + 8) / 2 = 5.5, expected as 6. AvgQuoteValue divides by all four
        // rows: 10000 / 4.
        var quotes = Table("ExportDate:DateTime,QuoteTotal:Decimal,QuoteGpDol:Decimal,DaysToConversion:Int32",
            [new DateTime(2026, 1, 5), 1000m, 250m, 3], [new DateTime(2026, 1, 9), 1500m, 300m, 8], [null, 7500m, 1000m, null], [null, null, null, null]);
        var m = (IDictionary<string, object?>)QuoteConversionRules.ComputeSalesMetrics(quotes.AsEnumerable(), "Ann", 1);

        Assert.Equal((4, 2, 10000m, 2500m), ((int)m["TotalQuoteCount"]!, (int)m["ConvertedQuoteCount"]!, (decimal)m["TotalQuoteValue"]!, (decimal)m["ConvertedQuotesValue"]!));
        Assert.Equal((0.5m, 0.25m, 0.155m, 0.22m), ((decimal)m["ConversionRate"]!, (decimal)m["ValueConverted"]!, (decimal)m["AvgGrossProfitPerc"]!, (decimal)m["ConvertedQuoteGpPerc"]!));
        Assert.Equal((6, 2500m, 1250m), ((int)m["AvgDaysToConversion"]!, (decimal)m["AvgQuoteValue"]!, (decimal)m["AvgConvertedValue"]!));
        // With no rows, the rates and averages are zero rather than a division by zero.
        var empty = (IDictionary<string, object?>)QuoteConversionRules.ComputeSalesMetrics([], "None", 1);
        Assert.Equal((0m, 0m, 0), ((decimal)empty["ConversionRate"]!, (decimal)empty["AvgQuoteValue"]!, (int)empty["AvgDaysToConversion"]!));

        static IDictionary<string, object?> Rep(string name, int sortOrder, int quotes, decimal rate) => new Dictionary<string, object?>
        {
            ["SalesRep"] = name, ["SortOrder"] = sortOrder, ["TotalQuoteCount"] = quotes, ["ConversionRate"] = rate,
        };
        // The rate text depends on the current culture, so the culture is pinned for Build. The
        // finally block restores it even if Build throws.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-AU");
        QuoteConversionDashboardViewModel vm;
        try
        {
            vm = QuoteConversionDashboardViewModel.Build(
                new Dictionary<string, object?> { ["TotalQuoteCount"] = 3, ["ConvertedQuoteCount"] = 5, ["ConversionRate"] = 0.2534m },
                [Rep("STORE AVERAGE", 0, 40, 0.3m), Rep("Bob", 1, 10, 0.6m), Rep("Ann", 1, 12, 0.2m), Rep("New", 1, 2, 1m)],
                []);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        // The converted count 5 exceeds the total 3, and the unconverted count is expected to stop
        // at 0.
        Assert.Equal(0, vm.UnconvertedCount);
        Assert.Equal("25.34%", vm.ConversionRateText);
        // The STORE AVERAGE entry, with sort order 0 and rate 0.3, gives no bar. The single series
        // holds the three reps' rates as percentages: 0.2 → 20, 0.6 → 60 and 1 → 100.
        var bars = Assert.IsType<RowSeries<double>>(Assert.Single(vm.RepConversionSeries));
        Assert.Equal([20d, 60d, 100d], bars.Values!);
        Assert.Single(vm.RepConversionSections);
    }

    [Fact]
    public void SupplierSummary_FilterExpression_AndFinancialYearStart()
    {
        // With a July start, a March date maps to the previous year's July and an August date to
        // the same year's July.
        Assert.Equal(new DateTime(2024, 7, 1), SupplierSummaryRules.GetFinancialYearStart(new DateTime(2025, 3, 15), 7));
        Assert.Equal(new DateTime(2025, 7, 1), SupplierSummaryRules.GetFinancialYearStart(new DateTime(2025, 8, 15), 7));

        var suppliers = Table("Supplier,PayTo,Contact,PayToContact,Email,RemitEmail,SalesRepEmail,Status,LastInvDate:DateTime",
            ["Acme", "", "Jo O'Neil", "", "", "", "", "ACTIVE", new DateTime(2025, 3, 10)],
            ["Beta", "", "O'Neil", "", "", "", "", "INACTIVE", new DateTime(2025, 3, 10)],
            ["Gamma", "", "O'Neil", "", "", "", "", "ACTIVE", new DateTime(2025, 2, 1)]);
        // Acme stays because its contact matches the search. Beta drops out on INACTIVE status,
        // and Gamma drops out because its last invoice date is earlier than the entered date.
        var filter = SupplierSummaryRules.BuildFilterExpression("O'Neil", true, "05/03/2025", "dd/mm/yyyy", "20250305", "");
        Assert.Equal(["Acme"], suppliers.Select(filter).Select(r => (string)r["Supplier"]));
        // A typed date that still equals the mask adds no date clause, which leaves only the
        // status test.
        Assert.Equal("Status = 'ACTIVE'", SupplierSummaryRules.BuildFilterExpression("", true, "dd/mm/yyyy", "dd/mm/yyyy", "", ""));
    }

    [Fact]
    public void RescheduledJobs_ThresholdAndSearch()
    {
        // A numeric threshold matches a job when either reschedule count reaches it.
        Assert.Equal("(StartReschedules >= 5 OR ComplReschedules >= 5)", RescheduledJobsRules.BuildFilterExpression("5", ""));
        // A zero threshold adds no count clause, and the search is trimmed with its quote doubled.
        Assert.Equal("ZENLAVO_Order LIKE '%O''1%'", RescheduledJobsRules.BuildFilterExpression("0", " O'1 "));
        // A threshold that isn't a number, with no search, gives an empty expression.
        Assert.Equal("", RescheduledJobsRules.BuildFilterExpression("x", ""));
    }

    [Fact]
    public void CwFp_DateDisplay_AndDetailTotals()
    {
        // An eight-digit yyyyMMdd value becomes day/month/two-digit year. A value not in that form
        // comes back unchanged.
        Assert.Equal("31/07/24", CwFpPurchasesRules.FormatDateDisplay("20240731"));
        Assert.Equal("2024-07", CwFpPurchasesRules.FormatDateDisplay("2024-07"));
        var rows = Table("LevelType", ["Customer Total"], ["Product Code Total"], ["Product Total"], ["Detail"]);
        Assert.Equal([true, true, true, false], rows.AsEnumerable().Select(CwFpPurchasesRules.IsDetailTotalRow));
    }

    [Fact]
    public void ExportService_WritesTitleAndFilterSummary()
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Report");
        // The test only checks that both filter values reach some used cell, not which cell.
        ReportExportService.ExportParametersToWorksheetWithFilters(sheet, "Supplier Summary", "Search: acme\nStatus: Active");

        Assert.Equal("Supplier Summary", sheet.Cell(1, 2).GetString());
        Assert.Equal("Report Generated:", sheet.Cell(3, 1).GetString());
        var written = sheet.CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains(written, v => v.Contains("acme"));
        Assert.Contains(written, v => v.Contains("Active"));
    }

    [Fact]
    public void ColumnFilterEngine_CountsIgnoreTheColumnsOwnSelection()
    {
        // Row i takes stores[i] and types[i]; row 3 has a blank store.
        string[] stores = ["A", "A", "B", "", "B"];
        string[] types = ["X", "Y", "X", "X", "Y"];
        var engine = new ColumnFilterEngine(
        [
            new ColumnFilterSource("Store", i => stores[i]),
            new ColumnFilterSource("Type", i => types[i]),
        ], stores.Length);

        // Filtering Type to X keeps rows 0, 2 and 3.
        engine.SetSelection("Type", ["X"]);
        var result = engine.Compute();
        Assert.Equal([true, false, true, true, false], result.RowMask);
        // Store counts come from the rows that pass the other columns' filters: A from row 0, B
        // from row 2, and row 3's blank shown as BlankDisplay.
        Assert.Equal([(ColumnFilterEngine.BlankDisplay, 1), ("A", 1), ("B", 1)],
            engine.GetOptions("Store", result).Select(o => (o.Display, o.Count)).OrderBy(o => o.Display, StringComparer.Ordinal));
        // Type's own options ignore its selection and count all five rows: X three times and Y
        // twice, with X marked.
        Assert.Equal([("X", 3, true), ("Y", 2, false)], engine.GetOptions("Type", result).Select(o => (o.Value, o.Count, o.IsSelected)));

        // The search "b" matches store B regardless of case. Together with the Type filter, it
        // leaves only row 2.
        engine.SetSearchText("b");
        Assert.Equal(1, engine.Compute().MatchedRowCount);
        Assert.Equal(["X"], Assert.Single(engine.GetActiveFilters()).SelectedDisplays);
    }

    /// <summary>
    /// A report stub that always gives a leave-blocked reason, so it acts as a report in the middle
    /// of a run.
    /// </summary>
    private sealed class BusyReport : IReportControl
    {
        public Task InitializeControlAsync() => Task.CompletedTask;
        public void SetGlobalLoadingService(ILoadingService globalLoadingService) { }
        public string LeaveBlockedReason => "A run is in progress.";
        public void Dispose() { }
    }

    [Fact]
    public void LeaveGuard_BlocksOnlyContentReplacingNavigation()
    {
        var busy = new BusyReport();
        // Of these five calls, only the move to another report is blocked. The action item, the
        // assistant report, a true final argument and an object that isn't an IReportControl all
        // give null.
        Assert.Equal("A run is in progress.", ReportControlLeaveGuard.NavigationBlockedReason(busy, NavigationItemType.Report, "GPcomparison", false));
        Assert.Null(ReportControlLeaveGuard.NavigationBlockedReason(busy, NavigationItemType.Action, "Logout", false));
        Assert.Null(ReportControlLeaveGuard.NavigationBlockedReason(busy, NavigationItemType.Report, "AiAssistant", false));
        Assert.Null(ReportControlLeaveGuard.NavigationBlockedReason(busy, NavigationItemType.Report, "GPcomparison", true));
        Assert.Null(ReportControlLeaveGuard.NavigationBlockedReason(new object(), NavigationItemType.Report, "GPcomparison", false));
    }
}
