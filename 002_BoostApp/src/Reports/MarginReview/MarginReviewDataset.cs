using System.Data;
using System.Globalization;

using Boost.App.Core.Data;

namespace Boost.App.Reports.MarginReview;

/// <summary>
/// The Margin Review shaped into the flat tables the report calculates over: one
/// row per invoice (to sort, total and classify by) and one per invoice line (to
/// print, with the order's own figures repeated on it so a line is enough to see
/// why it landed where it did).
/// </summary>
/// <remarks>
/// The whole thing is decimal. Money cannot be floated, and for the same reason
/// the percentages are computed as decimals rather than handed to the front end
/// to divide - two parts of the report computing the same number in their own
/// terms is a reconcile problem.
/// </remarks>
public sealed class MarginReviewDataset
{
    public const string Unclassified = "Unclassified";

    public const string Classification = "Classification";
    public const string ReviewPriority = "ReviewPriority";
    public const string Type = "Type";
    public const string GPDollars = "GPDollars";
    public const string GPPercent = "GPPercent";

    /// <summary>The billing group's GP % over its orders in this report, on every row of it.</summary>
    public const string BgGpDel = "BgGpDel";
    /// <summary>The GP % of the whole billing group, over all of its own orders.</summary>
    public const string BgGpAll = "BgGpAll";
    /// <summary>
    /// Whether some of this order's billing group falls outside the date range,
    /// and so is not all in the report.
    /// </summary>
    public const string PartialGroup = "PartialGroup";

    /// <summary>Ship-to, joined, so a report can show where the order actually went.</summary>
    public const string ShipAddress = "ShipAddress";
    public const string Highlight = "Highlight";
    /// <summary>
    /// The per-order rollup the line report groups by: the order itself, its
    /// figures, its billing group's GP %, and its classification. The same text is
    /// carried on each of the order's lines in <see cref="Detailed"/>.
    /// </summary>
    public const string OrderBand = "OrderBand";

    private static readonly string[] OrderColumnsOnLines =
    [
        "GroupHeadSeqNum", "BillingGroup", "Store", "StoreName", "Customer", "PONumber",
        "OrderType", "OrderDate", "DeliveredDate", "GeneratedDate", "Salesperson", "JobType"
    ];

    /// <summary>
    /// GP % for display, held to fit the report's width. A charge against little or
    /// no sale takes the figure far beyond any band; only the display is capped,
    /// the real figure is what the classification works from.
    /// </summary>
    public const decimal GpPercentCap = 9.9999m;

    /// <param name="orders">
    /// The query's own table, unchanged - the summary is a copy of it with the
    /// derived columns added.
    /// </param>
    public static MarginReviewDataset Build(DataTable orders, DataTable lines, DataTable members, DataTable memberLines, IReadOnlyCollection<MarginRule> rules)
    {
        // Excluded orders are left out of the report and of the classification.
        var included = orders.AsEnumerable().Where(o => !o.Field<bool>("Excluded")).ToList();

        var linesByOrder = lines.AsEnumerable()
            .GroupBy(l => l.Field<int>("HeaderSeqNum"))
            .ToDictionary(g => g.Key, g => g.ToList());

        // Orders with no lines still get classified, with an empty item list, rather than being
        // dropped.
        var classified = MarginClassifier.ClassifyOrders(rules, included.Select(o => new MarginOrder(
            o.Field<int>("HeaderSeqNum"),
            o.Field<int?>("GroupHeadSeqNum"),
            o.Field<decimal>("TotalSale"),
            o.Field<decimal>("TotalCost"),
            LinesOf(linesByOrder, o).Select(l => l.Field<string>("StyleItem")!).ToList())).ToList());

        // The group's totals in this report, alongside the whole group's.
        var groupTotals = Totals(included);

        // Shared-invoice orders are kept out of the whole-group totals, and Totals also drops
        // excluded ones, so BG GP% All is worked over the group's booked, non-shared orders only.
        var wholeGroup = Totals(members.AsEnumerable().Where(o => !IsSharedInvoice(o)));

        // How many of a group's own orders the date range actually covers, so a
        // group that is only partly in the report can be flagged.
        var membersInRange = members.AsEnumerable()
            .Where(o => !IsSharedInvoice(o) && o.Field<int?>("GroupHeadSeqNum") is not null)
            .GroupBy(o => o.Field<int>("GroupHeadSeqNum"))
            .ToDictionary(g => g.Key, g => (InRange: g.Count(o => o.Field<bool>("DeliveredInRange")), Total: g.Count()));

        var summary = orders.Clone();
        AddDerivedOrderColumns(summary);
        var bands = new Dictionary<int, string>();

        foreach (var o in included)
        {
            var row = summary.NewRow();
            // The summary is a clone of the orders schema, so the query's columns copy across by
            // position; the derived columns are added after the clone and come after them, so they
            // are untouched by this copy.
            row.ItemArray = o.ItemArray;

            var headerSeq = o.Field<int>("HeaderSeqNum");
            var group = o.Field<int?>("GroupHeadSeqNum");

            var sale = o.Field<decimal>("TotalSale");
            var cost = o.Field<decimal>("TotalCost");

            // An order the classifier returned nothing for gets the Unclassified text and an empty
            // priority, never null.
            var classification = classified.GetValueOrDefault(headerSeq);
            var orderTotals = new GroupTotals(Count: 1, sale, cost);
            // A grouped order always has an entry in groupTotals, because every included order fed
            // Totals and only the grouped ones reach the lookup; an order with no group stands as
            // a group of one, with its own figures as the group's.
            var bg = group is not null ? groupTotals[group.Value] : orderTotals;
            // Where the members table has nothing for the group, the in-report totals stand in for
            // the whole group, so both columns show the same figure rather than a blank.
            var bgAll = group is not null ? wholeGroup.GetValueOrDefault(group.Value, bg) : orderTotals;

            // An order with no group, or with a group missing from the members table, counts as
            // wholly in range (1 of 1), so it is never flagged partial.
            var (inRange, total) = group is not null && membersInRange.TryGetValue(group.Value, out var counts)
                ? counts
                : (1, 1);
            var partial = MarginHighlight.IsPartialGroup(inRange, total);

            row[Classification] = classification?.Classification ?? Unclassified;
            row[ReviewPriority] = classification?.ReviewPriority ?? "";
            // A negative sale is taken as a credit; a zero sale counts as an invoice.
            row[Type] = sale < 0 ? "Credit" : "INV";
            row[GPDollars] = sale - cost;
            // The capture stays real; the display caps.
            var gp = orderTotals.GpPercent;
            row[GPPercent] = Shown(gp);
            row[BgGpDel] = Shown(bg.GpPercent);
            row[BgGpAll] = Shown(bgAll.GpPercent);
            row[PartialGroup] = partial;
            row[ShipAddress] = JoinAddress(o);
            summary.Rows.Add(row);

            // The band is built from the finished summary row, so it must come after the derived
            // columns are set; it is keyed by order so each detail line can carry its order's
            // text.
            bands[headerSeq] = Band(o, row);
        }

        var detailed = BuildDetailed(orders, lines, summary, linesByOrder, bands);

        // The maximum of nullable values is null on an empty source, so a wide-open
        // range on an empty database is still a reasonable run.
        var maxCostingSeq = orders.AsEnumerable().Max(o => o.Field<int?>("CostingSeq"));

        // The excluded count is what is left after taking off the included orders and the excluded
        // shared-invoice ones; a shared order that is included is already taken off with the first.
        return new MarginReviewDataset(summary, detailed, members, memberLines, maxCostingSeq,
            excludedCount: orders.Rows.Count - included.Count - orders.AsEnumerable().Count(o => o.Field<bool>("Excluded") && IsSharedInvoice(o)),
            sharedInvoiceCount: orders.AsEnumerable().Count(IsSharedInvoice));
    }

    /// <summary>
    /// Whether the order shares its invoice number with another order of the same
    /// customer.
    /// </summary>
    private static bool IsSharedInvoice(DataRow order) => order.Field<bool>("IsSharedInvoice");

    public DataTable Summary { get; }
    public DataTable Detailed { get; }
    /// <summary>The billing group's own orders, every one of them.</summary>
    public DataTable Members { get; }
    /// <summary>
    /// The billing group's own orders' lines, every one of them, whether or not an
    /// order is in this report - so drilling into a group can show the lines of
    /// the orders the report left out as well.
    /// </summary>
    public DataTable MemberLines { get; }
    /// <summary>The highest costing run any order has been costed with, or null with no orders at all.</summary>
    public int? MaxCostingSeq { get; }
    /// <summary>Orders left out of the report, other than those counted as sharing an invoice number.</summary>
    public int ExcludedCount { get; }
    /// <summary>
    /// Orders whose invoice number also appears on another order within its own
    /// customer.
    /// </summary>
    public int SharedInvoiceCount { get; }

    private MarginReviewDataset(DataTable summary, DataTable detailed, DataTable members, DataTable memberLines,
        int? maxCostingSeq, int excludedCount, int sharedInvoiceCount)
    {
        Summary = summary;
        Detailed = detailed;
        Members = members;
        MemberLines = memberLines;
        MaxCostingSeq = maxCostingSeq;
        ExcludedCount = excludedCount;
        SharedInvoiceCount = sharedInvoiceCount;
    }

    /// <summary>
    /// What one billing group contributes: the count and the two additive totals.
    /// The GP % is derived from them, never stored, because summing percentages
    /// does not give the group's percentage.
    /// </summary>
    private readonly record struct GroupTotals(int Count, decimal Sales, decimal Cost)
    {
        public decimal? GpPercent => MarginClassifier.GpPercent(Sales, Cost);
    }

    /// <summary>Every billing group's totals over the given orders, excluded ones left out.</summary>
    private static Dictionary<int, GroupTotals> Totals(IEnumerable<DataRow> orders) =>
        // An order without a billing group belongs to none of them.
        orders.Where(o => !o.Field<bool>("Excluded") && o.Field<int?>("GroupHeadSeqNum") is not null)
            .GroupBy(o => o.Field<int>("GroupHeadSeqNum"))
            .ToDictionary(g => g.Key, g => new GroupTotals(
                Count: g.Count(),
                Sales: g.Sum(o => o.Field<decimal>("TotalSale")),
                Cost: g.Sum(o => o.Field<decimal>("TotalCost"))));

    /// <summary>
    /// The display GP %, held to <see cref="GpPercentCap"/> either way, or DBNull
    /// where there is no figure.
    /// </summary>
    /// <remarks>
    /// Shared with the detail rows so the band and its lines cannot disagree about
    /// what a GP % shows as.
    /// </remarks>
    public static object Shown(decimal? gpPercent) =>
        gpPercent is { } gp ? Math.Clamp(gp, -GpPercentCap, GpPercentCap) : DBNull.Value;

    private static void AddDerivedOrderColumns(DataTable table)
    {
        table.Columns.Add(Classification, typeof(string));
        table.Columns.Add(ReviewPriority, typeof(string));
        table.Columns.Add(Type, typeof(string));
        table.Columns.Add(GPDollars, typeof(decimal));
        table.Columns.Add(GPPercent, typeof(decimal));
        table.Columns.Add(BgGpDel, typeof(decimal));
        table.Columns.Add(BgGpAll, typeof(decimal));
        table.Columns.Add(PartialGroup, typeof(bool));
        table.Columns.Add(ShipAddress, typeof(string));
    }

    private static IEnumerable<DataRow> LinesOf(Dictionary<int, List<DataRow>> linesByOrder, DataRow order) =>
        linesByOrder.GetValueOrDefault(order.Field<int>("HeaderSeqNum"), []);

    /// <summary>
    /// The detailed table: every invoice line of the orders in the summary, with
    /// its order's own figures, classification and ship-to repeated on the line,
    /// the line's own GP, and its invoice's band.
    /// </summary>
    private static DataTable BuildDetailed(DataTable orders, DataTable lines, DataTable summary,
        Dictionary<int, List<DataRow>> linesByOrder, Dictionary<int, string> bands)
    {
        var table = lines.Clone();

        // The order columns, and the derived ones, repeated on every line so the
        // report reads straight down.
        foreach (var name in OrderColumnsOnLines)
            table.Columns.Add(name, orders.Columns[name].DataType);
        table.Columns.Add(Classification, typeof(string));
        table.Columns.Add(ReviewPriority, typeof(string));
        table.Columns.Add(Type, typeof(string));
        table.Columns.Add(ShipAddress, typeof(string));
        table.Columns.Add(PartialGroup, typeof(bool));
        table.Columns.Add(GPDollars, typeof(decimal));
        table.Columns.Add(GPPercent, typeof(decimal));
        table.Columns.Add(Highlight, typeof(string));
        table.Columns.Add(OrderBand, typeof(string));

        // The summary holds only included orders, so lines of excluded orders never reach the
        // detailed table; an included order with no lines gets no detail row at all.
        foreach (DataRow band in summary.Rows)
        {
            var headerSeq = band.Field<int>("HeaderSeqNum");
            if (!linesByOrder.TryGetValue(headerSeq, out var orderLines))
                continue;

            foreach (var line in orderLines)
            {
                var row = table.NewRow();

                foreach (DataColumn column in lines.Columns)
                    row[column.ColumnName] = line[column];

                foreach (var name in OrderColumnsOnLines)
                    row[name] = band[name];
                foreach (var name in new[] { Classification, ReviewPriority, Type, ShipAddress, PartialGroup })
                    row[name] = band[name];

                var sale = line.Field<decimal>("TotalSale");
                var cost = line.Field<decimal>("TotalCost");
                row[GPDollars] = sale - cost;
                row[GPPercent] = Shown(MarginClassifier.GpPercent(sale, cost));
                // The line count passed in is the order's own, so the highlight for a line can
                // depend on how many lines share its order.
                row[Highlight] = MarginHighlight.Label(MarginHighlight.ForLine(sale, cost, line.Field<string>("StyleItem")!, orderLines.Count));
                row[OrderBand] = bands[headerSeq];

                table.Rows.Add(row);
            }
        }
        return table;
    }

    /// <summary>
    /// Given an order, its billing group: every one of the group's own orders with
    /// its lines, each under a band that says whether the order is in this report,
    /// and a label with the group's totals.
    ///
    /// Without a group, the order is a group of one. Where the group has no member
    /// rows, the orders of this report and their detailed lines stand in for them.
    /// </summary>
    public MarginBillingGroup BillingGroupOf(int headerSeqNum)
    {
        // First throws if the order is not in the summary, so this is only for orders of this
        // report.
        var any = Summary.AsEnumerable().First(o => o.Field<int>("HeaderSeqNum") == headerSeqNum);
        var group = any.Field<int?>("GroupHeadSeqNum");

        var orders = group is not null
            ? Summary.AsEnumerable().Where(o => o.Field<int?>("GroupHeadSeqNum") == group).ToList()
            : [any];
        var members = group is not null
            ? Members.AsEnumerable().Where(o => o.Field<int?>("GroupHeadSeqNum") == group).ToList()
            : [];
        // The members table takes priority; the report's own orders stand in only when it has none
        // for this group.
        var orderList = members.Count > 0 ? members : orders;
        var reportSeqs = orders.Select(o => o.Field<int>("HeaderSeqNum")).ToHashSet();
        var orderSeqs = orderList.Select(o => o.Field<int>("HeaderSeqNum")).ToHashSet();

        // Lines come from the same source as the orders, so the orders and their lines stay
        // consistent whichever source is used.
        var linesSource = members.Count > 0 ? MemberLines : Detailed;
        var lineRows = linesSource.AsEnumerable().Where(l => orderSeqs.Contains(l.Field<int>("HeaderSeqNum"))).ToList();
        var linesByOrder = lineRows.GroupBy(l => l.Field<int>("HeaderSeqNum")).ToDictionary(g => g.Key, g => g.ToList());

        var table = new DataTable();
        // The output always follows the member-lines schema; when the detailed lines stand in,
        // each column is read by name, so they must carry every member-lines column.
        foreach (DataColumn column in MemberLines.Columns)
            table.Columns.Add(column.ColumnName, column.DataType);
        table.Columns.Add(GPDollars, typeof(decimal));
        table.Columns.Add(GPPercent, typeof(decimal));
        table.Columns.Add(Highlight, typeof(string));
        table.Columns.Add(OrderBand, typeof(string));

        var rowCount = 0;
        foreach (var order in orderList)
        {
            var headerSeq = order.Field<int>("HeaderSeqNum");
            var band = MemberBand(order, MemberStatus(order, reportSeqs.Contains(headerSeq)));
            var orderLines = linesByOrder.GetValueOrDefault(headerSeq, []);

            // An order with no lines would vanish from the group report; it gets
            // one row that says so, under its own band.
            if (orderLines.Count == 0)
            {
                // The placeholder row sets only the key, order number and band; the rest stays
                // DBNull, and it is not counted in rowCount.
                var blank = table.NewRow();
                blank["HeaderSeqNum"] = headerSeq;
                blank["OrderNumber"] = order["OrderNumber"];
                blank["StyleItem"] = "(no lines)";
                blank[OrderBand] = band;
                table.Rows.Add(blank);
                continue;
            }

            foreach (var line in orderLines)
            {
                var row = table.NewRow();
                foreach (DataColumn column in MemberLines.Columns)
                    row[column.ColumnName] = line[column.ColumnName];

                var sale = line.Field<decimal>("TotalSale");
                var cost = line.Field<decimal>("TotalCost");
                row[GPDollars] = sale - cost;
                row[GPPercent] = Shown(MarginClassifier.GpPercent(sale, cost));
                row[Highlight] = MarginHighlight.Label(MarginHighlight.ForLine(sale, cost, line.Field<string>("StyleItem")!, orderLines.Count));
                row[OrderBand] = band;

                table.Rows.Add(row);
                rowCount++;
            }
        }

        // BG GP% Del is taken over the report's own orders, shared ones included, whereas the
        // sale, cost and All figures leave shared ones out.
        var inReport = TotalsOf(orders);

        // The group's sale, cost and whole-group GP leave out the orders that share
        // an invoice number.
        var netted = TotalsOf(orderList.Where(o => !IsSharedInvoice(o)).ToList());
        // The group number is read from the order asked for; every order of the group is expected
        // to carry the same one, and an order without a group has none.
        var bgNumber = any.Field<string>("BillingGroup")?.Trim() ?? string.Empty;
        const string SummarySeparator = "   |   ";
        var label = $"{bgNumber}{SummarySeparator}{orderList.Count:N0} {(orderList.Count == 1 ? "order" : "orders")}, "
            + $"{orders.Count:N0} in this report{SummarySeparator}"
            + $"Sale {Money(netted.Sales)}{SummarySeparator}"
            + $"Cost {Money(netted.Cost)}{SummarySeparator}"
            + $"GP$ {Money(netted.Sales - netted.Cost)}{SummarySeparator}"
            + $"BG GP% Del {Percent(ShownValue(inReport.GpPercent))}{SummarySeparator}"
            + $"BG GP% All {Percent(ShownValue(netted.GpPercent))}";

        return new MarginBillingGroup(bgNumber, label, table, orderList.Count, rowCount);
    }

    /// <summary>The members table's Status: why each of the group's own orders is, or is not, one of its report's rows.</summary>
    private static string MemberStatus(DataRow order, bool inReport)
    {
        // The checks run in order, so an order in the report reads as such even if it is flagged
        // shared or excluded.
        if (inReport) return "In this report";
        // Named, so an order left out for sharing its invoice number does not read
        // as one the report forgot.
        if (IsSharedInvoice(order)) return "Left out - shares its invoice number";
        // Only an order both excluded and inside the date range is put down to the options; one
        // excluded but outside the range falls through to the later checks.
        if (order.Field<bool>("Excluded") && order.Field<bool>("InRange")) return "Excluded by the options";
        if (!order.Field<bool>("IsBooked")) return "Open order";
        return "Not in this report";
    }

    /// <summary>The members table's band: the order's numbers, whichever way it went.</summary>
    private static string MemberBand(DataRow order, string status)
    {
        var sale = order.Field<decimal>("TotalSale");
        var cost = order.Field<decimal>("TotalCost");
        var b = new List<string> { order.Field<string>("OrderNumber")!.Trim(), status };
        // An order not yet delivered has no date in its band rather than a blank field.
        if (order.Field<DateTime?>("DeliveredDate") is { } delivered)
            b.Add("Delivered " + delivered.ToString("dd/MM/yy", CultureInfo.InvariantCulture));
        b.Add($"Sale {Money(sale)}");
        b.Add($"Cost {Money(cost)}");
        b.Add($"GP$ {Money(sale - cost)}");
        // The member band clamps the same way as the summary's columns, so a group figure and an
        // order's figure show on the same scale.
        b.Add($"GP% {Percent(ShownValue(MarginClassifier.GpPercent(sale, cost)))}");
        return string.Join("   |   ", b);
    }

    private static GroupTotals TotalsOf(IReadOnlyCollection<DataRow> orders) =>
        new(Count: orders.Count,
            Sales: orders.Sum(o => o.Field<decimal>("TotalSale")),
            Cost: orders.Sum(o => o.Field<decimal>("TotalCost")));

    /// <summary>A GP % as the page lists it, for a band: the same figure the filter rows carry.</summary>
    private static decimal? ShownValue(decimal? gpPercent) =>
        gpPercent is { } gp ? Math.Clamp(gp, -GpPercentCap, GpPercentCap) : null;

    /// <summary>The job address lines, trimmed, with the blank ones left out, joined by commas.</summary>
    private static string JoinAddress(DataRow order) =>
        string.Join(", ", new[] { order.Field<string?>("JobAddr1"), order.Field<string?>("JobAddr2") }
            .Select(a => a?.Trim()).Where(a => !string.IsNullOrEmpty(a)));

    private static string Band(DataRow order, DataRow summaryRow)
    {
        var b = new List<string> { order.Field<string>("OrderNumber")!.Trim() };
        var pri = summaryRow.Field<string>(ReviewPriority);
        // With no priority, the band shows the classification alone, without empty parentheses.
        b.Add(pri is { Length: > 0 }
            ? $"{summaryRow.Field<string>(Classification)} ({pri})"
            : summaryRow.Field<string>(Classification)!);
        b.Add($"Sale {Money(order.Field<decimal>("TotalSale"))}");
        b.Add($"Cost {Money(order.Field<decimal>("TotalCost"))}");
        b.Add($"GP$ {Money(summaryRow.Field<decimal>(GPDollars))}");
        b.Add($"GP% {Percent(summaryRow.Field<decimal?>(GPPercent))}");
        b.Add($"BG GP% Del {Percent(summaryRow.Field<decimal?>(BgGpDel))}");
        b.Add($"BG GP% All {Percent(summaryRow.Field<decimal?>(BgGpAll))}");
        return string.Join("   |   ", b);
    }

    /// <summary>Matches the master's $#,##0: negatives in parentheses.</summary>
    public static string Money(decimal value) =>
        value.ToString("$#,##0;($#,##0)", CultureInfo.InvariantCulture);

    /// <summary>Matches the master's 0.0%; a missing figure prints as a dash.</summary>
    public static string Percent(decimal? value) =>
        value is { } v ? v.ToString("0.0%", CultureInfo.InvariantCulture) : "-";
}
