/*
 * Turns a MEIBR dataset into a printable report: the dataset's messages come first as warning
 * paragraphs, then one table per section, then a correction legend if any codes appear, then a
 * page break and a store values summary. Each section table takes its columns from the caller's
 * pick or from the layout's defaults. Its rows are grouped under per-store headers with store
 * subtotals, unless a combined order supplies the rows, and it ends with grand totals. One
 * usedCodes list is shared by every section table, so the legend covers codes from all sections.
 */
using System.Data;

using Boost.App.Core.Printing;
using Boost.App.Core.Services;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// Assembles the MEIBR <see cref="ReportPrintDocument"/> from a <see cref="MeibrDataset"/>.
/// </summary>
public static class MeibrPrintDocumentBuilder
{
    public const string ReportTitle = "MONTH END INVENTORY BALANCE REPORT";
    private const string SummaryTotalLabel = "Total";
    private const string SummaryTitle = "Store Values Summary";
    private const string LegendTitle = "Corrections";
    private const string FixHeader = "Fix";

    public static ReportPrintDocument Build(MeibrDataset dataset, string companyName,
        MeibrCombinedOrder? combined = null,
        IReadOnlyDictionary<MeibrSection, IReadOnlyList<string>>? visibleColumns = null)
    {
        MeibrRunParameters parameters = dataset.Parameters;
        bool boost = parameters.Version == MeibrVersion.Boost;
        List<PrintBlock> blocks = new();

        blocks.AddRange(dataset.Messages.Select(m => new PrintParagraph(m, PrintTextStyle.Warning)));

        // Fix codes actually used in the run, in first-seen order, for the legend.
        List<string> usedCodes = new();

        foreach (MeibrSectionData data in dataset.Sections)
            blocks.Add(SectionTable(data, parameters, boost, combined, visibleColumns, usedCodes));

        if (usedCodes.Count > 0)
            blocks.AddRange(Legend(usedCodes));

        // The summary always starts on a new page and is always added, even when empty; the
        // no-stock paragraph then follows the empty table.
        blocks.Add(new PrintPageBreak());
        blocks.Add(SummaryTable(dataset));
        if (dataset.Summary.Count == 0)
            blocks.Add(new PrintParagraph("No stock for the selected stores at this month end.", PrintTextStyle.Body));

        // The report date is taken at midnight so that it can be formatted as a date and printed
        // in the page header.
        string header = "As at " + ExportDates.Date(parameters.ReportDate.ToDateTime(TimeOnly.MinValue));
        return new ReportPrintDocument(ReportTitle, MeibrVersions.Label(parameters.Version), companyName,
            MeibrExport.ParameterRows(parameters), blocks, header);
    }

    /// <summary>
    /// These literal names match MeibrColumns values and set the third PrintColumn flag; the Fix
    /// column also gets that flag.
    /// </summary>
    private static readonly HashSet<string> KeepWhole =
        new() { "Store", "InvoiceNum", "InvoiceDate", "DateReceived", "ProductCode", "RollItemNum", "LineNum" };

    private static List<MeibrColumnDef> PrintedColumns(MeibrSection section, MeibrVersion version,
        IReadOnlyDictionary<MeibrSection, IReadOnlyList<string>>? visibleColumns)
    {
        // Corrected is never printed, whatever the pick or the defaults say.
        List<MeibrColumnDef> all = MeibrLayout.Columns(section, version)
            .Where(c => c.Column != MeibrColumns.Corrected).ToList();

        // Picked columns are printed in the order they were picked; without a pick,
        // the columns visible by default.
        if (visibleColumns is null || !visibleColumns.TryGetValue(section, out IReadOnlyList<string>? picked))
            return all.Where(c => c.VisibleByDefault).ToList();

        // Unknown keys are dropped, duplicate keys print twice, and an empty pick yields no data
        // columns rather than the defaults.
        return picked.Select(key => all.FirstOrDefault(c => c.Column == key)).OfType<MeibrColumnDef>().ToList();
    }

    private static PrintTable SectionTable(MeibrSectionData data, MeibrRunParameters parameters, bool boost,
        MeibrCombinedOrder? combined, IReadOnlyDictionary<MeibrSection, IReadOnlyList<string>>? visibleColumns, List<string> usedCodes)
    {
        List<MeibrColumnDef> columns = PrintedColumns(data.Section, parameters.Version, visibleColumns);

        List<PrintColumn> printColumns = columns
            .Select(c => new PrintColumn(c.Header,
                c.RightAligned ? PrintAlignment.Right : c.Centered ? PrintAlignment.Center : PrintAlignment.Left,
                KeepWhole.Contains(c.Column)))
            .ToList();
        // In the Boost version a Fix column is added after the picked columns, so width is one
        // more than columns.Count.
        if (boost)
            printColumns.Add(new PrintColumn(FixHeader, PrintAlignment.Left, true));

        List<PrintRow> rows = new();
        int width = printColumns.Count;
        // ToDictionary throws on two totals entries with the same StoreAtD, and the lookup in
        // CloseGroup throws for a store with no entry.
        Dictionary<int, MeibrStoreTotals> totalsByStore = data.StoreTotals.ToDictionary(t => t.StoreAtD);

        // Holds the store of the open group; it stays null when a combined order is used, so
        // CloseGroup then adds nothing.
        int? current = null;

        void CloseGroup()
        {
            if (current is not null)
                AddTotals(rows, PrintRowKind.Subtotal, "Store Totals:", totalsByStore[current.Value].Totals, columns, width);
        }

        IEnumerable<DataRow>? printed = combined?.RowsOf(data.Section);
        // Store grouping assumes a store's rows are contiguous: if a store reappears after
        // another, it gets a second header and a second subtotal.
        foreach (DataRow row in printed ?? data.Rows.Rows.Cast<DataRow>())
        {
            int store = row.Field<int>(MeibrColumns.StoreAtD);
            if (combined is null && current != store)
            {
                CloseGroup();
                rows.Add(new PrintRow(PrintRowKind.GroupHeader, new[] { (string)row[MeibrColumns.StoreGroup] }));
                current = store;
            }

            // Fix codes are only read in the Boost version; otherwise fixCodes is null and no Fix
            // cell is added.
            IReadOnlyList<string>? fixCodes = boost
                ? MeibrFixReasons.Parse(row[MeibrColumns.FixReason] as string) : null;
            if (fixCodes is not null)
                usedCodes.AddRange(fixCodes.Where(code => !usedCodes.Contains(code)));

            rows.Add(DetailRow(row, columns, fixCodes));
        }
        // Closes the last store's group, which the loop never closes because no store change
        // follows it.
        CloseGroup();

        AddTotals(rows, PrintRowKind.GrandTotal, "Grand Totals:", data.GrandTotals, columns, width);

        IReadOnlyList<string> footnotes = MeibrLayout.Footnotes(data.Section, parameters.Version);
        return new PrintTable(MeibrLayout.Title(data.Section), printColumns, rows, footnotes);
    }

    private static PrintRow DetailRow(DataRow row, List<MeibrColumnDef> columns, IReadOnlyList<string>? fixCodes)
    {
        List<string> cells = columns.Select(c => MeibrFormatting.Format(row[c.Column], c.Format)).ToList();
        if (fixCodes is not null)
            cells.Add(string.Join(", ", fixCodes.Select(MeibrFixReasons.Marker)));
        return new PrintRow(PrintRowKind.Detail, cells);
    }

    private static void AddTotals(List<PrintRow> rows, PrintRowKind kind, string label, MeibrTotals totals,
        List<MeibrColumnDef> columns, int width)
    {
        // Untotaled columns get empty cells, and padding to width blanks the Fix column in total
        // rows.
        List<string> cells = columns.Select(c => c.Totaled
            ? MeibrFormatting.FormatTotal(totals[c.Column], c.Format) : "").ToList();
        while (cells.Count < width)
            cells.Add("");

        // When the first column is not totaled it carries the label; otherwise the
        // label gets a line of its own.
        bool labelInRow = columns.Count > 0 && !columns[0].Totaled;
        if (!labelInRow)
            rows.Add(new PrintRow(PrintRowKind.Note, new[] { label }));
        rows.Add(new PrintRow(kind, cells, labelInRow ? label : null));
    }

    private static IEnumerable<PrintParagraph> Legend(List<string> usedCodes)
    {
        // Known codes are listed in KnownCodes order, not in the order first seen, each with its
        // marker, short label and full text.
        IEnumerable<string> known = MeibrFixReasons.KnownCodes.Where(usedCodes.Contains)
            .Select(code => $"{MeibrFixReasons.Marker(code)} - {MeibrFixReasons.ShortLabel(code)}: {MeibrFixReasons.FullText(code)}");
        // Codes outside KnownCodes are printed as the bare code, after the known ones, in
        // first-seen order.
        IEnumerable<string> appended = usedCodes.Where(c => !MeibrFixReasons.KnownCodes.Contains(c));

        return known.Concat(appended)
            .Select(text => new PrintParagraph(text, PrintTextStyle.Body))
            .Prepend(new PrintParagraph(LegendTitle, PrintTextStyle.Heading));
    }

    private static PrintTable SummaryTable(MeibrDataset dataset)
    {
        List<PrintColumn> columns = MeibrLayout.SummaryHeaders
            .Select((h, i) => new PrintColumn(h, i == 0 ? PrintAlignment.Left : PrintAlignment.Right)).ToList();

        List<PrintRow> rows = dataset.Summary
            .Select(l => new PrintRow(PrintRowKind.Detail, SummaryCells(l, l.StoreLabel, MeibrFormatting.Money))).ToList();

        // The total row has an empty first cell and uses the total formatter; its "Total" label
        // goes in the row label.
        if (dataset.SummaryTotal is { } total)
            rows.Add(new PrintRow(PrintRowKind.GrandTotal,
                SummaryCells(total, "", MeibrFormatting.MoneyTotal), SummaryTotalLabel));

        IReadOnlyList<string> footnotes = new[]
        {
            "** Adjusted Costed Inventory = Inventory Value + Cut & Delivered - Uncosted Inventory - Percent Partial Billed Material"
        };

        return new PrintTable(SummaryTitle, columns, rows, footnotes);
    }

    private static List<string> SummaryCells(MeibrSummaryLine line, string firstCell, Func<double, string> money)
    {
        // Null values print as blank cells, while AdjustedCostedInventory is non-nullable and is
        // always printed.
        string Optional(double? value) => value is null ? "" : money(value.Value);

        return new List<string>
        {
            firstCell, Optional(line.RollValue), Optional(line.ItemValue), Optional(line.CutDeliveredValue),
            Optional(line.RollUncostedValue), Optional(line.ItemUncostedValue), Optional(line.PartialBilledValue),
            money(line.AdjustedCostedInventory)
        };
    }

}
