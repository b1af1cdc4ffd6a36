namespace Boost.App.Core.Printing;

/// <summary>
/// Decides where the pages of a <see cref="ReportPrintDocument"/> break, from the fixed heights in
/// <see cref="PageLayoutMetrics"/>. The parameters open the first page. A table's title and column
/// headings open it and repeat on every page it continues onto, together with the group header
/// the rows were under. A row keeps its notes, a group header keeps its first row, and the footnotes
/// follow the table's last row. A page break block starts a fresh page. An item goes past the body
/// height only when it cannot fit even on an empty page.
/// </summary>
public static class ReportPageLayoutEngine
{
    public static IReadOnlyList<LaidOutPage> Layout(ReportPrintDocument document, PageLayoutMetrics metrics)
        => new Builder(metrics).Run(document);

    private sealed class Builder
    {
        private readonly PageLayoutMetrics _metrics;
        private readonly List<LaidOutPage> _pages = new();
        private List<PageItem> _items = new();
        private double _used;

        public Builder(PageLayoutMetrics metrics) => _metrics = metrics;

        public IReadOnlyList<LaidOutPage> Run(ReportPrintDocument document)
        {
            if (document.ParameterLines.Count > 0)
                Add(new PageItem(PageItemKind.Parameters, -1, 0, false), _metrics.ParametersHeight);

            for (int b = 0; b < document.Blocks.Count; b++)
            {
                switch (document.Blocks[b])
                {
                    case PrintPageBreak:
                        if (_items.Count > 0) NewPage();
                        break;

                    case PrintParagraph paragraph:
                        double height = _metrics.ParagraphHeight(paragraph);
                        if (!Fits(height)) NewPage();
                        Add(new PageItem(PageItemKind.Paragraph, b, 0, false), height);
                        break;

                    case PrintTable table:
                        Table(table, b);
                        break;
                }
            }

            // A document with nothing to place still has one (empty) page.
            if (_items.Count > 0 || _pages.Count == 0) NewPage();
            return _pages;
        }

        private void Table(PrintTable table, int blockIndex)
        {
            bool hasTitle = !string.IsNullOrEmpty(table.Title);
            double openingHeight = (hasTitle ? _metrics.TitleHeight : 0) + _metrics.HeadingsHeight;

            void Opening(bool continued)
            {
                if (hasTitle) Add(new PageItem(PageItemKind.TableTitle, blockIndex, 0, continued), _metrics.TitleHeight);
                Add(new PageItem(PageItemKind.ColumnHeadings, blockIndex, 0, continued), _metrics.HeadingsHeight);
            }

            IReadOnlyList<PrintRow> rows = table.Rows;
            int RunEnd(int i)
            {
                for (i++; i < rows.Count && rows[i].Kind == PrintRowKind.Note; i++) { }
                return i;
            }

            bool opened = false;
            int? groupHeader = null;
            for (int r = 0; r < rows.Count;)
            {
                int end = RunEnd(r);
                if (rows[r].Kind == PrintRowKind.GroupHeader && end < rows.Count) end = RunEnd(end);
                double runHeight = (end - r) * _metrics.RowHeight;

                if (!opened)
                {
                    if (!Fits(openingHeight + runHeight)) NewPage();
                    Opening(continued: false);
                    opened = true;
                }
                else if (!Fits(runHeight))
                {
                    NewPage();
                    Opening(continued: true);
                    if (groupHeader is int g && rows[r].Kind is not (PrintRowKind.GroupHeader or PrintRowKind.GrandTotal))
                        Add(new PageItem(PageItemKind.Row, blockIndex, g, true), _metrics.RowHeight);
                }

                for (; r < end; r++)
                {
                    if (rows[r].Kind == PrintRowKind.GroupHeader) groupHeader = r;
                    Add(new PageItem(PageItemKind.Row, blockIndex, r, false), _metrics.RowHeight);
                    // A group ends at its subtotal (or at the grand total).
                    if (rows[r].Kind is PrintRowKind.Subtotal or PrintRowKind.GrandTotal) groupHeader = null;
                }
            }

            if (!opened)
            {
                if (!Fits(openingHeight)) NewPage();
                Opening(continued: false);
            }

            for (int f = 0; f < table.Footnotes.Count; f++)
            {
                if (!Fits(_metrics.FootnoteHeight)) NewPage();
                Add(new PageItem(PageItemKind.Footnote, blockIndex, f, false), _metrics.FootnoteHeight);
            }
        }

        private bool Fits(double height) => _items.Count == 0 || _used + height <= _metrics.BodyHeight;

        private void Add(PageItem item, double height)
        {
            _items.Add(item);
            _used += height;
        }

        private void NewPage()
        {
            _pages.Add(new LaidOutPage(_items));
            _items = new List<PageItem>();
            _used = 0;
        }
    }
}
