/*
 * Turns a ReportPrintDocument into fixed-size WPF pages. The constructor works in a set order. It
 * sizes every table's columns and settles one shared body font size. From that size it derives
 * line heights and the header band, packs these into PageLayoutMetrics, and hands them to
 * ReportPageLayoutEngine, which returns each page as a list of items. GetPage then draws the
 * header band and each item at a y that advances by the same metric the layout used, so measured
 * heights and drawing offsets must stay in step. All text is built by one helper, and widths are
 * cached by text, typeface and size.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.App.Core.Printing;

/// <summary>
/// Measures a prepared report block by block, decides where every page
/// breaks, and draws the pages that result.
///
/// <para>
/// Measuring and drawing use the same number of device pixels per DIP,
/// because FormattedText measured at one PixelsPerDip wraps differently at
/// another.
/// </para>
/// </summary>
public sealed class ReportPaginator : DocumentPaginator
{
    /// <summary>
    /// Applied on all four sides: the content width is the page width less twice this, and the body
    /// height loses twice this as well; an 816-wide page leaves 720 for content.
    /// </summary>
    private const double PageMargin = 48;
    /// <summary>
    /// Floor passed to the column sizer, the lowest body size it may choose when a table doesn't
    /// fit at the requested size.
    /// </summary>
    private const double MinFontSize = 7;

    // Extra width per cell. Text is drawn with 4px of padding each side.
    private const double CellHorizontalAllowance = 12;
    private const double CellPadding = 4;
    /// <summary>
    /// Space above and below the text of a table row; together with _lineHeight these make up
    /// RowHeight.
    /// </summary>
    private const double RowTopPadding = 3;
    private const double RowBottomPadding = 2;
    private const double HeadingsVerticalPadding = 3;
    private const double TableTitleSpaceAbove = 10;
    private const double TableTitleSpaceBelow = 3;
    private const double FootnoteSpaceAbove = 2;
    private const double BlockSpacing = 6;
    private const double WarningPadding = 5;
    private const double HeaderLineSpacing = 2;
    private const double HeaderRuleSpaceAbove = 4;
    private const double HeaderBandSpaceBelow = 10;
    private const double VersionLabelGap = 16;
    /// <summary>
    /// Every FormattedText is created through Text() with this value, in the measuring pass and the
    /// drawing pass alike.
    /// </summary>
    private const double PixelsPerDip = 1;
    /// <summary>
    /// The company name is drawn only when at least this much width is left to the right of the
    /// title and version label.
    /// </summary>
    private const double MinCompanyNameWidth = 40;

    private static readonly FontFamily PrintFontFamily = new("Segoe UI");
    private static readonly Typeface RegularTypeface = new(
        PrintFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface SemiBoldTypeface = new(
        PrintFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface BoldTypeface = new(
        PrintFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface ItalicTypeface = new(
        PrintFontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);

    private static readonly Brush HeadingsBrush = Frozen(new SolidColorBrush(Color.FromRgb(230, 230, 230)));
    private static readonly Brush GroupHeaderBrush = Frozen(new SolidColorBrush(Color.FromRgb(240, 240, 240)));
    private static readonly Brush WarningBrush = Frozen(new SolidColorBrush(Color.FromRgb(254, 243, 199)));
    private static readonly Brush MutedTextBrush = Frozen(new SolidColorBrush(Color.FromRgb(80, 80, 80)));

    /// <summary>
    /// TotalRulePen draws the rules over subtotal and grand total rows; LightRulePen draws the
    /// header band rule and the line under column headings.
    /// </summary>
    private static readonly Pen TotalRulePen = Frozen(new Pen(Brushes.Black, 0.5));
    private static readonly Pen LightRulePen = Frozen(new Pen(Brushes.Gray, 0.5));

    private readonly ReportPrintDocument _document;
    private readonly bool _includeHeaderFooter;
    private readonly DateTime _printedAt;
    /// <summary>
    /// Page width less both margins; table sizing, footnotes, paragraphs and the header band all
    /// work within this width.
    /// </summary>
    private readonly double _contentWidth;
    /// <summary>
    /// Height of one body line at the settled FontSize; it sets the row height, the spacing of
    /// parameter lines and the subtitle's share of the header band.
    /// </summary>
    private readonly double _lineHeight;
    private readonly double _smallLineHeight;
    private readonly double _titleLineHeight;
    /// <summary>
    /// Distance from the top margin to where body content starts; the same value is taken off
    /// BodyHeight and returned by DrawHeaderBand.
    /// </summary>
    private readonly double _headerBandHeight;
    private readonly PageLayoutMetrics _metrics;
    /// <summary>
    /// Final column widths in DIPs, keyed by the table's index in _document.Blocks; only tables get
    /// an entry, and SizeTables fills it.
    /// </summary>
    private readonly Dictionary<int, double[]> _columnWidths = new();
    /// <summary>
    /// Width cache, so that repeated measuring of the same text at the same typeface and size
    /// during column sizing creates only one FormattedText.
    /// </summary>
    private readonly Dictionary<(string Text, Typeface Typeface, double FontSize), double> _measuredWidths = new();

    public ReportPaginator(ReportPrintDocument document, PrintConfiguration config, DateTime printedAt)
    {
        _document = document;
        _includeHeaderFooter = config.IncludeHeaderFooter;
        _printedAt = printedAt;

        (double pageWidth, double pageHeight) = config.GetPageDimensions();
        PageSize = new Size(pageWidth, pageHeight);
        // For example, a page 816 wide leaves 816 - 96 = 720 of content width.
        _contentWidth = pageWidth - PageMargin * 2;

        // SizeTables needs _document and _contentWidth already set, and it can return a size below
        // config.FontSize; every line height below is measured at the size it returns.
        FontSize = SizeTables(config.FontSize);
        _lineHeight = LineHeight(RegularTypeface, FontSize);
        _smallLineHeight = LineHeight(RegularTypeface, SmallFontSize);
        _titleLineHeight = LineHeight(BoldTypeface, TitleFontSize);

        // A subtitle takes a full body line. Without one, the printed time and page label still
        // need a small line when the header and footer are on; otherwise the band is the title
        // line alone.
        double headerSecondLineHeight = document.PageSubtitle switch
        {
            { Length: > 0 } => _lineHeight,
            _ when _includeHeaderFooter => _smallLineHeight,
            _ => 0,
        };
        // Example: with a title line of 19 and a subtitle line of 13, the band is 19 + 2 + 13 + 4
        // + 10 = 48.
        _headerBandHeight = _titleLineHeight
            + (headerSecondLineHeight > 0 ? HeaderLineSpacing + headerSecondLineHeight : 0)
            + HeaderRuleSpaceAbove
            + HeaderBandSpaceBelow;

        // One height per item kind for the whole document, so a row or heading costs the same on
        // every page; ParagraphHeight is passed as a method because each paragraph wraps to its
        // own height.
        _metrics = new PageLayoutMetrics(
            BodyHeight: pageHeight - PageMargin * 2 - _headerBandHeight,
            ParametersHeight: document.ParameterLines.Count * _lineHeight + 6,
            TitleHeight: TableTitleSpaceAbove + LineHeight(BoldTypeface, TableTitleFontSize) + TableTitleSpaceBelow,
            HeadingsHeight: MeasureHeadingsHeight(),
            RowHeight: RowTopPadding + _lineHeight + RowBottomPadding,
            FootnoteHeight: MeasureFootnoteHeight(),
            ParagraphHeight: ParagraphHeight);

        // Pages must be set last, because Layout reads _metrics and its ParagraphHeight, and those
        // need every field above.
        Pages = ReportPageLayoutEngine.Layout(document, _metrics);
    }

    public IReadOnlyList<LaidOutPage> Pages { get; }

    /// <summary>Body font size in device-independent pixels, after table sizing.</summary>
    public double FontSize { get; }

    /// <summary>
    /// Derived from the settled FontSize: a body size of 10 gives 9, 12 and 14.
    /// </summary>
    private double SmallFontSize => FontSize - 1;
    private double TableTitleFontSize => FontSize + 2;
    private double TitleFontSize => FontSize + 4;

    public override bool IsPageCountValid => true;
    /// <summary>
    /// At least one page, so a layout with no pages still prints one header band; GetPage draws no
    /// items on that page.
    /// </summary>
    public override int PageCount => Math.Max(1, Pages.Count);
    public override Size PageSize { get; set; }
    public override IDocumentPaginatorSource? Source => null;

    #region Measurement

    /// <summary>
    /// Sizes every table's columns at the requested font size, then adopts
    /// the smallest size any table needs so every page prints at the same
    /// size rather than each table shrinking only its own text.
    /// </summary>
    private double SizeTables(double requestedFontSize)
    {
        // Pairs each table's block index with its columns measured at the requested size.
        var measured = new List<(int Index, List<PrintColumnMetrics> Columns)>();
        for (int i = 0; i < _document.Blocks.Count; i++)
        {
            if (_document.Blocks[i] is PrintTable table)
            {
                measured.Add((i, MeasureColumns(table, requestedFontSize)));
            }
        }

        // First pass: each table asks the sizer what size it needs at the content width, and the
        // smallest answer wins. With no tables, the requested size stands.
        double size = requestedFontSize;
        foreach (var (_, columns) in measured)
        {
            PrintColumnLayout layout = PrintColumnSizer.Calculate(
                columns, _contentWidth, requestedFontSize, MinFontSize, CellHorizontalAllowance);
            size = Math.Min(size, layout.FontSize);
        }

        // Second pass: every table is recalculated at the shared size, so a table that fitted at
        // the requested size still gets widths for the smaller one. The measurements are reused
        // without re-measuring, since they are stored per unit of font size.
        foreach (var (blockIndex, columns) in measured)
        {
            _columnWidths[blockIndex] = PrintColumnSizer
                .Calculate(columns, _contentWidth, size, MinFontSize, CellHorizontalAllowance)
                .Widths;
        }

        return size;
    }

    private List<PrintColumnMetrics> MeasureColumns(PrintTable table, double fontSize)
    {
        int columnCount = table.Columns.Count;
        double[] minimums = new double[columnCount];
        double[] naturals = new double[columnCount];

        for (int c = 0; c < columnCount; c++)
        {
            PrintColumn column = table.Columns[c];
            // Natural width starts as the whole header on one line; minimum width is the widest
            // single word, since headings can wrap.
            naturals[c] = MeasureWidth(column.Header, SemiBoldTypeface, fontSize);

            // A column can never shrink below its longest single header word.
            minimums[c] = PrintColumnSizer.SplitWords(column.Header)
                .Select(word => MeasureWidth(word, SemiBoldTypeface, fontSize))
                .DefaultIfEmpty(0)
                .Max();
        }

        foreach (PrintRow row in table.Rows)
        {
            // Group headers and notes are drawn across the whole table width and cut to one line,
            // so they widen no column.
            if (row.Kind is PrintRowKind.GroupHeader or PrintRowKind.Note)
            {
                continue;
            }

            // Totals are measured in bold because DrawRow draws them in bold, and bold text is
            // wider.
            Typeface typeface = row.Kind is PrintRowKind.Subtotal or PrintRowKind.GrandTotal
                ? BoldTypeface
                : RegularTypeface;

            for (int c = 0; c < columnCount; c++)
            {
                string value = CellText(row, c);
                // An empty cell adds no width; runs of empty cells before a total's first value
                // are handled below for its label.
                if (value.Length == 0)
                {
                    continue;
                }

                double width = MeasureWidth(value, typeface, fontSize);
                naturals[c] = Math.Max(naturals[c], width);

                // Numbers stay on one line: wrapping one makes it unreadable
                // and can push a column past the width the sizer allowed.
                if (table.Columns[c].Alignment == PrintAlignment.Right || table.Columns[c].KeepWhole)
                {
                    minimums[c] = Math.Max(minimums[c], width);
                }
            }

            // A total draws its label across the empty columns before its
            // first value. Widen the last of them so the label fits there
            // instead of being drawn across the numbers.
            int leadingEmptyColumns = LeadingEmptyColumns(row, columnCount);
            if (leadingEmptyColumns > 0 && row.Label is { Length: > 0 })
            {
                double labelWidth = MeasureWidth(row.Label, BoldTypeface, fontSize)
                    + CellPadding * 2;
                double leadingWidth = naturals.Take(leadingEmptyColumns).Sum();
                if (labelWidth > leadingWidth)
                {
                    // Example: a label 70 wide plus 8 of padding needs 78. Leading naturals of 30
                    // and 20 sum to 50, so the second column grows by 28 to 48. Only the natural
                    // width grows, not the minimum.
                    naturals[leadingEmptyColumns - 1] += labelWidth - leadingWidth;
                }
            }
        }

        var result = new List<PrintColumnMetrics>(columnCount);
        for (int c = 0; c < columnCount; c++)
        {
            // Stored per unit of font size: 60 DIPs measured at size 10 is stored as 6.
            result.Add(new PrintColumnMetrics(minimums[c] / fontSize, naturals[c] / fontSize));
        }
        return result;
    }

    private static int LeadingEmptyColumns(PrintRow row, int columnCount)
    {
        // Counts cells from column 0 up to the first non-empty one. Missing or null cells count as
        // empty, so a row with no values returns columnCount.
        int count = 0;
        while (count < columnCount && CellText(row, count).Length == 0)
        {
            count++;
        }
        return count;
    }

    private double MeasureHeadingsHeight()
    {
        // Starts from one semibold line, so a document without tables still gets a heading height.
        double height = LineHeight(SemiBoldTypeface, FontSize);
        // One height serves the headings of every table: the tallest wrapped heading in the
        // document. It reads _columnWidths, so it must run after SizeTables.
        foreach (var (blockIndex, widths) in _columnWidths)
        {
            PrintTable table = (PrintTable)_document.Blocks[blockIndex];
            for (int c = 0; c < table.Columns.Count; c++)
            {
                // HeadingText gives the text the same width the draw pass uses.
                height = Math.Max(height, HeadingText(table.Columns[c], widths[c]).Height);
            }
        }
        // Padding goes above and below; DrawHeadings bottom-aligns the text inside this height.
        return height + HeadingsVerticalPadding * 2;
    }

    private double MeasureFootnoteHeight()
    {
        // The tallest footnote, wrapped to the content width, sets one footnote height for all of
        // them, with a small line as the floor.
        double height = _smallLineHeight;
        foreach (PrintTable table in _document.Blocks.OfType<PrintTable>())
        {
            foreach (string footnote in table.Footnotes)
            {
                height = Math.Max(height, FootnoteText(footnote).Height);
            }
        }
        return height + FootnoteSpaceAbove;
    }

    private double HeadingGap => _lineHeight;

    /// <summary>
    /// Must mirror DrawParagraph: a heading is drawn HeadingGap lower, a warning box is padded on
    /// both sides, and BlockSpacing stays empty below every paragraph.
    /// </summary>
    private double ParagraphHeight(PrintParagraph paragraph)
    {
        return ParagraphText(paragraph).Height
            + (paragraph.Style == PrintTextStyle.Warning ? WarningPadding * 2 : 0)
            + (paragraph.Style == PrintTextStyle.Heading ? HeadingGap : 0)
            + BlockSpacing;
    }

    #endregion

    #region Drawing

    public override DocumentPage GetPage(int pageNumber)
    {
        if (pageNumber < 0 || pageNumber >= PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumber));
        }

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The header band is drawn on every page, and its return value is the y where the
            // first item starts.
            double y = DrawHeaderBand(dc, pageNumber);
            // Skips items on the single blank page that PageCount reports when the layout returned
            // none.
            if (pageNumber < Pages.Count)
            {
                foreach (PageItem item in Pages[pageNumber].Items)
                {
                    y = DrawItem(dc, item, y);
                }
            }
        }

        // The content box covers the full body area between the margins, including the header
        // band.
        var content = new Rect(PageMargin, PageMargin, _contentWidth, PageSize.Height - PageMargin * 2);
        return new DocumentPage(visual, PageSize, new Rect(PageSize), content);
    }

    /// <summary>Returns the y coordinate just below the header band.</summary>
    private double DrawHeaderBand(DrawingContext dc, int pageNumber)
    {
        double left = PageMargin;
        double right = PageMargin + _contentWidth;
        double top = PageMargin;

        // The version label keeps its full width, and the title gives up space to it.
        FormattedText? versionLabel = string.IsNullOrEmpty(_document.VersionLabel)
            ? null
            : Text(_document.VersionLabel, BoldTypeface, TitleFontSize);
        double versionSpace = versionLabel == null ? 0 : VersionLabelGap + versionLabel.Width;

        FormattedText title = Text(_document.Title, BoldTypeface, TitleFontSize);
        // The title is cut with an ellipsis only when it and the version label don't both fit.
        double titleWidth = Math.Min(title.Width, _contentWidth - versionSpace);
        if (title.Width > titleWidth)
        {
            DrawCutText(dc, title, left, top, titleWidth);
        }
        else
        {
            dc.DrawText(title, new Point(left, top));
        }

        // Right edge of the version label, which sits VersionLabelGap after the title rather than
        // at the right margin. Example: a title 300 wide and a label 50 wide give 48 + 300 + 16 +
        // 50 = 414, so the label is drawn from 364.
        double versionLeft = left + titleWidth + versionSpace;
        if (versionLabel != null)
        {
            dc.DrawText(versionLabel, new Point(versionLeft - versionLabel.Width, top));
        }

        double secondLineY = top + _titleLineHeight + HeaderLineSpacing;
        if (!string.IsNullOrEmpty(_document.PageSubtitle))
        {
            FormattedText subtitle = Text(_document.PageSubtitle, SemiBoldTypeface, FontSize);
            // Centered on the second header line, between the printed time and the page label.
            dc.DrawText(subtitle, new Point(left + (_contentWidth - subtitle.Width) / 2, secondLineY));
        }

        if (_includeHeaderFooter)
        {
            // Width left for the company name between the version label, plus a gap, and the right
            // margin; below MinCompanyNameWidth the name is dropped.
            double rightSpace = right - versionLeft - VersionLabelGap;
            if (!string.IsNullOrEmpty(_document.CompanyName) && rightSpace >= MinCompanyNameWidth)
            {
                FormattedText company = Text(_document.CompanyName, RegularTypeface, FontSize);
                // Lines up the bottom of the company text with the bottom of the title line, since
                // the name uses a smaller font.
                double companyY = top + _titleLineHeight - company.Height;
                if (company.Width > rightSpace)
                {
                    company.TextAlignment = TextAlignment.Right;
                    DrawCutText(dc, company, right - rightSpace, companyY, rightSpace);
                }
                else
                {
                    dc.DrawText(company, new Point(right - company.Width, companyY));
                }
            }

            // The printed time goes on the left of the second header line and the page label goes
            // on the right.
            dc.DrawText(
                Text("Printed " + ExportDates.DateAndTime(_printedAt), RegularTypeface, SmallFontSize, MutedTextBrush),
                new Point(left, secondLineY));

            // Uses PageCount, so the single blank page reads "Page 1 of 1".
            FormattedText pageLabel = Text($"Page {pageNumber + 1} of {PageCount}", RegularTypeface, SmallFontSize, MutedTextBrush);
            dc.DrawText(pageLabel, new Point(right - pageLabel.Width, secondLineY));
        }

        // The rule sits HeaderBandSpaceBelow above the end of the band, and content starts at the
        // returned y just below it. This must agree with the BodyHeight subtraction in the
        // constructor.
        double ruleY = PageMargin + _headerBandHeight - HeaderBandSpaceBelow;
        dc.DrawLine(LightRulePen, new Point(left, ruleY), new Point(right, ruleY));
        return PageMargin + _headerBandHeight;
    }

    private double DrawItem(DrawingContext dc, PageItem item, double y)
    {
        // Each case draws at y and returns y plus the height the layout charged for that kind of
        // item, so drawing lands where the layout planned; an unknown kind takes no space.
        switch (item.Kind)
        {
            case PageItemKind.Parameters:
                DrawParameters(dc, y);
                return y + _metrics.ParametersHeight;

            case PageItemKind.TableTitle:
                PrintTable titled = (PrintTable)_document.Blocks[item.BlockIndex];
                // A table carried over from an earlier page repeats its title with a suffix.
                string title = item.Continued ? titled.Title + " (continued)" : titled.Title;
                dc.DrawText(Text(title, BoldTypeface, TableTitleFontSize), new Point(PageMargin, y + TableTitleSpaceAbove));
                return y + _metrics.TitleHeight;

            case PageItemKind.ColumnHeadings:
                DrawHeadings(dc, item.BlockIndex, y);
                return y + _metrics.HeadingsHeight;

            case PageItemKind.Row:
                // Continued is passed through so that a repeated group header can mark itself.
                DrawRow(dc, item.BlockIndex, item.Index, item.Continued, y);
                return y + _metrics.RowHeight;

            case PageItemKind.Footnote:
                PrintTable footnoted = (PrintTable)_document.Blocks[item.BlockIndex];
                dc.DrawText(FootnoteText(footnoted.Footnotes[item.Index]), new Point(PageMargin, y + FootnoteSpaceAbove));
                return y + _metrics.FootnoteHeight;

            case PageItemKind.Paragraph:
                PrintParagraph paragraph = (PrintParagraph)_document.Blocks[item.BlockIndex];
                DrawParagraph(dc, paragraph, y);
                return y + ParagraphHeight(paragraph);

            default:
                return y;
        }
    }

    private void DrawParameters(DrawingContext dc, double y)
    {
        // Trailing colons are trimmed and exactly one is added back, so "Date" and "Date::" both
        // print as "Date:".
        var labels = _document.ParameterLines
            .Select(line => Text(line.Label.TrimEnd(':') + ":", SemiBoldTypeface, FontSize))
            .ToList();
        // All values start at one x, just past the widest label. This needs at least one parameter
        // line, since Max throws on an empty list.
        double valueX = PageMargin + labels.Max(label => label.Width) + CellHorizontalAllowance;

        for (int i = 0; i < labels.Count; i++)
        {
            // Lines step by _lineHeight, which matches the line count times _lineHeight in
            // ParametersHeight.
            double lineY = y + i * _lineHeight;
            dc.DrawText(labels[i], new Point(PageMargin, lineY));
            dc.DrawText(Text(_document.ParameterLines[i].Value, RegularTypeface, FontSize), new Point(valueX, lineY));
        }
    }

    private void DrawHeadings(DrawingContext dc, int blockIndex, double y)
    {
        PrintTable table = (PrintTable)_document.Blocks[blockIndex];
        double[] widths = _columnWidths[blockIndex];
        double height = _metrics.HeadingsHeight;
        // Shading and rule span the sum of the column widths, which can be narrower than the
        // content width.
        double totalWidth = widths.Sum();

        dc.DrawRectangle(HeadingsBrush, null, new Rect(PageMargin, y, totalWidth, height));

        double x = PageMargin;
        for (int c = 0; c < table.Columns.Count; c++)
        {
            FormattedText heading = HeadingText(table.Columns[c], widths[c]);
            // Bottom-aligned, so one-line headings sit on the same base as headings that wrap.
            dc.DrawText(heading, new Point(x + CellPadding, y + height - HeadingsVerticalPadding - heading.Height));
            x += widths[c];
        }

        dc.DrawLine(LightRulePen, new Point(PageMargin, y + height), new Point(PageMargin + totalWidth, y + height));
    }

    private void DrawRow(DrawingContext dc, int blockIndex, int rowIndex, bool continued, double y)
    {
        PrintTable table = (PrintTable)_document.Blocks[blockIndex];
        double[] widths = _columnWidths[blockIndex];
        PrintRow row = table.Rows[rowIndex];

        double x = PageMargin;
        double totalWidth = widths.Sum();
        double textY = y + RowTopPadding;

        switch (row.Kind)
        {
            case PrintRowKind.GroupHeader:
                // Shades the whole row, with the label taken from the first cell and cut to one
                // line across the table width.
                dc.DrawRectangle(GroupHeaderBrush, null, new Rect(x, y, totalWidth, _metrics.RowHeight));
                string groupLabel = continued ? CellText(row, 0) + " (continued)" : CellText(row, 0);
                DrawCutText(dc, Text(groupLabel, BoldTypeface, FontSize), x + CellPadding, textY, totalWidth - CellPadding * 2);
                break;

            case PrintRowKind.Note:
                DrawCutText(dc, Text(CellText(row, 0), ItalicTypeface, SmallFontSize, MutedTextBrush),
                    x + CellPadding, textY, totalWidth - CellPadding * 2);
                break;

            case PrintRowKind.Subtotal:
                // A subtotal gets one rule at its top; a grand total gets two, at 0.25 and 2 below
                // the row top.
                dc.DrawLine(TotalRulePen, new Point(x, y + 0.5), new Point(x + totalWidth, y + 0.5));
                DrawTotalLabel(dc, row, widths, textY);
                DrawCells(dc, table, widths, row, BoldTypeface, y);
                break;

            case PrintRowKind.GrandTotal:
                dc.DrawLine(TotalRulePen, new Point(x, y + 0.25), new Point(x + totalWidth, y + 0.25));
                dc.DrawLine(TotalRulePen, new Point(x, y + 2), new Point(x + totalWidth, y + 2));
                DrawTotalLabel(dc, row, widths, textY);
                DrawCells(dc, table, widths, row, BoldTypeface, y);
                break;

            default:
                DrawCells(dc, table, widths, row, RegularTypeface, y);
                break;
        }
    }

    private void DrawCells(DrawingContext dc, PrintTable table, double[] widths, PrintRow row, Typeface typeface, double y)
    {
        double textY = y + RowTopPadding;
        double x = PageMargin;

        for (int c = 0; c < table.Columns.Count; c++)
        {
            string value = CellText(row, c);
            if (value.Length > 0)
            {
                // Right-aligned columns never wrap or show an ellipsis; they go through the #
                // fallback instead.
                if (table.Columns[c].Alignment == PrintAlignment.Right)
                {
                    DrawRightAlignedText(dc, value, typeface, x, y, widths[c], textY);
                }
                else
                {
                    FormattedText cell = Text(value, typeface, FontSize);
                    cell.TextAlignment = TextAlignmentOf(table.Columns[c]);
                    // Other columns are cut to one line with an ellipsis inside the cell padding.
                    DrawCutText(dc, cell, x + CellPadding, textY, widths[c] - CellPadding * 2);
                }
            }
            x += widths[c];
        }
    }

    /// <summary>
    /// Keeps a number to one line. When it is wider than its column it is
    /// filled with # for that width, the way a spreadsheet says the column
    /// is too small for its content; reaching this means a column's
    /// longest number could not be fitted, which the sizing step makes
    /// rare.
    /// </summary>
    private void DrawRightAlignedText(
        DrawingContext dc,
        string value,
        Typeface typeface,
        double cellX,
        double rowY,
        double cellWidth,
        double textY)
    {
        FormattedText text = Text(value, typeface, FontSize);
        double available = cellWidth - CellPadding * 2;
        if (text.Width <= available)
        {
            // The right edge of the text sits CellPadding inside the right edge of the cell.
            dc.DrawText(text, new Point(cellX + cellWidth - CellPadding - text.Width, textY));
            return;
        }

        double hashWidth = Text("#", typeface, FontSize).Width;
        // Example: 40 of space and a # 6 wide give floor(40 / 6) = 6 hashes, 36 wide. The count is
        // at least 1, even in a cell too narrow for one.
        int hashes = Math.Max(1, (int)Math.Floor(available / hashWidth));
        FormattedText filled = Text(new string('#', hashes), typeface, FontSize);

        // The clip is the cell's rectangle, so a single # wider than a tiny cell can't spill into
        // the next column.
        dc.PushClip(new RectangleGeometry(new Rect(cellX, rowY, cellWidth, _metrics.RowHeight)));
        dc.DrawText(filled, new Point(cellX + cellWidth - CellPadding - filled.Width, textY));
        dc.Pop();
    }

    private void DrawTotalLabel(DrawingContext dc, PrintRow row, double[] widths, double textY)
    {
        if (string.IsNullOrEmpty(row.Label))
        {
            return;
        }

        int leadingEmpty = LeadingEmptyColumns(row, widths.Length);
        // The label area is the total width of the empty columns before the first value, measured
        // from the left margin.
        double x = widths.Take(leadingEmpty).Sum();
        double available = x - CellPadding * 2;
        // A row whose first column has a value has no leading width, so the label is skipped
        // rather than drawn over the numbers.
        if (available <= 0)
        {
            return;
        }

        FormattedText label = Text(row.Label, BoldTypeface, FontSize);
        // Right alignment ends the label CellPadding before the first value's cell.
        label.TextAlignment = TextAlignment.Right;
        DrawCutText(dc, label, PageMargin + CellPadding, textY, available);
    }

    private void DrawParagraph(DrawingContext dc, PrintParagraph paragraph, double y)
    {
        FormattedText text = ParagraphText(paragraph);

        switch (paragraph.Style)
        {
            case PrintTextStyle.Heading:
                // Offset by HeadingGap, which ParagraphHeight adds for headings.
                dc.DrawText(text, new Point(PageMargin, y + HeadingGap));
                break;

            case PrintTextStyle.Warning:
                // The box height is the text height plus padding on both sides, the same amount
                // ParagraphHeight charges.
                dc.DrawRectangle(WarningBrush, null, new Rect(PageMargin, y, _contentWidth, text.Height + WarningPadding * 2));
                dc.DrawText(text, new Point(PageMargin + WarningPadding, y + WarningPadding));
                break;

            default:
                dc.DrawText(text, new Point(PageMargin, y));
                break;
        }
    }

    #endregion

    #region Text

    private static void DrawCutText(DrawingContext dc, FormattedText text, double x, double y, double width)
    {
        // Mutates the caller's FormattedText; the width is clamped to 1 so a zero or negative
        // space never reaches MaxTextWidth.
        text.MaxTextWidth = Math.Max(1, width);
        text.MaxLineCount = 1;
        text.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(text, new Point(x, y));
    }

    /// <summary>
    /// Headings get the same width here as in <see cref="MeasureHeadingsHeight"/>;
    /// a heading could otherwise measure one height and draw on two lines.
    /// </summary>
    private FormattedText HeadingText(PrintColumn column, double width)
    {
        FormattedText text = Text(column.Header, SemiBoldTypeface, FontSize);
        // Wraps within the cell padding, at the same width that DrawHeadings passes.
        text.MaxTextWidth = Math.Max(1, width - CellPadding * 2);
        text.TextAlignment = TextAlignmentOf(column);
        return text;
    }

    private static TextAlignment TextAlignmentOf(PrintColumn column) => column.Alignment switch
    {
        PrintAlignment.Right => TextAlignment.Right,
        PrintAlignment.Center => TextAlignment.Center,
        _ => TextAlignment.Left,
    };

    private FormattedText FootnoteText(string footnote)
    {
        FormattedText text = Text(footnote, ItalicTypeface, SmallFontSize, MutedTextBrush);
        text.MaxTextWidth = _contentWidth;
        return text;
    }

    private FormattedText ParagraphText(PrintParagraph paragraph)
    {
        // Warning text uses the regular body font; only its wrap width and box differ.
        var (typeface, size, brush) = paragraph.Style switch
        {
            PrintTextStyle.Heading => (BoldTypeface, TableTitleFontSize, (Brush?)null),
            PrintTextStyle.Small => (RegularTypeface, SmallFontSize, MutedTextBrush),
            _ => (RegularTypeface, FontSize, null),
        };
        FormattedText text = Text(paragraph.Text, typeface, size, brush);
        // A warning wraps inside its padded box, so it is narrower by both paddings.
        text.MaxTextWidth = paragraph.Style == PrintTextStyle.Warning
            ? _contentWidth - WarningPadding * 2
            : _contentWidth;
        return text;
    }

    private static string CellText(PrintRow row, int column)
    {
        // A missing column or a null cell reads as empty, so rows shorter than the column list are
        // allowed.
        return column < row.Cells.Count ? row.Cells[column] ?? "" : "";
    }

    /// <summary>
    /// Height of one line of a short sample, used as the line height for a given typeface and size.
    /// </summary>
    private double LineHeight(Typeface typeface, double fontSize) => Text("Ag", typeface, fontSize).Height;

    private double MeasureWidth(string text, Typeface typeface, double fontSize)
    {
        // Empty text returns 0 without creating a FormattedText.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // The key includes typeface and size, so the same text measured in bold or at another size
        // gets its own entry.
        if (!_measuredWidths.TryGetValue((text, typeface, fontSize), out double width))
        {
            width = Text(text, typeface, fontSize).Width;
            _measuredWidths[(text, typeface, fontSize)] = width;
        }
        return width;
    }

    private FormattedText Text(string text, Typeface typeface, double fontSize, Brush? brush = null)
    {
        // Uses the current culture, left-to-right flow, black unless a brush is given, and the
        // fixed PixelsPerDip.
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush ?? Brushes.Black,
            PixelsPerDip);
    }

    #endregion

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        // Freezing makes the shared static brushes and pens unmodifiable, which lets WPF use them
        // from any thread.
        freezable.Freeze();
        return freezable;
    }
}
