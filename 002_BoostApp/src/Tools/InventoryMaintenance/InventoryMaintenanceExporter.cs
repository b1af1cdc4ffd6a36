/*
 * Turns a maintenance run's detail into a ClosedXML workbook: a summary sheet of run facts and
 * counts, sheets of applied roll and item changes, a combined sheet of rows left for review, and a
 * skipped sheet only when rows were skipped. Rows are sorted into sheets by exact, case-sensitive
 * comparison of each change's Outcome with the three constants, so an outcome matching none of
 * them appears on no detail sheet and in no count. Quantities go through SetNumber, which stores
 * the double itself and changes only how it is displayed. Save builds and disposes in one step;
 * callers of Build own the returned workbook.
 */
using ClosedXML.Excel;
using System.Globalization;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Builds the change log workbook used to review exactly what a maintenance run
/// changed and to undo it if needed.
/// </summary>
/// <remarks>
/// Every number is written at full precision. Rounding an "old" value on write would make
/// the spreadsheet useless as an undo record.
/// </remarks>
public static class InventoryMaintenanceExporter
{
    /// <summary>
    /// The number format applied to every changed quantity column.
    /// </summary>
    public const string ValueFormat = "0.0##############";

    /// <summary>
    /// Outcome values are matched exactly; Skipped also names the optional sheet and its summary
    /// row.
    /// </summary>
    private const string Applied = "Applied";
    private const string Review = "Review";
    private const string Skipped = "Skipped";

    /// <summary>
    /// Header order must match the column offsets used in WriteRollCells; the item and combined
    /// headers likewise match WriteItemCells and WriteCombined.
    /// </summary>
    private static readonly string[] RollHeaders =
    {
        "Roll_Num", "Rule", "Beg_Length", "Old Used", "New Used", "Old Resv", "New Resv",
        "Old Avail", "New Avail", "History Used", "Line Reserve"
    };

    private static readonly string[] ItemHeaders =
    {
        "SystemRefNum", "Item_Num", "Units", "Rule", "Old Rcvd", "New Rcvd",
        "Old Used", "New Used", "Old Resv", "New Resv", "Old Avail", "New Avail"
    };

    private static readonly string[] CombinedHeaders =
    {
        "Type", "Roll_Num / SystemRefNum", "Item_Num", "Units", "Rule", "Reason",
        "Beg_Length at run", "Rcvd at run", "Used at run", "Resv at run", "Avail at run",
        "History Used", "Line Reserve"
    };

    /// <summary>
    /// A sensible default file name for the save dialog.
    /// </summary>
    public static string DefaultFileName(DateTime startedAt)
    {
        // HHmm has no colon, which Windows file names can't contain; a start at 14:07 gives a name
        // ending in 1407.xlsx.
        return $"Inventory Maintenance {startedAt.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)}.xlsx";
    }

    /// <summary>
    /// Writes the change log to <paramref name="path"/>.
    /// </summary>
    public static void Save(MaintenanceRunDetail detail, string path)
    {
        // The using disposes the workbook once saved; exceptions from SaveAs reach the caller.
        using var workbook = Build(detail);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Assembles the workbook without saving it.
    /// </summary>
    public static XLWorkbook Build(MaintenanceRunDetail detail)
    {
        var workbook = new XLWorkbook();

        // Sheets are added in this order, which becomes their tab order in the saved file.
        WriteSummary(workbook.Worksheets.Add("Summary"), detail);
        WriteRolls(workbook.Worksheets.Add("Rolls Changed"), detail.Rolls.Where(r => r.Outcome == Applied).ToList());
        WriteItems(workbook.Worksheets.Add("Items Changed"), detail.Items.Where(i => i.Outcome == Applied).ToList());
        WriteCombined(
            workbook.Worksheets.Add("For Review"),
            detail.Rolls.Where(r => r.Outcome == Review).ToList(),
            detail.Items.Where(i => i.Outcome == Review).ToList());

        // Rows the run skipped are kept too, so the log says what was deliberately left alone.
        var skippedRolls = detail.Rolls.Where(r => r.Outcome == Skipped).ToList();
        var skippedItems = detail.Items.Where(i => i.Outcome == Skipped).ToList();
        // With nothing skipped the sheet is left out entirely, whereas the review sheet is always
        // written, even if it holds only headers.
        if (skippedRolls.Count > 0 || skippedItems.Count > 0)
        {
            WriteCombined(workbook.Worksheets.Add(Skipped), skippedRolls, skippedItems);
        }

        return workbook;
    }

    private static void WriteSummary(IXLWorksheet sheet, MaintenanceRunDetail detail)
    {
        var run = detail.Run;
        // A run with no completion time gets an empty cell rather than a placeholder.
        var completed = run.CompletedAt.HasValue
            ? run.CompletedAt.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "";

        // XLCellValue converts implicitly from both string and int, so text and numeric rows share
        // one list.
        var rows = new List<(string Label, XLCellValue Value)>
        {
            ("Run Started", run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("Run Completed", completed),
            ("Windows User", run.WindowsUser),
            ("Boost User", run.BoostUser),
            ("ZENLAVO Database", run.ZenlavoDb),
            ("Status", run.Status.ToString())
        };

        // One row per rule among applied rolls, ordered by rule; applied rules A, A, B give
        // "Rolls: A" with 2 and "Rolls: B" with 1. These counts are written as text, unlike the
        // numeric totals below.
        foreach (var rule in detail.Rolls.Where(r => r.Outcome == Applied).GroupBy(r => r.FixRule)
                     .OrderBy(g => g.Key))
        {
            rows.Add(($"Rolls: {rule.Key}", rule.Count().ToString(CultureInfo.InvariantCulture)));
        }

        foreach (var rule in detail.Items.Where(i => i.Outcome == Applied).GroupBy(i => i.FixRule)
                     .OrderBy(g => g.Key))
        {
            rows.Add(($"Items: {rule.Key}", rule.Count().ToString(CultureInfo.InvariantCulture)));
        }

        // Totals count every row with the outcome, so the applied totals equal the sums of the
        // per-rule rows above.
        rows.Add(("Rolls Changed", detail.Rolls.Count(r => r.Outcome == Applied)));
        rows.Add(("Items Changed", detail.Items.Count(i => i.Outcome == Applied)));
        rows.Add(("Left for Review", detail.Rolls.Count(r => r.Outcome == Review)
                                     + detail.Items.Count(i => i.Outcome == Review)));
        rows.Add((Skipped, detail.Rolls.Count(r => r.Outcome == Skipped)
                           + detail.Items.Count(i => i.Outcome == Skipped)));

        sheet.Cell(1, 1).Value = "Inventory Maintenance";
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 16;

        // Row 2 is left blank under the title.
        var row = 3;
        foreach (var (label, value) in rows)
        {
            sheet.Cell(row, 1).Value = label + ":";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).SetValue(value);
            sheet.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            row++;
        }

        sheet.Column(1).Width = 36;
        sheet.Column(2).Width = 40;
    }

    private static void WriteRolls(IXLWorksheet sheet, IReadOnlyList<RollChange> rolls)
    {
        WriteHeader(sheet, RollHeaders);

        var row = 2;
        foreach (var roll in rolls)
        {
            WriteRollCells(sheet, row, 1, roll);
            row++;
        }

        Finish(sheet, RollHeaders.Length);
    }

    private static void WriteItems(IXLWorksheet sheet, IReadOnlyList<ItemChange> items)
    {
        WriteHeader(sheet, ItemHeaders);

        var row = 2;
        foreach (var item in items)
        {
            WriteItemCells(sheet, row, 1, item);
            row++;
        }

        Finish(sheet, ItemHeaders.Length);
    }

    private static void WriteRollCells(IXLWorksheet sheet, int row, int col, RollChange roll)
    {
        // col lets the roll cells start at any column; every caller here passes 1.
        sheet.Cell(row, col).SetValue(roll.RollNum);
        sheet.Cell(row, col + 1).SetValue(roll.FixRule);
        SetNumber(sheet.Cell(row, col + 2), roll.BegLength);
        SetNumber(sheet.Cell(row, col + 3), roll.OldUsed);
        // New values are nullable; a null leaves the cell blank rather than writing zero.
        SetNullable(sheet.Cell(row, col + 4), roll.NewUsed);
        SetNumber(sheet.Cell(row, col + 5), roll.OldResv);
        SetNullable(sheet.Cell(row, col + 6), roll.NewResv);
        SetNumber(sheet.Cell(row, col + 7), roll.OldAvail);
        SetNullable(sheet.Cell(row, col + 8), roll.NewAvail);
        SetNullable(sheet.Cell(row, col + 9), roll.HistUsed);
        SetNullable(sheet.Cell(row, col + 10), roll.LineResv);
    }

    private static void WriteItemCells(IXLWorksheet sheet, int row, int col, ItemChange item)
    {
        sheet.Cell(row, col).SetValue(item.SystemRefNum);
        // A missing item number or unit becomes empty text.
        sheet.Cell(row, col + 1).SetValue(item.ItemNum ?? "");
        sheet.Cell(row, col + 2).SetValue(item.Units ?? "");
        sheet.Cell(row, col + 3).SetValue(item.FixRule);
        SetNumber(sheet.Cell(row, col + 4), item.OldRcvd);
        SetNullable(sheet.Cell(row, col + 5), item.NewRcvd);
        SetNumber(sheet.Cell(row, col + 6), item.OldUsed);
        SetNullable(sheet.Cell(row, col + 7), item.NewUsed);
        SetNumber(sheet.Cell(row, col + 8), item.OldResv);
        SetNullable(sheet.Cell(row, col + 9), item.NewResv);
        SetNumber(sheet.Cell(row, col + 10), item.OldAvail);
        SetNullable(sheet.Cell(row, col + 11), item.NewAvail);
    }

    private static void WriteCombined(
        IXLWorksheet sheet,
        IReadOnlyList<RollChange> rolls,
        IReadOnlyList<ItemChange> items)
    {
        WriteHeader(sheet, CombinedHeaders);

        var row = 2;
        // Rolls are listed first, then items, on rows of the same sheet; columns a type lacks
        // (item number, units and received for rolls; beginning length, history and line reserve
        // for items) stay empty.
        foreach (var roll in rolls)
        {
            sheet.Cell(row, 1).SetValue("Roll");
            sheet.Cell(row, 2).SetValue(roll.RollNum);
            sheet.Cell(row, 5).SetValue(roll.FixRule);
            sheet.Cell(row, 6).SetValue(roll.Reason ?? "");
            SetNumber(sheet.Cell(row, 7), roll.BegLength);
            SetNumber(sheet.Cell(row, 9), roll.OldUsed);
            SetNumber(sheet.Cell(row, 10), roll.OldResv);
            SetNumber(sheet.Cell(row, 11), roll.OldAvail);
            SetNullable(sheet.Cell(row, 12), roll.HistUsed);
            SetNullable(sheet.Cell(row, 13), roll.LineResv);
            row++;
        }

        foreach (var item in items)
        {
            sheet.Cell(row, 1).SetValue("Item");
            sheet.Cell(row, 2).SetValue(item.SystemRefNum);
            sheet.Cell(row, 3).SetValue(item.ItemNum ?? "");
            sheet.Cell(row, 4).SetValue(item.Units ?? "");
            sheet.Cell(row, 5).SetValue(item.FixRule);
            sheet.Cell(row, 6).SetValue(item.Reason ?? "");
            SetNumber(sheet.Cell(row, 8), item.OldRcvd);
            SetNumber(sheet.Cell(row, 9), item.OldUsed);
            SetNumber(sheet.Cell(row, 10), item.OldResv);
            SetNumber(sheet.Cell(row, 11), item.OldAvail);
            row++;
        }

        // row is still 2 when both lists are empty, so the alignment is applied only when data
        // rows were written.
        if (row > 2)
        {
            sheet.Range(2, 2, row - 1, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }

        Finish(sheet, CombinedHeaders.Length);
    }

    private static void SetNumber(IXLCell cell, double value)
    {
        cell.SetValue(value);
        // The format shows at least one decimal and up to fifteen, hiding trailing zeros: 2
        // displays as 2.0 and 0.125 as 0.125, and the stored value is not rounded.
        cell.Style.NumberFormat.Format = ValueFormat;
    }

    private static void SetNullable(IXLCell cell, double? value)
    {
        // Null leaves the cell untouched, so it stays empty.
        if (value is not null)
        {
            SetNumber(cell, value.Value);
        }
    }

    private static void WriteHeader(IXLWorksheet sheet, string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // The medium bottom border spans exactly the header columns.
        sheet.Range(1, 1, 1, headers.Length).Style.Border.BottomBorder = XLBorderStyleValues.Medium;
    }

    private static void Finish(IXLWorksheet sheet, int columnCount)
    {
        // Freezing row 1 keeps the headers visible while scrolling.
        sheet.SheetView.FreezeRows(1);

        for (var col = 1; col <= columnCount; col++)
        {
            // Widths are fitted to rows 1 through the last used row and clamped to 10–60; the null
            // fallback and Math.Max keep the last row at 1 or more when no used row is reported.
            sheet.Column(col).AdjustToContents(1, Math.Max(1, sheet.LastRowUsed()?.RowNumber() ?? 1),
                minWidth: 10,
                maxWidth: 60);
        }
    }
}
