using System.Data;
using System.Globalization;
using ClosedXML.Excel;
using Boost.App.Core.Services;
using Boost.App.Reports.MarginReview;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// Writes the <see cref="MeibrDataset" /> to a workbook: the run parameters, the per-store summary, one tab
/// per section in dataset order, and a Notes tab.
/// Per-store totals are written inline; section grand totals on their own row, at the foot of each tab.
/// </summary>
public static class MeibrExport
{
    /// <summary>Fixed tab names.</summary>
    private const string ParametersSheet = "Parameters";
    private const string SummarySheet = "Summary";
    private const string NotesSheet = "Notes";

    /// <summary>Cell formats for the different kinds of values in a tab: quantities, and costs to two or three decimals.</summary>
    private const string Quantity = "0.00";
    private const string Currency = "#,##0.00";
    private const string CurrencyThreeDecimals = "#,##0.000";

    private const string TotalCurrency = "$#,##0.00";
    private const string TotalCurrencyThreeDecimals = "$#,##0.000";

    /// <summary>Width, in characters, of the description column on the Notes tab.</summary>
    private const int NotesDescriptionWidth = 80;

    /// <summary>Row 1 holds the sheet's own title; the column headers sit just below it (2), with data from row 3.</summary>
    private const int HeadingRow = 2;
    private const int FirstDataRow = 3;

    /// <summary>Writes the report to <paramref name="workbook" />.</summary>
    /// <remarks>
    /// When <paramref name="combined" /> is null (the default) detail rows and store totals are written as they are
    /// in the dataset. When a <paramref name="combined" /> is supplied, each section's rows are taken from it instead
    /// and no per-store totals are written; the grand totals follow the rows.
    /// </remarks>
    public static void Write(XLWorkbook workbook, MeibrDataset dataset, MeibrCombinedOrder? combined = null)
    {
        MeibrRunParameters parameters = dataset.Parameters;
        string version = MeibrVersions.Label(parameters.Version);
        string asAt = ExportDates.Date(parameters.ReportDate.ToDateTime(TimeOnly.MinValue));
        MarginReviewExport.WriteParameters(
            NewSheet(workbook, ParametersSheet, version),
            Title(parameters),
            ParameterRows(parameters));
        // Tabs are added in this order, so Parameters and Summary come before the sections and
        // Notes last; Add throws on a repeated tab name.
        WriteSummary(NewSheet(workbook, SummarySheet, version, "Store Values Summary", asAt), dataset);

        foreach (MeibrSectionData data in dataset.Sections)
        {
            string name = MeibrLayout.TabTitle(data.Section);
            List<MeibrColumnDef> columns = [.. MeibrLayout.Columns(data.Section, parameters.Version)];
            WriteSection(
                NewSheet(workbook, name, version, MeibrLayout.Title(data.Section), asAt),
                data,
                columns,
                MeibrLayout.Footnotes(data.Section, parameters.Version),
                combined);
        }

        WriteNotes(NewSheet(workbook, NotesSheet, version, NotesSheet, asAt), dataset);
    }

    /// <summary>Default file name: the report month and the version.</summary>
    public static string DefaultFileName(MeibrRunParameters parameters) =>
        $"MEIB {parameters.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture)} {MeibrVersions.Label(parameters.Version)}.xlsx";

    /// <summary>
    /// The run parameters, paired label/value, with the version first.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> ParameterRows(MeibrRunParameters parameters) =>
    [
        ("Report Version", MeibrVersions.Label(parameters.Version)),
        ("As at", ExportDates.Date(parameters.ReportDate.ToDateTime(TimeOnly.MinValue))),
        ("Stores", parameters.StoresDisplay),
        ("Report Generated", ExportDates.DateAndTime(parameters.RunAt)),
    ];

    /// <summary>The title within the Parameters tab: the report name and the version.</summary>
    private static string Title(MeibrRunParameters parameters) =>
        $"Month End Inventory Balance Report - {MeibrVersions.Label(parameters.Version)}";

    /// <summary>
    /// Adds a tab with the run's version name stamped in the centre of its printed page header, so a printed copy
    /// says which version it is.
    /// </summary>
    private static IXLWorksheet NewSheet(XLWorkbook workbook, string name, string version)
    {
        IXLWorksheet sheet = workbook.Worksheets.Add(name);
        sheet.PageSetup.Header.Center.AddText(version);
        return sheet;
    }

    /// <summary>
    /// Adds a data tab with its title on the first line, "&lt;title&gt; - &lt;version&gt; - As at &lt;date&gt;",
    /// ahead of the column headers that sit on row 2.
    /// </summary>
    private static IXLWorksheet NewSheet(
        XLWorkbook workbook, string name, string version, string sheetTitle, string asAt)
    {
        IXLWorksheet sheet = NewSheet(workbook, name, version);
        IXLCell title = sheet.Cell(1, 1);
        title.SetValue($"{sheetTitle} - {version} - As at {asAt}");
        title.Style.Font.Bold = true;
        return sheet;
    }

    /// <summary>
    /// One row per store with its inventory values, uncosted values, partial billed value and adjusted costed
    /// inventory, followed by the total row when there is one.
    /// </summary>
    /// <remarks>
    /// Written straight off <see cref="MeibrDataset.Summary" />.
    /// </remarks>
    private static void WriteSummary(IXLWorksheet sheet, MeibrDataset dataset)
    {
        IReadOnlyList<string> headers = MeibrLayout.SummaryHeaders;
        WriteHeaders(sheet, HeadingRow, headers);
        int row = FirstDataRow;
        if (dataset.Summary.Count == 0)
        {
            sheet.Cell(row++, 1).SetValue("No stock for the selected stores at this month end.");
        }

        // The total row follows the store rows and is styled to stand apart.
        List<MeibrSummaryLine> lines = [.. dataset.Summary];
        if (dataset.SummaryTotal is { } total)
        {
            lines.Add(total);
        }

        foreach (MeibrSummaryLine line in lines)
        {
            sheet.Cell(row, 1).SetValue(line.StoreLabel);
            double?[] values =
            [
                line.RollValue, line.ItemValue, line.CutDeliveredValue, line.RollUncostedValue,
                line.ItemUncostedValue, line.PartialBilledValue, line.AdjustedCostedInventory,
            ];
            // Reference equality, not value equality, marks the total row, so a store line with
            // the same figures as the total is still styled as a store.
            bool isTotal = ReferenceEquals(line, dataset.SummaryTotal);
            for (int column = 0; column < values.Length; column++)
            {
                // A missing amount leaves the cell empty rather than writing zero.
                if (values[column] is { } amount)
                {
                    IXLCell cell = sheet.Cell(row, column + 2);
                    cell.Value = amount;
                    cell.Style.NumberFormat.Format = isTotal ? TotalCurrency : Currency;
                }
            }

            if (isTotal)
            {
                sheet.Range(row, 1, row, headers.Count).Style.Font.Bold = true;
            }

            row++;
        }

        // One blank row separates the last line from the formula note.
        sheet.Cell(row + 1, 1).SetValue(
            "** Adjusted Costed Inventory = Inventory Value + Cut & Delivered - Uncosted Inventory - Percent Partial Billed Material");
        sheet.Column(1).Width = 36;
        for (int column = 2; column <= headers.Count; column++)
        {
            // headers[column - 1] is the header of sheet column "column", since headers start in
            // column 1; wide headers get four characters of padding, never under 22.
            sheet.Column(column).Width = Math.Max(22, headers[column - 1].Length + 4);
        }

        sheet.SheetView.FreezeRows(HeadingRow);
    }

    private static void WriteSection(
        IXLWorksheet sheet,
        MeibrSectionData data,
        List<MeibrColumnDef> columns,
        IReadOnlyList<string> footnotes,
        MeibrCombinedOrder? combined)
    {
        WriteHeaders(sheet, HeadingRow, [.. columns.Select(c => c.Header)]);
        // ToDictionary throws if two store totals share a StoreAtD, so the dataset must carry at
        // most one per store.
        Dictionary<int, MeibrStoreTotals> storeTotals = data.StoreTotals.ToDictionary(t => t.StoreAtD);

        int row = FirstDataRow;
        // A combined order supplies the rows already arranged; otherwise the section's table rows
        // are taken in table order, and store totals rely on rows of one store sitting together.
        IReadOnlyList<DataRow> detail = combined?.RowsOf(data.Section) ?? data.Rows.Rows.Cast<DataRow>().ToList();
        for (int index = 0; index < detail.Count; index++)
        {
            for (int column = 0; column < columns.Count; column++)
            {
                WriteCell(sheet.Cell(row, column + 1), detail[index], columns[column]);
            }

            row++;

            // A combined tab carries no per-store totals; only the grand totals written below.
            if (combined is not null)
            {
                continue;
            }

            // Field<int> throws if StoreAtD is null or not an int, so every detail row needs it
            // set.
            int storeAtD = detail[index].Field<int>("StoreAtD");
            // A store's block ends at the last row or where the next row's StoreAtD differs, so
            // its totals row lands right under it; a store whose rows are split would get its
            // totals only after the last block that matched, and under each such block.
            bool lastOfStore = index == detail.Count - 1 || detail[index + 1].Field<int>("StoreAtD") != storeAtD;
            // A store with no entry in StoreTotals gets no totals row, and its rows run straight
            // on into the next store's.
            if (lastOfStore && storeTotals.TryGetValue(storeAtD, out MeibrStoreTotals? totals))
            {
                row = WriteTotals(sheet, row, "Store Totals:", totals.Totals, columns);
            }
        }

        row = WriteTotals(sheet, row, "Grand Totals:", data.GrandTotals, columns);
        // Leaves one blank row between the grand totals and the footnotes.
        row++;

        foreach (string footnote in footnotes)
        {
            sheet.Cell(row++, 1).SetValue(footnote);
        }

        // Size each column to its header, capped, so a long header does not stretch its tab.
        for (int index = 0; index < columns.Count; index++)
        {
            // Width is the header length plus four, kept between 12 and 40; e.g. a 50-character
            // header gets 40, a 3-character one gets 12.
            sheet.Column(index + 1).Width = Math.Max(12, Math.Min(40, columns[index].Header.Length + 4));
        }

        sheet.SheetView.FreezeRows(HeadingRow);
    }

    /// <summary>
    /// Writes one detail cell with the column's number or date format, and the Fix Reason written out as its words.
    /// </summary>
    private static void WriteCell(IXLCell cell, DataRow row, MeibrColumnDef column)
    {
        if (column.Centered)
        {
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        // "Corrected" is checked before row[column.Column] is read, as the table has no column of
        // that name.
        if (column.Column == "Corrected")
        {
            // Not a database column: the reason codes read as their words.
            IReadOnlyList<string> reasons = MeibrFixReasons.Parse(row["FixReason"] as string);
            if (reasons.Count > 0)
            {
                cell.SetValue(string.Join("; ", reasons.Select(MeibrFixReasons.FullText)));
            }

            return;
        }

        object value = row[column.Column];
        if (value is DBNull)
        {
            return;
        }

        switch (column.Format)
        {
            // Numbers are written as numbers, formatted by the cell.
            case MeibrFormat.Number2:
            case MeibrFormat.Currency2:
            case MeibrFormat.Currency3:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                cell.Style.NumberFormat.Format = RowFormat(column.Format);
                break;

            // A line number keeps its four places.
            case MeibrFormat.LineNumber4:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Written as a number so it sorts numerically; the format pads it, e.g. 7 shows as
                // 0007.
                cell.Style.NumberFormat.Format = "0000";
                break;

            // A value that is not a valid yyyyMMdd date is kept as typed, as text,
            // rather than written as a serial date Excel would misread.
            case MeibrFormat.Date:
                string date = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
                if (date.Length > 0)
                {
                    // DateTimeStyles.None with an exact pattern rejects anything but eight digits
                    // forming a real date, e.g. 20240231 stays text.
                    if (DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when))
                    {
                        cell.Value = when;
                        // Excel's own format code, where mm after dd means month.
                        cell.Style.NumberFormat.Format = "dd/mm/yy";
                    }
                    else
                    {
                        cell.SetValue(date);
                    }
                }

                break;

            default:
                cell.SetValue(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                break;
        }
    }

    /// <summary>Writes a totals row -- grand totals, or each store's at the foot of its block -- under a label.</summary>
    private static int WriteTotals(IXLWorksheet sheet, int row, string label, MeibrTotals totals, List<MeibrColumnDef> columns)
    {
        sheet.Cell(row, 1).SetValue(label);
        for (int index = 0; index < columns.Count; index++)
        {
            if (columns[index].Totaled)
            {
                IXLCell cell = sheet.Cell(row, index + 1);
                // Only columns flagged as totaled are written; the others stay blank on the totals
                // row.
                cell.Value = totals[columns[index].Column];
                cell.Style.NumberFormat.Format = TotalFormat(columns[index].Format);
            }
        }

        // Math.Max keeps the range at least one column wide when a section has no columns.
        IXLRange block = sheet.Range(row, 1, row, Math.Max(1, columns.Count));
        block.Style.Font.Bold = true;
        block.Style.Border.TopBorder = XLBorderStyleValues.Thin;
        return row + 1;
    }

    /// <summary>The format of a detail cell -- quantity and the costs, with nothing in front of them.</summary>
    private static string RowFormat(MeibrFormat format) => format switch
    {
        MeibrFormat.Currency2 => Currency,
        MeibrFormat.Currency3 => CurrencyThreeDecimals,
        _ => Quantity,
    };

    /// <summary>The same for a totals cell -- with the dollar sign in front of the costs.</summary>
    private static string TotalFormat(MeibrFormat format) => format switch
    {
        MeibrFormat.Currency2 => TotalCurrency,
        MeibrFormat.Currency3 => TotalCurrencyThreeDecimals,
        _ => Quantity,
    };

    /// <summary>
    /// The Notes tab: what the versions are, the app's fixes for the corrected version, the dataset's messages,
    /// and what the export carries over from the screen.
    /// </summary>
    private static void WriteNotes(IXLWorksheet sheet, MeibrDataset dataset)
    {
        int row = FirstDataRow;

        // Column widths come from the longest code and label plus two, and must be set before
        // WriteNote, which sizes its row from these widths.
        sheet.Column(1).Width = MeibrFixReasons.KnownCodes.Max(code => code.Length) + 2;
        sheet.Column(2).Width = MeibrFixReasons.KnownCodes.Max(code => MeibrFixReasons.ShortLabel(code).Length) + 2;
        sheet.Column(3).Width = NotesDescriptionWidth;

        // The intro spans the width of the three-column key below it.
        WriteNote(
            sheet,
            row,
            "Boost Version: Performs the most accurate calculations by correcting discrepancies in the ZENLAVO" +
            " report logic and stating quantities as at the month end. Corrected figures are annotated." +
            " ZENLAVO Version: Calculated the same way as ZENLAVO v21-v24. Depending on your data," +
            " the two versions may show the same values and Summary.");
        row += 2;
        // The code key is shown only for the Boost version, since only it applies these fixes.
        if (dataset.Parameters.Version == MeibrVersion.Boost)
        {
            WriteHeaders(sheet, row, ["Code", "Label", "Description"]);
            row++;
            foreach (string code in MeibrFixReasons.KnownCodes)
            {
                sheet.Cell(row, 1).SetValue(code);
                sheet.Cell(row, 2).SetValue(MeibrFixReasons.ShortLabel(code));

                // The full explanation wraps within its cell.
                IXLCell description = sheet.Cell(row, 3);
                description.SetValue(MeibrFixReasons.FullText(code));
                description.Style.Alignment.WrapText = true;
                sheet.Range(row, 1, row, 3).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                row++;
            }

            row++;
        }

        foreach (string message in dataset.Messages)
        {
            WriteNote(sheet, row, message);
            row++;
        }

        // A blank row follows the messages only when there were any, so no double gap appears
        // otherwise.
        if (dataset.Messages.Count > 0)
        {
            row++;
        }

        WriteNote(sheet, row, "This export holds the whole report; on-screen filters and column choices do not apply.");
    }

    /// <summary>One prose line on the Notes tab, merged and wrapped, and its row made tall enough to show it whole.</summary>
    private static void WriteNote(IXLWorksheet sheet, int row, string text)
    {
        IXLRange merged = sheet.Range(row, 1, row, 3).Merge();
        merged.FirstCell().SetValue(text);
        merged.Style.Alignment.WrapText = true;
        merged.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

        double width = sheet.Column(1).Width + sheet.Column(2).Width + sheet.Column(3).Width;
        // Ten characters are taken off the merged width as a margin, so a line fits fewer
        // characters than the width. If the three widths sum to ten or less this is zero or
        // negative, and the division below is not meaningful.
        int characters = (int)width - 10;
        // E.g. widths 14, 32 and 80 give 126, so 116 characters a line; a 300-character note needs
        // 3 lines, 45 points high.
        int lines = Math.Max(1, (int)Math.Ceiling(text.Length / (double)characters));
        sheet.Row(row).Height = 15 * lines;
    }

    private static void WriteHeaders(IXLWorksheet sheet, int row, IReadOnlyList<string> headers)
    {
        for (int index = 0; index < headers.Count; index++)
        {
            IXLCell cell = sheet.Cell(row, index + 1);
            cell.SetValue(headers[index]);
            cell.Style.Font.Bold = true;

            // The column headers are centred against a light gray fill that marks them as the header.
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // The bottom border is drawn over the whole heading row, at least one column wide even
        // with no headers.
        sheet.Range(row, 1, row, Math.Max(1, headers.Count)).Style.Border.BottomBorder = XLBorderStyleValues.Medium;
    }
}
