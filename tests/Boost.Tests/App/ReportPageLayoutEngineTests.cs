/*
 * Checks how the layout engine splits a report document into pages. Fixed item heights are used,
 * so every page total can be added by hand. Height mirrors Metrics so a test can sum a page's
 * items. The helpers build a two-column table with one footnote and a document around the given
 * blocks. Items carry a block index, a row index and a Continued flag; continued items are repeats
 * carried onto a later page, and they are excluded when counting real placements.
 */
using Boost.App.Core.Printing;

namespace Boost.Tests.App;

public class ReportPageLayoutEngineTests
{
    // Body of 100: parameters 20, title 10, headings 10, rows 10, footnotes 5, paragraphs 30.
    private static readonly PageLayoutMetrics Metrics = new(100, 20, 10, 10, 10, 5, _ => 30);

    private static PrintTable Table(params PrintRow[] rows) =>
        new("Sales", [new PrintColumn("Store"), new PrintColumn("Value", PrintAlignment.Right)], rows, ["1 Excludes GST"]);

    private static PrintRow Detail(string s) => new(PrintRowKind.Detail, [s, "1"]);

    private static ReportPrintDocument Document(params PrintBlock[] blocks) =>
        new("Report", "v1", "Company", [("Date", "01/01/2026")], blocks);

    /// <summary>
    /// These heights must match the ones in Metrics, or the page-fit check would add up different
    /// numbers.
    /// </summary>
    private static double Height(PageItem item) => item.Kind switch
    {
        PageItemKind.Parameters => 20,
        PageItemKind.TableTitle => 10,
        PageItemKind.ColumnHeadings => 10,
        PageItemKind.Row => 10,
        PageItemKind.Footnote => 5,
        _ => 30,
    };

    [Fact]
    public void LongTable_RepeatsHeadingsAndGroupHeader_AndNeverOverflows()
    {
        // Fourteen rows of 10 cannot fit one page: after 40 of parameters, title and headings, the
        // first page has room for only 6.
        var rows = new List<PrintRow> { new(PrintRowKind.GroupHeader, ["Store A"]) };
        rows.AddRange(Enumerable.Range(1, 12).Select(i => Detail("r" + i)));
        rows.Add(new PrintRow(PrintRowKind.GrandTotal, ["", "12"], "Total"));
        var pages = ReportPageLayoutEngine.Layout(Document(Table([.. rows])), Metrics);

        // Every page, repeated headings included, must stay within the body of 100.
        Assert.All(pages, p => Assert.True(p.Items.Sum(Height) <= 100));
        Assert.Equal(PageItemKind.Parameters, pages[0].Items[0].Kind);
        var second = pages[1].Items;
        // The second page opens by repeating the table title, the headings and the group header at
        // row 0, all flagged as continued.
        Assert.Equal(new PageItem(PageItemKind.TableTitle, 0, 0, true), second[0]);
        Assert.Equal(new PageItem(PageItemKind.ColumnHeadings, 0, 0, true), second[1]);
        Assert.Equal(new PageItem(PageItemKind.Row, 0, 0, true), second[2]);

        // Non-continued rows must give each row index exactly once and in order, so repeats never
        // stand in for or duplicate real rows.
        var placedRows = pages.SelectMany(p => p.Items).Where(i => i.Kind == PageItemKind.Row && !i.Continued).Select(i => i.Index);
        Assert.Equal(Enumerable.Range(0, rows.Count), placedRows);
        // The footnote is the last item on the final page.
        Assert.Equal(PageItemKind.Footnote, pages[^1].Items[^1].Kind);
    }

    [Fact]
    public void GroupHeaderAndNotes_StayWithTheirRows()
    {
        // Parameters 20 + title 10 + headings 10 + five rows = 90: the group header at 90 would
        // end the page alone, so it moves to the next page with its first row.
        var rows = Enumerable.Range(1, 5).Select(i => Detail("r" + i)).ToList();
        rows.Add(new PrintRow(PrintRowKind.GroupHeader, ["Store B"]));
        rows.Add(Detail("b1"));
        // The note after b1 must land on the same page as its row.
        rows.Add(new PrintRow(PrintRowKind.Note, ["note for b1"]));
        var pages = ReportPageLayoutEngine.Layout(Document(Table([.. rows])), Metrics);

        Assert.Equal(2, pages.Count);
        var next = pages[1].Items.Where(i => i.Kind == PageItemKind.Row).Select(i => (i.Index, i.Continued));
        // Page two starts with the header, so nothing on it is a continued repeat.
        Assert.Equal([(5, false), (6, false), (7, false)], next);
    }

    [Fact]
    public void GrandTotalOnANewPage_CarriesNoClosedGroupHeader()
    {
        // Parameters 20 + title 10 + headings 10 + header, four rows and subtotal 60 fill the first page.
        var rows = new List<PrintRow> { new(PrintRowKind.GroupHeader, ["Store A"]) };
        rows.AddRange(Enumerable.Range(1, 4).Select(i => Detail("r" + i)));
        rows.Add(new PrintRow(PrintRowKind.Subtotal, ["", "4"]));
        rows.Add(new PrintRow(PrintRowKind.GrandTotal, ["", "4"], "Total"));
        var pages = ReportPageLayoutEngine.Layout(Document(Table([.. rows])), Metrics);

        // The group ends with its subtotal on page one, so page two holds only the grand total,
        // row 6, with no repeated header.
        Assert.Equal([(6, false)], pages[1].Items.Where(i => i.Kind == PageItemKind.Row).Select(i => (i.Index, i.Continued)));
    }

    [Fact]
    public void PageBreak_ForcesANewPage_AndParagraphsMoveWhole()
    {
        var pages = ReportPageLayoutEngine.Layout(
            Document(new PrintParagraph("a"), new PrintParagraph("b"), new PrintPageBreak(), new PrintParagraph("c"), new PrintParagraph("d")),
            Metrics);

        // Math.Max lifts the parameters item's block index, which is at or below zero, to 0. The
        // page break, block 2, places no item of its own; it ends the page after a and b (20+30+30
        // = 80).
        Assert.Equal([[0, 0, 1], [3, 4]], pages.Select(p => p.Items.Select(i => Math.Max(i.BlockIndex, 0)).ToArray()));
        // A document with no blocks still lays out to exactly one page.
        Assert.Single(ReportPageLayoutEngine.Layout(new ReportPrintDocument("R", "", "", [], []), Metrics));
    }
}
