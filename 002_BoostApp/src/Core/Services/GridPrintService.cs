using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Stocktake;
using Boost.App.UI.Windows;
using Microsoft.Win32;

namespace Boost.App.Core.Services;

/// <summary>
/// Table data extracted for printing: column definitions, row values and one note per row.
/// </summary>
public record PrintableData(
    List<ColumnInfo> Columns,
    List<object[]> Rows,
    List<string> NoteValues);

/// <summary>
/// Provides methods to print data from a WPF <see cref="DataGrid"/>.
/// Extracts visible data and formats it as a dense FlowDocument table.
/// </summary>
public class DataGridPrintService
{
    private UserSettingsManager _settingsManager;

    // 48 device-independent units = 1/2 inch on each side.
    private const double PageMargin = 48;

    // Smallest font size the column sizer may shrink to when fitting the page.
    private const int MinFontSize = 7;

    // Table cell left+right padding (8) plus a small breathing allowance.
    private const double CellHorizontalAllowance = 12;

    // Approximate table border/cell-spacing overhead so the summed column widths fit.
    private const double TableBorderAllowance = 1;

    // Sans-serif face used for everything printed, both for measuring and rendering.
    private static readonly FontFamily PrintFontFamily = new("Segoe UI");

    // Resolvers for DataGridTemplateColumns whose content isn't bound through a single
    // binding path. They read the item's properties so the print document shows the same
    // information the screen does.
    private static readonly Dictionary<string, Func<object, string>> TemplateColumnResolvers = new()
    {
        ["Count Status"] = ResolveCountStatus,
        ["Type"] = ResolveVarianceType,
    };

    /// <summary>Creates a new <see cref="DataGridPrintService"/> using the supplied settings manager.</summary>
    public DataGridPrintService(UserSettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
    }
    /// <summary>
    /// Extracts visible columns and items from a DataGrid and opens the document preview.
    /// Photo columns and the Note column are excluded from the output.
    /// </summary>
    /// <param name="dataGrid">The DataGrid whose data should be printed.</param>
    /// <param name="documentTitle">Title printed at the top and in the document properties.</param>
    /// <param name="owner">Optional owner window for dialog positioning.</param>
    public void PrintDataGrid(DataGrid dataGrid, string documentTitle, Window? owner = null)
    {
        var data = ExtractData(dataGrid);
        PrintData(data, documentTitle, owner);
    }

    /// <summary>
    /// Renders pre-extracted table data with the user's configured print settings. Returns
    /// silently when there are no columns to print.
    /// </summary>
    public void PrintData(PrintableData data, string documentTitle, Window? owner = null)
    {
        // With no columns nothing is built, and no preview window is shown.
        if (data.Columns.Count == 0) return;

        var effectiveConfig = PrintConfiguration.Load(_settingsManager, PrintPaperDefaults.CurrentCountry);
        try
        {
            new PrintPreviewWindow(CreateDocumentSource(data, documentTitle), documentTitle, _settingsManager, effectiveConfig)
            {
                Owner = owner
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            // Failures while building the document or opening the preview are reported to the user
            // rather than propagated.
            BoostMessageBox.Show("Unable to prepare the print preview: " + ex.Message,
                "Print Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, owner);
        }
    }

    /// <summary>Builds a paginator source that re-lays the table out each time the preview window asks for it.</summary>
    internal static Func<PrintConfiguration, DocumentPaginator> CreateDocumentSource(PrintableData data, string documentTitle) =>
        config => ((IDocumentPaginatorSource)BuildFlowDocument(data, documentTitle, config)).DocumentPaginator;

    /// <summary>Writes a FlowDocument to an XPS file.</summary>
    public static XpsDocument WriteXpsToFile(string path, FlowDocument document) =>
        WriteXpsToFile(path, ((IDocumentPaginatorSource)document).DocumentPaginator);

    /// <summary>Writes a prepared document paginator to an XPS file.</summary>
    public static XpsDocument WriteXpsToFile(string path, DocumentPaginator paginator)
    {
        // The returned XpsDocument is still open; the caller owns it and must close it.
        var xpsDoc = new XpsDocument(path, FileAccess.ReadWrite);
        XpsDocument.CreateXpsDocumentWriter(xpsDoc).Write(paginator);
        return xpsDoc;
    }

    /// <summary>
    /// Extracts column definitions and row data from a WPF DataGrid,
    /// excluding Photo columns and the Note column.
    /// </summary>
    public static PrintableData ExtractData(DataGrid dataGrid)
    {
        var columns = new List<ColumnInfo>();
        var rows = new List<object[]>();
        var noteValues = new List<string>();

        // Only visible, non-Photo columns, in on-screen order (display index ascending).
        var visibleColumns = dataGrid.Columns
            .Where(c => c.Visibility == System.Windows.Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .Where(c => !IsPhotoColumn(c))
            .ToList();

        // Remove the "Note" column
        int noteIndex = -1;
        // Only the first column headed "Note" is removed; its text is printed beneath each row
        // instead.
        for (int i = 0; i < visibleColumns.Count; i++)
        {
            if (visibleColumns[i].Header?.ToString() == "Note")
            {
                noteIndex = i;
                break;
            }
        }
        if (noteIndex >= 0)
        {
            visibleColumns.RemoveAt(noteIndex);
        }

        foreach (var col in visibleColumns)
        {
            var header = col.Header?.ToString() ?? "";

            string? path = null;
            string? stringFormat = null;
            Func<object, string>? resolver = null;
            IValueConverter? converter = null;

            if (col is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
            {
                path = binding.Path.Path;
                stringFormat = binding.StringFormat;
                converter = binding.Converter;
            }
            else if (col is DataGridTemplateColumn)
            {
                // A template column with no registered resolver keeps a null path and a null
                // resolver, so its cells print empty.
                TemplateColumnResolvers.TryGetValue(header, out resolver);
            }

            columns.Add(new ColumnInfo(header, path, stringFormat, resolver, converter));
        }

        // The default view enumerates in the grid's current sort and filter order, so the printout
        // matches the screen. If ItemsSource is null, this falls back to the grid's own Items.
        var viewSource = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource)
                         ?? (System.Collections.IEnumerable?)dataGrid.ItemsSource
                         ?? dataGrid.Items;

        foreach (var item in viewSource)
        {
            // Null items are skipped before anything is added to rows or noteValues, which keeps
            // the two lists the same length.
            if (item is null) continue;

            var row = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                row[i] = ResolveValue(item, columns[i]);
            }

            rows.Add(row);

            var noteValue = item is IPrintableNote p ? p.PrintNote
                : item.GetType().GetProperty("Note")?.GetValue(item) as string;
            // Blank or whitespace-only notes are stored as null, which BuildFlowDocument reads as
            // "no note rows". Every non-null item adds exactly one entry here, so NoteValues stays
            // index-aligned with Rows.
            noteValues.Add(string.IsNullOrWhiteSpace(noteValue) ? null! : noteValue);
        }

        return new PrintableData(columns, rows, noteValues);
    }

    /// <summary>
    /// Extracts a single cell value for the given column from a data item.
    /// The value is run through the column's formatting so the document shows the same
    /// text the screen grid shows.
    /// </summary>
    private static object ResolveValue(object item, ColumnInfo colInfo)
    {
        // Templated columns supply a resolver that produces the displayed text.
        if (colInfo.Resolver is not null)
        {
            return colInfo.Resolver(item);
        }

        if (colInfo.BindingPath is null)
        {
            return string.Empty;
        }

        object? value;
        if (item is IDictionary<string, object> dict)
        {
            dict.TryGetValue(colInfo.BindingPath, out value);
        }
        else
        {
            var prop = item.GetType().GetProperty(colInfo.BindingPath);
            value = prop?.GetValue(item);
        }

        // Missing properties, missing dictionary keys and null values all print as empty text.
        if (value is null)
        {
            return string.Empty;
        }

        // Value converters take precedence over StringFormat, mirroring bound rendering.
        if (colInfo.Converter is not null)
        {
            // The converter receives a null parameter, and a null result prints as empty text.
            return colInfo.Converter.Convert(value, typeof(string), null!, CultureInfo.CurrentCulture)?.ToString()
                   ?? string.Empty;
        }

        return FormatValue(value, colInfo.StringFormat);
    }

    /// <summary>
    /// Formats a value using a .NET-style format string (e.g. "N2", "C", "P2",
    /// "dd/MM/yyyy" or "{0:N2}"). Without a format string the value is returned unchanged.
    /// </summary>
    private static object FormatValue(object value, string? stringFormat)
    {
        if (stringFormat is null)
        {
            return value;
        }

        // Binding-style wrappers are stripped to the bare format, so "{}{0:N2}" becomes "N2" for
        // the typed ToString calls below.
        var format = stringFormat.Replace("{}", string.Empty)
                                 .Replace("{0:", string.Empty)
                                 .Replace("}", string.Empty);

        return value switch
        {
            decimal d => d.ToString(format, CultureInfo.CurrentCulture),
            double d => d.ToString(format, CultureInfo.CurrentCulture),
            float f => f.ToString(format, CultureInfo.CurrentCulture),
            DateTime dt => dt.ToString(format, CultureInfo.CurrentCulture),
            IFormattable other when !stringFormat.Contains('{') => other.ToString(format, CultureInfo.CurrentCulture),
            _ when !stringFormat.Contains('{') => value.ToString() ?? string.Empty,
            _ => string.Format(CultureInfo.CurrentCulture, stringFormat.Replace("{}", string.Empty), value),
        };
    }

    /// <summary>
    /// Resolves the "Count Status" column from the item's raw API value via the shared
    /// display-string mapping.
    /// </summary>
    private static string ResolveCountStatus(object item)
    {
        var raw = item.GetType().GetProperty("CountStatus")?.GetValue(item) as string;
        return CountStatusMapper.ApiStringToDisplayString(raw);
    }

    /// <summary>
    /// Resolves the "Type" column from the item's raw type value.
    /// </summary>
    private static string ResolveVarianceType(object item)
    {
        var raw = item.GetType().GetProperty("Type")?.GetValue(item) as string;
        if (raw is null)
        {
            return string.Empty;
        }

        // Matching ignores case; any unrecognised type is printed exactly as stored.
        return raw.ToLowerInvariant() switch
        {
            "found" => "Found Inv.",
            "variance" => "Variance",
            _ => raw,
        };
    }

    /// <summary>
    /// Determines whether a column is a photo column, which is excluded from the print output.
    /// </summary>
    private static bool IsPhotoColumn(DataGridColumn column)
    {
        var header = column.Header?.ToString() ?? "";
        return header == "Photo";
    }

    /// <summary>
    /// Builds a <see cref="FlowDocument"/> containing a dense, ruled table of the
    /// extracted data. Column widths are sized to their content and rows
    /// are tinted alternately for readability.
    /// </summary>
    /// <param name="data">Extracted columns and rows.</param>
    /// <param name="title">Title rendered above the table when headers/footers are on.</param>
    /// <param name="config">Page size, header/footer and font settings.</param>
    /// <returns>A print-ready flow document.</returns>
    public static FlowDocument BuildFlowDocument(PrintableData data, string title, PrintConfiguration config)
    {
        var cols = data.Columns;
        var rows = data.Rows;
        var noteValues = data.NoteValues;

        var (pageWidthDip, pageHeightDip) = config.GetPageDimensions();
        // Margins come off both sides; for example, an 800 DIP page leaves 704 DIP for the table.
        double contentWidth = pageWidthDip - PageMargin - PageMargin;

        var measurements = MeasureColumns(cols, rows, config.FontSize);
        bool[] rightAlign = Enumerable.Range(0, cols.Count)
            .Select(i => IsCurrencyOrPercentColumn(cols[i], rows.Select(r => r[i]?.ToString() ?? "")))
            .ToArray();

        // The border allowance is reserved before sizing. The sizer may return a smaller font than
        // configured, but never below MinFontSize, and every later font size derives from that
        // result.
        var layout = PrintColumnSizer.Calculate(measurements, contentWidth - TableBorderAllowance, config.FontSize, MinFontSize, CellHorizontalAllowance);
        double[] colWidths = layout.Widths;
        double fontSize = layout.FontSize;

        var fd = new FlowDocument
        {
            PageWidth = pageWidthDip,
            PageHeight = pageHeightDip,
            PagePadding = new Thickness(PageMargin),
            FontFamily = PrintFontFamily,
            FontSize = fontSize,
            TextAlignment = TextAlignment.Left,
            ColumnWidth = double.MaxValue
        };

        if (config.IncludeHeaderFooter)
        {
            var titlePara = new Paragraph(new Run(title))
            {
                FontSize = fontSize + 4,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            };
            fd.Blocks.Add(titlePara);

            // The timestamp uses the current culture's short date and time pattern.
            var datePara = new Paragraph(new Run($"Printed {DateTime.Now:g}"))
            {
                FontSize = fontSize - 1,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            };
            fd.Blocks.Add(datePara);
        }

        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(0.5)
        };

        for (int i = 0; i < cols.Count; i++)
        {
            // Widths are fixed DIP values from the sizer, so the table does not re-measure its
            // content.
            table.Columns.Add(new TableColumn { Width = new GridLength(colWidths[i]) });
        }

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230))
        };
        for (int i = 0; i < cols.Count; i++)
        {
            var cell = new TableCell(new Paragraph(new Run(cols[i].Header))
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = fontSize,
                TextAlignment = TextAlignment.Center
            })
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 3, 4, 3)
            };
            headerRow.Cells.Add(cell);
        }
        headerGroup.Rows.Add(headerRow);

        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        var altBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));

        for (int r = 0; r < rows.Count; r++)
        {
            var row = new TableRow();
            // Odd-indexed rows are shaded, so the first data row is unshaded.
            if (r % 2 == 1) row.Background = altBrush;

            var rowData = rows[r];
            for (int c = 0; c < cols.Count; c++)
            {
                // Cell text is the same ToString output that MeasureColumns measured, which keeps
                // the measured widths valid for the printed text.
                var cell = new TableCell(new Paragraph(new Run(rowData[c]?.ToString() ?? ""))
                {
                    FontSize = fontSize,
                    TextAlignment = rightAlign[c] ? TextAlignment.Right : TextAlignment.Left
                })
                {
                    BorderBrush = System.Windows.Media.Brushes.LightGray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2)
                };
                row.Cells.Add(cell);
            }

            bodyGroup.Rows.Add(row);

            // PrintData accepts data built elsewhere, so NoteValues may be shorter than Rows. Rows
            // without a matching entry simply get no note.
            if (r < noteValues.Count)
            {
                string? noteText = noteValues[r];
                if (noteText is not null)
                {
                    // CRLF is folded to LF first, so both line-ending styles give one table row
                    // per note line. For example, "a\r\nb" becomes two note rows.
                    string[] noteLines = noteText.Replace("\r\n", "\n").Split('\n');
                    for (int ln = 0; ln < noteLines.Length; ln++)
                    {
                        bool isFirst = ln == 0;
                        bool isLast = ln == noteLines.Length - 1;
                        var noteRow = new TableRow();
                        // Note rows reuse the parent row's shading so a row and its note read as
                        // one band.
                        if (r % 2 == 1) noteRow.Background = altBrush;

                        var noteCell = new TableCell(new Paragraph(new Run(isFirst ? "Note: " + noteLines[ln] : noteLines[ln]))
                        {
                            FontSize = fontSize - 1,
                            FontStyle = FontStyles.Italic,
                            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 80, 80))
                        })
                        {
                            ColumnSpan = cols.Count,
                            BorderBrush = System.Windows.Media.Brushes.LightGray,
                            BorderThickness = new Thickness(0.5, 0, 0.5, isLast ? 0.5 : 0),
                            Padding = new Thickness(12, isFirst ? 1 : 0, 4, isLast ? 3 : 0),
                            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 250, 240))
                        };
                        noteRow.Cells.Add(noteCell);
                        bodyGroup.Rows.Add(noteRow);
                    }
                }
            }
        }

        table.RowGroups.Add(bodyGroup);
        fd.Blocks.Add(table);

        // The count covers data rows only, not note rows; for example, "1 record" or "3 records".
        var footerPara = new Paragraph(new Run($"{rows.Count} record{(rows.Count != 1 ? "s" : "")}"))
        {
            FontSize = fontSize - 1,
            Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(0, 8, 0, 0)
        };
        fd.Blocks.Add(footerPara);

        return fd;
    }

    /// <summary>
    /// Decides whether a column's values should be right-aligned: C/P format strings and
    /// formats containing $ or % qualify; otherwise every non-empty sampled value has to
    /// parse as a percentage or a currency amount in the active culture.
    /// </summary>
    internal static bool IsCurrencyOrPercentColumn(ColumnInfo column, IEnumerable<string> values)
    {
        if (!string.IsNullOrEmpty(column.StringFormat))
        {
            var fmt = column.StringFormat.Replace("{}", string.Empty)
                                         .Replace("{0:", string.Empty)
                                         .Replace("}", string.Empty)
                                         .Trim();
            // fmt[1..] is empty for a bare "C" or "P", and All on an empty sequence is true, so
            // "C", "C2" and "p0" qualify. "Custom" does not, because its tail is not all digits.
            return fmt.Length > 0
                && (fmt[0] is 'C' or 'P' or 'c' or 'p' && fmt[1..].All(char.IsDigit)
                    || fmt.Contains('%')
                    || fmt.Contains('$'));
        }

        var culture = CultureInfo.CurrentCulture;
        bool sawValue = false;
        foreach (var sample in values)
        {
            var text = sample.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            sawValue = true;
            // The percent sign is stripped before parsing; for example, "12.5%" parses "12.5".
            bool isPercent = text.EndsWith('%')
                && decimal.TryParse(text[..^1], NumberStyles.Number, culture, out _);
            // A value must contain the culture's currency symbol to count as currency, so plain
            // numbers like "12.50" stay left-aligned.
            bool isCurrency = text.Contains(culture.NumberFormat.CurrencySymbol)
                && decimal.TryParse(text, NumberStyles.Currency, culture, out _);
            if (!isPercent && !isCurrency)
            {
                return false;
            }
        }

        // A column whose sampled values are all blank is not right-aligned.
        return sawValue;
    }

    /// <summary>
    /// Measures the full content width and longest-word width (in em) of each column across
    /// the header plus every non-empty cell. The sample values are the same
    /// <see cref="ResolveValue"/> output the table prints.
    /// </summary>
    private static List<PrintColumnMetrics> MeasureColumns(List<ColumnInfo> columns, List<object[]> rows, double fontSize)
    {
        var bodyTypeface = new Typeface(PrintFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var headerTypeface = new Typeface(PrintFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Text is measured at the main window's DPI. When there is no main window, 1.0 is used
        // instead.
        double pixelsPerDip = System.Windows.Application.Current?.MainWindow is Window mainWindow
            ? VisualTreeHelper.GetDpi(mainWindow).PixelsPerDip
            : 1.0;
        // Repeated cell values, which are common in stock lists, are measured only once per column
        // set.
        var bodyWidthCache = new Dictionary<string, double>();

        double MeasureBody(string text)
        {
            if (!bodyWidthCache.TryGetValue(text, out double width))
            {
                width = MeasureTextWidth(text, bodyTypeface, fontSize, pixelsPerDip);
                bodyWidthCache[text] = width;
            }

            return width;
        }

        var result = new List<PrintColumnMetrics>(columns.Count);
        for (int c = 0; c < columns.Count; c++)
        {
            string header = columns[c].Header;
            double contentWidth = MeasureTextWidth(header, headerTypeface, fontSize, pixelsPerDip);
            // DefaultIfEmpty keeps Max from throwing when the header has no words.
            double longestWord = PrintColumnSizer.SplitWords(header)
                .Select(word => MeasureTextWidth(word, headerTypeface, fontSize, pixelsPerDip))
                .DefaultIfEmpty(0)
                .Max();

            foreach (var rowData in rows)
            {
                string text = rowData[c]?.ToString() ?? "";
                if (text.Length == 0)
                {
                    continue;
                }

                contentWidth = Math.Max(contentWidth, MeasureBody(text));
                foreach (var word in PrintColumnSizer.SplitWords(text))
                {
                    longestWord = Math.Max(longestWord, MeasureBody(word));
                }
            }

            // Widths are stored in em, meaning divided by the font size, so the sizer can rescale
            // them as it shrinks the font. For example, 60 DIP measured at size 10 is 6 em.
            result.Add(new PrintColumnMetrics(longestWord / fontSize, contentWidth / fontSize));
        }

        return result;
    }

    /// <summary>
    /// Measures the rendered width of <paramref name="text"/> using the supplied typeface at
    /// <paramref name="fontSize"/> (DIPs), in the current culture with left-to-right flow.
    /// </summary>
    private static double MeasureTextWidth(string text, Typeface typeface, double fontSize, double pixelsPerDip)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            System.Windows.Media.Brushes.Black,
            pixelsPerDip);
        return ft.Width;
    }
}
