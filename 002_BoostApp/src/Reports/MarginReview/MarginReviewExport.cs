/*
 * Writes Margin Review data into ClosedXML worksheets that the caller has already created. One
 * sheet holds a title and name/value parameter pairs; billing tabs are laid out from the shared
 * LineColumns table. WriteBillingGroup puts the band title in row 1 and the headers in row 3, then
 * writes data from row 4, adding a bold divider row each time the OrderBand value changes from one
 * line to the next. Its data rows, and rows that other code fills through ColorHighlightedRows,
 * are coloured by ApplyHighlight when their Highlight text has an entry in the colour map.
 */
using System.Data;
using ClosedXML.Excel;

namespace Boost.App.Reports.MarginReview
{
    /// <summary>
    /// Formats the Margin Review parameters sheet and the per-billing tabs.
    /// </summary>
    public static class MarginReviewExport
    {
        /// <summary>Column layout shared by every billing tab: header, source column, number format, width.</summary>
        private static readonly (string Header, string Column, string Format, double Width)[] LineColumns =
        {
            ("Order Number", "OrderNumber", "@",                 16),
            ("Line",         "Line",        "#,##0",             8),
            ("PC",           "PC",          "@",                 8),
            ("InvNum",       "InvNum",      "@",                 14),
            ("StyleItem",    "StyleItem",   "@",                 34),
            ("Colour",       "Color",       "@",                 24),
            ("Qty",          "Qty",         "#,##0.00",          12),
            ("Unit Cost",    "UnitCost",    "$#,##0.00",         14),
            ("Unit Sale",    "UnitSale",    "$#,##0.00",         14),
            ("Total Cost",   "TotalCost",   "$#,##0.00",         14),
            ("Total Sale",   "TotalSale",   "$#,##0.00",         14),
            ("GP$",          "GPDollars",   "$#,##0.00",         14),
            ("GP%",          "GPPercent",   "0.00%",             10),
            ("Highlight",    "Highlight",   "@",                 16),
        };

        /// <summary>
        /// Row 2 stays empty between the band title and the headers, and FreezeRows uses this value
        /// so rows 1 to 3 stay visible while scrolling.
        /// </summary>
        private const int HeaderRow = 3;

        /// <summary>Writes the title and the Parameters values to a sheet the caller has already created.</summary>
        public static void WriteParameters(IXLWorksheet sheet, string title,
            IReadOnlyList<(string Name, string Value)> rows)
        {
            sheet.Cell(1, 2).Value = title;
            sheet.Cell(1, 2).Style.Font.Bold = true;
            sheet.Cell(1, 2).Style.Font.FontSize = 16;

            // Parameters start at row 3, which leaves row 2 blank under the title.
            var row = 3;
            foreach (var (name, value) in rows)
            {
                sheet.Cell(row, 1).Value = name + ":";
                sheet.Cell(row, 1).Style.Font.Bold = true;
                sheet.Cell(row, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                sheet.Cell(row, 2).SetValue(value);
                row++;
            }

            sheet.Column(1).Width = 36;
            sheet.Column(2).Width = 80;
            sheet.Column(2).Style.Alignment.WrapText = true;
            // The box runs from the title down to the last parameter row; with no parameters, row
            // stays 3 and the box covers rows 1 and 2 only.
            sheet.Range(1, 1, row - 1, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        }

        /// <summary>
        /// Writes one billing group to a sheet the caller has already created.
        /// `bandColor`, when given, fills the order-band divider rows.
        /// </summary>
        public static void WriteBillingGroup(IXLWorksheet sheet, MarginBillingGroup group,
            IReadOnlyDictionary<string, XLColor> highlightColors, XLColor? bandColor = null)
        {
            // Every tab spans the 14 entries of LineColumns, whether or not the table holds each
            // source column.
            var columnCount = LineColumns.Length;

            sheet.Cell(1, 1).SetValue(group.Band);
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 12;

            for (var c = 0; c < columnCount; c++)
            {
                var header = sheet.Cell(HeaderRow, c + 1);
                header.Value = LineColumns[c].Header;
                header.Style.Font.Bold = true;
                header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                header.Style.Fill.BackgroundColor = XLColor.LightGray;

                sheet.Column(c + 1).Width = LineColumns[c].Width;
            }
            sheet.Range(HeaderRow, 1, HeaderRow, columnCount).Style.Border.BottomBorder = XLBorderStyleValues.Medium;

            var row = HeaderRow + 1;
            // A divider is written on each change of OrderBand, not once per distinct value, so
            // lines need to arrive grouped by band. Because this starts as null, a first line
            // whose OrderBand is null gets no divider.
            string? currentBand = null;
            foreach (DataRow line in group.Lines.Rows)
            {
                var band = line.Field<string>("OrderBand");
                if (band != currentBand)
                {
                    currentBand = band;
                    // The divider takes a sheet row of its own, and the increment below moves the
                    // line's data to the next row.
                    sheet.Cell(row, 1).SetValue(currentBand);
                    var bandRange = sheet.Range(row, 1, row, columnCount);
                    bandRange.Style.Font.Bold = true;
                    if (bandColor != null) bandRange.Style.Fill.BackgroundColor = bandColor;
                    bandRange.Style.Border.TopBorder = XLBorderStyleValues.Thin; // band gap
                    row++;
                }

                for (var c = 0; c < columnCount; c++)
                {
                    var (_, column, format, _) = LineColumns[c];
                    // A source column missing from the table leaves that cell empty under a header
                    // that is still written.
                    if (!group.Lines.Columns.Contains(column)) continue;

                    var cell = sheet.Cell(row, c + 1);
                    SetValue(cell, line[column]);
                    cell.Style.NumberFormat.Format = format;
                }

                // Highlight fills are applied after the values, and only to data rows, never to
                // divider rows.
                ApplyHighlight(sheet.Range(row, 1, row, columnCount), line, highlightColors);
                row++;
            }

            sheet.SheetView.FreezeRows(HeaderRow);
        }

        /// <summary>Fills the highlighted rows of a table written from `firstDataRow` down.</summary>
        public static void ColorHighlightedRows(IXLWorksheet sheet, DataTable table, int firstDataRow, int columnCount,
            IReadOnlyDictionary<string, XLColor> highlightColors)
        {
            // Table row i maps to sheet row firstDataRow + i, so the table must be written with no
            // gaps; for example, with firstDataRow 5, table row 2 colours sheet row 7.
            for (var i = 0; i < table.Rows.Count; i++)
                ApplyHighlight(sheet.Range(firstDataRow + i, 1, firstDataRow + i, columnCount), table.Rows[i],
                    highlightColors);
        }

        private static void ApplyHighlight(IXLRange range, DataRow line, IReadOnlyDictionary<string, XLColor> highlightColors)
        {
            // Reads the Highlight column by name, so the row's table needs that column. DBNull, an
            // empty string, or a key with no colour in the map leaves the existing fill in place.
            if (line["Highlight"] is string key && key.Length > 0 &&
                highlightColors.TryGetValue(key, out var color))
                range.Style.Fill.BackgroundColor = color;
        }

        private static void SetValue(IXLCell cell, object? value)
        {
            // Null and DBNull leave the cell empty.
            if (value is null or DBNull) return;
            switch (value)
            {
                case string s: cell.SetValue(s); break;
                // Decimals are stored as doubles so Excel treats them as numbers that the column
                // formats can act on.
                case decimal d: cell.Value = (double)d; break;
                case IConvertible cv: cell.Value = cv.ToDouble(null); break;
            }
        }
    }
}
