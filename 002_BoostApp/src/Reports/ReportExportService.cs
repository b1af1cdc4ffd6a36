/*
 * Writes report output to Excel worksheets through ClosedXML and to pipe-delimited text files. Two
 * header writers lay out a title, the generation time and parameter or filter rows in columns A
 * and B, then box that block with a medium border. The grid writer puts a table at a row the
 * caller chooses, usually just below such a block. The grid and CSV writers first read WPF columns
 * and items on the dispatcher thread, then resolve each cell by binding path against DataRow
 * columns or object properties. Template columns fall back to matching on header text. The CSV
 * writer builds every cell string on the UI thread and writes the file on a thread-pool task.
 */
using System.Data;
using System.IO;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Boost.App.Core.Data;
using Boost.App.Core;
using Boost.App.Core.Services;
using Boost.App.UI.Components;
using ClosedXML.Excel;

namespace Boost.App.Reports
{
    /// <summary>
    /// Excel and CSV export helpers for the Reports module.
    /// </summary>
    public class ReportExportService
    {
        /// <summary>
        /// Exports report metadata: title, parameters, filters, and report generated date.
        /// Formats as a clear header section for exported reports.
        /// </summary>
        /// <param name="worksheet">Worksheet to write parameters to.</param>
        /// <param name="reportTitle">Report title (e.g., "Sales Quote Report").</param>
        /// <param name="fromDate">From date control.</param>
        /// <param name="toDate">To date control.</param>
        /// <param name="storeDisplay">Store selection display text.</param>
        /// <param name="jobTypeDisplay">Job type filter display text (optional).</param>
        /// <param name="additionalParams">Any additional parameters to export (optional).</param>
        public void ExportParametersToWorksheet(
            IXLWorksheet worksheet,
            string reportTitle,
            DateInputWithLabel fromDate,
            DateInputWithLabel toDate,
            string storeDisplay,
            string jobTypeDisplay = "",
            string additionalParams = "")
        {
            // Row 1: Report Title
            worksheet.Cell(1, 2).Value = reportTitle;
            // The title sits in column B rather than A, so it lines up with the value column of
            // the label/value rows below it.
            worksheet.Cell(1, 2).Style.Font.Bold = true;
            worksheet.Cell(1, 2).Style.Font.FontSize = 16;

            // Row 2: Empty spacing

            // Row 3: Report Generated Date/Time
            worksheet.Cell(3, 1).Value = "Report Generated:";
            worksheet.Cell(3, 1).Style.Font.Bold = true;
            // The generation stamp is taken from the local clock when the sheet is built, not when
            // the report query ran.
            worksheet.Cell(3, 2).Value = ExportDates.DateAndTime(DateTime.Now);

            // Row 4: Empty spacing

            // Row 5: Date Range
            worksheet.Cell(5, 1).Value = "Date Range:";
            worksheet.Cell(5, 1).Style.Font.Bold = true;

            // CRITICAL: Access WPF control properties on UI thread
            // DateVar returns yyyyMMdd string
            string fromDateValue = fromDate.Dispatcher.Invoke(() => fromDate.DateVar);
            // Dispatcher.Invoke runs the lambda synchronously on the control's thread and returns
            // its result, so this method can be called from a background export task without
            // touching the controls off-thread.
            string toDateValue = toDate.Dispatcher.Invoke(() => toDate.DateVar);

            var fromParsed = DateTime.ParseExact(fromDateValue, "yyyyMMdd", CultureInfo.InvariantCulture);
            // ParseExact throws FormatException unless DateVar is exactly eight digits in yyyyMMdd
            // form, so an empty or partly typed date stops the whole export here, before any later
            // rows are written.
            var toParsed = DateTime.ParseExact(toDateValue, "yyyyMMdd", CultureInfo.InvariantCulture);
            worksheet.Cell(5, 2).Value = ExportDates.DateRange(fromParsed, toParsed);

            // Row 6: Empty spacing

            // Row 7: Store Selection
            worksheet.Cell(7, 1).Value = "Selected Stores:";
            worksheet.Cell(7, 1).Style.Font.Bold = true;
            // Top alignment keeps the label on the first line when the wrapped store list in
            // column B spans several lines.
            worksheet.Cell(7, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            worksheet.Cell(7, 2).Value = storeDisplay;

            // Row 8: Empty spacing (if next row has content)
            int currentRow = 9;
            // Optional rows start at row 9 and each one advances by two, leaving a blank spacer
            // row after it. With no job types and no extra parameters, currentRow stays 9 and the
            // border covers rows 1 to 8.
            if (!string.IsNullOrEmpty(jobTypeDisplay))
            {
                worksheet.Cell(currentRow, 1).Value = "Selected Job Types:";
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                worksheet.Cell(currentRow, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                worksheet.Cell(currentRow, 2).Value = jobTypeDisplay;
                currentRow += 2;
            }

            // Additional parameters (if any)
            if (!string.IsNullOrEmpty(additionalParams))
            {
                // Each line of additionalParams becomes one label/value row, for example "Region:
                // North\nChannel: Web" gives two rows.
                var paramLines = additionalParams.Split('\n');
                foreach (var line in paramLines)
                {
                    // Splitting on the first colon only keeps later colons in the value, so "Time:
                    // 10:30" becomes label "Time:" and value "10:30". A line with no colon yields
                    // one part and is skipped without moving currentRow.
                    var parts = line.Split(':', 2);
                    if (parts.Length == 2)
                    {
                        worksheet.Cell(currentRow, 1).Value = parts[0].Trim() + ":";
                        worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                        worksheet.Cell(currentRow, 2).Value = parts[1].Trim();
                        currentRow += 2;
                    }
                }
            }

            // Set column widths for parameters
            worksheet.Column(1).Width = 25;
            // Column 2 is wide and wraps because store and job-type lists can be long comma-style
            // strings.
            worksheet.Column(2).Width = 60;
            // Wrapping is set on the whole of column B, so it also applies to any grid cells later
            // written in that column on the same sheet.
            worksheet.Column(2).Style.Alignment.WrapText = true;

            // Add border around parameter section
            worksheet.Range(1, 1, currentRow - 1, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        }

        /// <summary>
        /// Exports filter summary for Sales Order/Job Costing reports
        /// Shows which filters are active instead of date picker values
        /// </summary>
        public static void ExportParametersToWorksheetWithFilters(
            IXLWorksheet worksheet,
            string reportTitle,
            string filterSummary)
        {
            // Row 1: Report Title
            worksheet.Cell(1, 2).Value = reportTitle;
            // Same title layout as the date-range header, so both kinds of report share one look.
            worksheet.Cell(1, 2).Style.Font.Bold = true;
            worksheet.Cell(1, 2).Style.Font.FontSize = 16;

            // Row 3: Report Generated Date/Time
            worksheet.Cell(3, 1).Value = "Report Generated:";
            worksheet.Cell(3, 1).Style.Font.Bold = true;
            worksheet.Cell(3, 2).Value = ExportDates.DateAndTime(DateTime.Now);

            // Unlike the date-range header, filter rows start straight at row 5 with no date or
            // store rows.
            int currentRow = 5;

            // If filter summary provided, add it
            if (!string.IsNullOrEmpty(filterSummary))
            {
                worksheet.Cell(currentRow, 1).Value = "Active Filters:";
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                worksheet.Cell(currentRow, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                // Filter entries start on the row under the "Active Filters:" label. The label's
                // own column B cell is left empty.
                currentRow++;

                // Parse filter summary (one filter per line, blank row between filters).
                var filterParts = filterSummary.Split('\n');
                // firstPart makes a blank spacer row appear between entries but not before the
                // first one. Whitespace-only lines are skipped entirely, so a double newline adds
                // no extra gap. For "Status: Open\n\nStore: All", Status lands on row 6, row 7
                // stays blank, and Store lands on row 8.
                bool firstPart = true;
                foreach (var part in filterParts)
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        if (!firstPart)
                        {
                            currentRow++;
                        }
                        var lineParts = part.Split(':', 2);
                        // A "label: value" entry is split on its first colon. Its label is
                        // indented by two spaces and set to non-bold under the bold heading.
                        if (lineParts.Length == 2)
                        {
                            worksheet.Cell(currentRow, 1).Value = "  " + lineParts[0].Trim() + ":";
                            worksheet.Cell(currentRow, 1).Style.Font.Bold = false;
                            worksheet.Cell(currentRow, 2).Value = lineParts[1].Trim();
                        }
                        else
                        {
                            // An entry without a colon goes entirely into column B with column A
                            // left empty.
                            worksheet.Cell(currentRow, 2).Value = part.Trim();
                        }
                        currentRow++;
                        firstPart = false;
                    }
                }
            }
            else
            {
                worksheet.Cell(currentRow, 1).Value = "Active Filters:";
                worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
                worksheet.Cell(currentRow, 2).Value = "None - showing all records";
                // With no filters, the heading and the "None" text share row 5 and currentRow
                // moves to 6.
                currentRow++;
            }

            // Add spacing before data table
            currentRow++;

            // Note about filtered data
            worksheet.Cell(currentRow, 1).Value = "Data Note:";
            worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
            worksheet.Cell(currentRow, 2).Value = "This export contains FILTERED data based on the criteria above.";
            worksheet.Cell(currentRow, 2).Style.Font.Italic = true;

            // Set column widths for parameters
            worksheet.Column(1).Width = 32;
            // Column A is wider here than in the date-range header (32 against 25) to fit the
            // indented filter labels.
            worksheet.Column(2).Width = 60;
            worksheet.Column(2).Style.Alignment.WrapText = true;

            // Add border around parameter section
            worksheet.Range(1, 1, currentRow, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        }

        /// <summary>
        /// Exports a WPF DataGrid to a worksheet starting at specified position.
        /// Handles column headers, data types, and cell formatting.
        /// Uses underlying DataTable if available to preserve DateTime and numeric types.
        /// </summary>
        /// <param name="dataGrid">The WPF DataGrid to export.</param>
        /// <param name="worksheet">Worksheet to write to.</param>
        /// <param name="excludeColumns">Optional array of column headers to skip (e.g., select checkbox, edit/delete icons).</param>
        /// <param name="startRow">Row to start writing (default 1).</param>
        /// <param name="startColumn">Starting column index (default 1).</param>
        /// <param name="applySheetChrome">If <c>false</c>, does not freeze panes or apply autofilter — use when several grids share one worksheet (e.g. Job Costing sections).</param>
        /// <param name="overrideCellTags">Columns of <paramref name="underlyingData"/>, by name, written after the grid's columns (e.g. GP Comparison's Grp_ rollup figures).</param>
        public void ExportDataGridToWorksheet(
            DataGrid dataGrid,
            IXLWorksheet worksheet,
            ColumnConfiguration? columnConfig = null,
            DataTable? underlyingData = null,
            string[]? excludeColumns = null,
            int startRow = 1,
            int startColumn = 1,
            bool applySheetChrome = true,
            string[]? overrideCellTags = null)
        {
            // Extract column headers (with wrapping), PropertyPath, IsTemplate on UI thread
            List<ExportColumnInfo> columns = null!;
            // Both lists are assigned inside Dispatcher.Invoke, which runs synchronously, so they
            // are set before use below. gridItems stays null when underlyingData is given, and in
            // that case it is never read.
            List<object> gridItems = null!;
            
            // Column headers, bindings and items belong to the UI thread, so everything read from
            // the DataGrid happens in this one synchronous call.
            dataGrid.Dispatcher.Invoke(() =>
            {
                // Use underlying data table columns if available, otherwise use DataGrid columns
                columns = (underlyingData != null 
                    ? dataGrid.Columns.AsEnumerable() 
                    : dataGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
                    .Where(c => excludeColumns == null || !excludeColumns.Contains(c.Header?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    .Select(c =>
                    {
                        // Exclusion above and header text here both use Header.ToString(), so
                        // excludeColumns entries must match that text ignoring case, and a
                        // non-string header is matched by its ToString form.
                        var header = c.Header?.ToString() ?? string.Empty;
                        string? propertyPath = null;
                        // The column's data source is the Binding path for bound columns, else its
                        // SortMemberPath. Template columns with neither get a null path and rely
                        // on the header fallbacks further down.
                        if (c is DataGridBoundColumn bound && bound.Binding is Binding binding)
                        {
                            propertyPath = binding.Path.Path;
                        }
                        else if (!string.IsNullOrEmpty(c.SortMemberPath))
                        {
                            propertyPath = c.SortMemberPath;
                        }
                        // When underlyingData is supplied, hidden columns are kept too (only
                        // exclusions apply). Without it, only visible columns are exported.
                        return new ExportColumnInfo(header, propertyPath, c is DataGridTemplateColumn);
                    })
                    .ToList();

                // Snapshot items on UI thread for thread-safe export
                if (underlyingData == null)
                {
                    var itemsToExport = dataGrid.ItemsSource ?? (IEnumerable)dataGrid.Items;
                    // Items are copied into a list so that the data loop, which runs after the
                    // dispatcher call returns, reads a fixed set of items. DataRowView wrappers
                    // are unwrapped to their DataRow so the DataRow branch below handles them.
                    gridItems = itemsToExport?.Cast<object>().Select(o => o is DataRowView drv ? drv.Row : o).ToList() ?? new List<object>();
                }
            });
            // Extra names are appended only if underlyingData has a column of that name. Each one
            // uses the name as both header and path, so they land to the right of the grid's
            // columns and read straight from the row.
            if (overrideCellTags != null && underlyingData != null)
                columns.AddRange(overrideCellTags.Where(underlyingData.Columns.Contains).Select(name => new ExportColumnInfo(name, name, false)));

            // Write header row with wrapping
            for (int i = 0; i < columns.Count; i++)
            {
                var cell = worksheet.Cell(startRow, startColumn + i);
                // Headers keep any "\n" from the grid header. Together with WrapText, this shows
                // them as separate lines inside the cell.
                cell.Value = columns[i].Header;  // Will preserve \n for wrapping
                cell.Style.Font.Bold = true;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Alignment.WrapText = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }

            // Add border under header (will extend later to data)
            worksheet.Range(startRow, startColumn, startRow, startColumn + columns.Count - 1)
                .Style.Border.BottomBorder = XLBorderStyleValues.Medium;

            // Calculate max wrapped lines in header and adjust row height
            int maxWrappedLines = 1;
            foreach (var col in columns)
            {
                int wrapped = col.Header.Split('\n').Length;
                if (wrapped > maxWrappedLines) maxWrappedLines = wrapped;
            }
            // The header row grows with its tallest wrapped header. Two lines gives 2*15+10 = 40
            // points, while one line gives 25 and is raised to the 30-point minimum.
            worksheet.Row(startRow).Height = Math.Max(30, maxWrappedLines * 15 + 10); // 15 points per line + padding

            // Write data rows using underlying data table or DataGrid items
            IEnumerable dataSource = underlyingData != null ? underlyingData.Rows.Cast<DataRow>() : gridItems;
            
            int rowIdx = startRow + 1;
            foreach (var item in dataSource)
            {
                for (int colIdx = 0; colIdx < columns.Count; colIdx++)
                {
                    var columnInfo = columns[colIdx];
                    var cell = worksheet.Cell(rowIdx, startColumn + colIdx);
                    
                    // Resolve value using PropertyPath
                    object? value = null;
                    var propertyPath = columnInfo.PropertyPath;
                    
                    if (propertyPath != null)
                    {
                        if (item is DataRow dataRow)
                        {
                            // A path that is not a column of the row leaves value null, and the
                            // cell is written empty.
                            if (dataRow.Table.Columns.Contains(propertyPath))
                            {
                                value = dataRow[propertyPath];
                            }
                        }
                        else
                        {
                            // GetProperty matches a single public property name only, so a dotted
                            // binding path such as "A.B" finds nothing and gives an empty cell.
                            var property = item?.GetType().GetProperty(propertyPath);
                            value = property?.GetValue(item);
                        }

                        // Special case for AvgDaysToConversion to show "-" when count is 0
                        if (propertyPath == "AvgDaysToConversion")
                        {
                            // This replaces the value just read with "-" when the converted-quote
                            // count is zero, and with the integer average otherwise.
                            value = ResolveAvgDaysToConversion(item, value);
                        }
                    }
                    else if (columnInfo.IsTemplate)
                    {
                        // Fallback for common template columns
                        if (columnInfo.Header.Contains("Quote") && columnInfo.Header.Contains("Number"))
                        {
                            // These template-column fallbacks match on header words, so renaming a
                            // header in the grid silently empties its export column.
                            if (item is DataRow dr && dr.Table.Columns.Contains("QuoteNumber"))
                                value = dr["QuoteNumber"];
                            else if (item != null)
                                value = item.GetType().GetProperty("QuoteNumber")?.GetValue(item);
                        }
                        else if (columnInfo.Header.Contains("Avg Days"))
                        {
                            if (columnInfo.Header.Contains("Convert") || columnInfo.Header.Contains("Conversion"))
                            {
                                value = ResolveAvgDaysToConversion(item, null);
                            }
                        }
                    }

                    // Write value with appropriate type
                    if (value != null && value != DBNull.Value)
                    {
                        // Known primitive types are stored as typed cell values so Excel can sort
                        // and sum them. A decimal becomes a double, for example 12.50m becomes
                        // 12.5. Other types, such as long or short, fall through to ToString and
                        // are stored as text.
                        cell.Value = value switch
                        {
                            string s => s,
                            int i => i,
                            decimal d => (double)d,
                            double d => d,
                            float f => f,
                            DateTime dt => dt,
                            bool b => b,
                            _ => value.ToString()
                        };
                    }
                    else
                    {
                        // Null and DBNull both become an empty cell, so a missing column and a
                        // missing value look the same in the sheet.
                        cell.Value = "";
                    }

                    // Apply cell alignment and number formatting if we have column config
                    if (columnConfig != null)
                    {
                        // The config is looked up again for every cell, and the style is set cell
                        // by cell, so only data rows get it. The header cells keep their centered
                        // bold style.
                        var config = ResolveColumnConfig(columnConfig, columnInfo);
                        if (config != null)
                        {
                            cell.Style.Alignment.Horizontal = config.Alignment;

                            // Format currency, percentage, and date columns
                            if (config.FormatType == ColumnFormatType.Currency)
                            {
                                // Percentage format multiplies by 100 when displayed, so a stored
                                // 0.25 shows as 25.00%. Percentages must therefore be fractions in
                                // the source data.
                                cell.Style.NumberFormat.Format = "$#,##0.00";
                            }
                            else if (config.FormatType == ColumnFormatType.Percentage)
                            {
                                cell.Style.NumberFormat.Format = "0.00%";
                            }
                            else if (config.FormatType == ColumnFormatType.Date)
                            {
                                // In an Excel format code, "mm" after "dd" means month, so this
                                // shows day/month/year.
                                cell.Style.NumberFormat.Format = "dd/mm/yyyy";
                            }
                            else if (config.FormatType == ColumnFormatType.Integer)
                            {
                                cell.Style.NumberFormat.Format = "#,##0";
                            }
                            else if (config.FormatType == ColumnFormatType.Number)
                            {
                                cell.Style.NumberFormat.Format = "#,##0.00";
                            }
                            else
                            {
                                // Any other format type forces Text format ("@"), so numbers in
                                // such columns are shown as typed text.
                                cell.Style.NumberFormat.Format = "@"; // Text format
                            }
                        }
                    }
                }
                rowIdx++;
            }

            // Set column widths
            // Only use AdjustToContents if we don't have explicit widths from ColumnConfiguration
            if (columnConfig != null)
            {
                 for (int i = 0; i < columns.Count; i++)
                 {
                     // A column with no matching config keeps its current width, which may be a
                     // width set earlier by a header writer on the same sheet.
                     var config = ResolveColumnConfig(columnConfig, columns[i]);
                     if (config != null)
                     {
                         worksheet.Column(startColumn + i).Width = config.Width;
                     }
                 }
            }

            if (columnConfig == null)
            {
                // Fallback to content sizing if no config
                worksheet.Columns().AdjustToContents();
            }

            // Freeze header row and add filters
            int endColumnIdx = startColumn + columns.Count - 1;
            // Borders are drawn only when at least one data row was written. With startRow 12 and
            // three items, rowIdx ends at 16, and the box spans rows 12 to 15.
            if (rowIdx > startRow + 1)
            {
                // Add borders to data grid (medium border for presentation & print-friendliness)
                // Data range: header row through last data row, all columns
                worksheet.Range(startRow, startColumn, rowIdx - 1, endColumnIdx)
                    .Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

                // Add vertical borders between columns for better readability
                for (int colIdx = 0; colIdx < columns.Count - 1; colIdx++)
                {
                    // A thin right border goes on every column except the last, whose right edge
                    // is already part of the medium outside border.
                    worksheet.Range(startRow, startColumn + colIdx, rowIdx - 1, startColumn + colIdx)
                        .Style.Border.RightBorder = XLBorderStyleValues.Thin;
                }

                // Additional bold border under header for visual separation
                worksheet.Range(startRow, startColumn, startRow, endColumnIdx)
                    .Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            }

            if (!applySheetChrome)
            {
                // Returning here leaves freezing and autofilter to the caller. A worksheet holds
                // only one autofilter range, so several grids on one sheet cannot each have their
                // own.
                return;
            }

            // FreezeRows(1) always freezes the sheet's first row, whatever startRow is.
            worksheet.SheetView.FreezeRows(1);

            if (rowIdx > startRow + 1)
            {
                // The autofilter covers the header row plus all data rows. It is skipped for an
                // empty grid.
                worksheet.Range(startRow, startColumn, rowIdx - 1, endColumnIdx).SetAutoFilter();
            }
        }

        /// <summary>
        /// Config is found by the column's binding path first. Template columns with no matching
        /// path then fall back to header words mapped to fixed config keys. Any other column
        /// without a path match gets null, so it keeps default alignment and format.
        /// </summary>
        private static ColumnConfiguration.ColumnConfig? ResolveColumnConfig(ColumnConfiguration columnConfig, ExportColumnInfo column)
        {
            var propertyPath = column.PropertyPath;
            if (propertyPath != null)
            {
                var config = columnConfig.GetColumn(propertyPath);
                if (config != null)
                {
                    return config;
                }
            }

            // Only template columns are allowed to match by header text. A bound column whose path
            // has no config stops here.
            if (!column.IsTemplate)
            {
                return null;
            }

            if (column.Header.Contains("Avg Days"))
            {
                if (column.Header.Contains("Convert") || column.Header.Contains("Conversion"))
                {
                    return columnConfig.GetColumn("AvgDaysToConversion");
                }
            }
            if (column.Header.Contains("Quote") && column.Header.Contains("Number"))
            {
                return columnConfig.GetColumn("QuoteNumber");
            }

            return null;
        }

        private static object? ResolveAvgDaysToConversion(object? item, object? fallback)
        {
            // Both counters default to 0, so a missing column or a value that does not parse
            // counts as zero.
            int convertedCount = 0;
            int avgDays = 0;

            if (item is DataRow dr)
            {
                if (dr.Table.Columns.Contains("ConvertedQuoteCount"))
                    int.TryParse(dr["ConvertedQuoteCount"].ToString(), out convertedCount);
                if (dr.Table.Columns.Contains("AvgDaysToConversion"))
                    int.TryParse(dr["AvgDaysToConversion"].ToString(), out avgDays);
                
                // For a DataRow this always returns "-" or an int and never the fallback, even if
                // neither column exists. For example, a count of 3 and an average of "12" give 12,
                // while a count of 0 gives "-" whatever the average is.
                return convertedCount == 0 ? "-" : avgDays;
            }

            if (item != null)
            {
                var countProp = item.GetType().GetProperty("ConvertedQuoteCount");
                var avgProp = item.GetType().GetProperty("AvgDaysToConversion");
                // Plain objects need both properties. If either one is absent, the caller's
                // already-read value is returned unchanged.
                if (countProp != null && avgProp != null)
                {
                    convertedCount = Convert.ToInt32(countProp.GetValue(item) ?? 0);
                    // Convert.ToInt32 rounds a fractional value rather than truncating it, so an
                    // average of 12.6 becomes 13.
                    avgDays = Convert.ToInt32(avgProp.GetValue(item) ?? 0);
                    return convertedCount == 0 ? "-" : avgDays;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Unified CSV export handling both DataTable (DataView) and ItemsSource.
        /// </summary>
        /// <param name="dataGrid">The WPF DataGrid to export.</param>
        /// <param name="fileName">CSV file path to create.</param>
        /// <param name="underlyingData">Optional DataTable/DataView for optimized reporting.</param>
        /// <param name="excludeColumns">Column headers to exclude from export.</param>
        public async Task ExportUnifiedDataGridToCsvAsync(
            DataGrid dataGrid,
            string fileName,
            DataTable? underlyingData = null,
            string[]? excludeColumns = null)
        {
            // Every cell is turned into a string on the UI thread and stored here, so the later
            // file write touches no WPF objects.
            var exportData = new List<List<string>>();
            var headers = new List<string>();

            // InvokeAsync queues the work on the application dispatcher. Awaiting it lets the
            // method be called from the UI thread without blocking, and the file is written only
            // after every row has been collected.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Get columns to export
                var columnsToExport = (underlyingData != null 
                    ? dataGrid.Columns.AsEnumerable()
                    : dataGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
                    .Where(column =>
                    {
                        string headerText = column.Header?.ToString() ?? "";
                        return excludeColumns == null || !excludeColumns.Any(exc => 
                            string.Equals(headerText, exc, StringComparison.OrdinalIgnoreCase));
                    })
                    .ToList();

                foreach (var column in columnsToExport)
                {
                    string headerText = column.Header?.ToString() ?? "";
                    // Line breaks inside headers are flattened, so a two-line header stays on the
                    // single header line of the file.
                    headerText = headerText.Replace("\n", " ").Replace("\r", "");
                    headers.Add(headerText);
                }

                // Get source to iterate over
                IEnumerable source;
                if (underlyingData != null)
                {
                    source = underlyingData.Rows.Cast<DataRow>();
                }
                else if (dataGrid.ItemsSource is DataView dataView && dataView.Table != null)
                {
                    // A DataView source is read in view order, so the grid's current sort and row
                    // filter carry into the file. The rows are listed eagerly while still on the
                    // UI thread.
                    source = dataView.Cast<DataRowView>().Select(v => v.Row).ToList();
                }
                else
                {
                    // Any other source is read as bound objects, or the grid's own Items when no
                    // ItemsSource is set.
                    source = dataGrid.ItemsSource ?? (IEnumerable)dataGrid.Items;
                }

                foreach (var item in source)
                {
                    var row = new List<string>();

                    foreach (var column in columnsToExport)
                    {
                        string cellValue = "";
                        string? propertyName = null;
                        
                        if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
                        {
                            propertyName = binding.Path.Path;
                        }
                        else if (!string.IsNullOrEmpty(column.SortMemberPath))
                        {
                            propertyName = column.SortMemberPath;
                        }

                        if (propertyName != null)
                        {
                            // It's a standard bound column
                            if (item is DataRow dataRow)
                            {
                                // A path missing from the row's table leaves the cell empty rather
                                // than throwing.
                                if (!string.IsNullOrEmpty(propertyName) && dataRow.Table.Columns.Contains(propertyName))
                                {
                                    var rawValue = dataRow[propertyName];
                                    if (rawValue == DBNull.Value)
                                    {
                                        cellValue = "";
                                    }
                                    else if (rawValue is DateTime dtVal)
                                    {
                                        // DateTime values go through ExportDates.Date, so the file
                                        // holds formatted date text rather than the culture
                                        // default of DateTime.ToString.
                                        cellValue = ExportDates.Date(dtVal);
                                    }
                                    else
                                    {
                                        cellValue = rawValue?.ToString() ?? "";
                                    }
                                }
                            }
                            else if (item is not null)
                            {
                                // Any exception raised by a property getter is swallowed, and that
                                // cell is written empty, so one bad value does not abort the
                                // export.
                                try
                                {
                                    var prop = item.GetType().GetProperty(propertyName);
                                    var rawValue = prop?.GetValue(item);
                                    if (rawValue is DateTime dtVal)
                                    {
                                        cellValue = ExportDates.Date(dtVal);
                                    }
                                    else
                                    {
                                        cellValue = rawValue?.ToString() ?? "";
                                    }
                                }
                                catch
                                {
                                    cellValue = "";
                                }
                            }

                            // This overrides whatever was read for this path. Unlike the Excel
                            // writer, the average is formatted with N0, using the current
                            // culture's group separator, so 1234 becomes "1,234" under an English
                            // culture.
                            if (propertyName == "AvgDaysToConversion")
                            {
                                if (item is DataRow dataRowAvg)
                                {
                                    int convertedCount = 0;
                                    int avgDays = 0;
                                    if (dataRowAvg.Table.Columns.Contains("ConvertedQuoteCount"))
                                    {
                                        var cnt = dataRowAvg["ConvertedQuoteCount"];
                                        if (cnt != DBNull.Value) int.TryParse(cnt.ToString(), out convertedCount);
                                    }
                                    if (dataRowAvg.Table.Columns.Contains("AvgDaysToConversion"))
                                    {
                                        var avg = dataRowAvg["AvgDaysToConversion"];
                                        if (avg != DBNull.Value) int.TryParse(avg.ToString(), out avgDays);
                                    }
                                    // Null values are checked before parsing here, but they end up
                                    // as 0 either way, so a null count still yields "-".
                                    cellValue = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                                }
                                else if (item != null)
                                {
                                    var cntProp = item.GetType().GetProperty("ConvertedQuoteCount");
                                    var avgProp = item.GetType().GetProperty("AvgDaysToConversion");
                                    // If the object lacks either property, the value read above
                                    // through the normal path is kept.
                                    if (cntProp != null && avgProp != null)
                                    {
                                        int convertedCount = Convert.ToInt32(cntProp.GetValue(item) ?? 0);
                                        int avgDays = Convert.ToInt32(avgProp.GetValue(item) ?? 0);
                                        cellValue = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                                    }
                                }
                            }
                        }
                        else if (column is DataGridTemplateColumn)
                        {
                            // Check for common template-bound columns
                            string headerText = column.Header?.ToString() ?? "";
                            // Template columns are matched by header words in the order they are
                            // checked, so a header holding both "Quote" and "Number" is read as
                            // QuoteNumber even if it also says "Order".
                            if (headerText.Contains("Quote") && headerText.Contains("Number"))
                            {
                                if (item is DataRow dataRow && dataRow.Table.Columns.Contains("QuoteNumber"))
                                {
                                    var rawValue = dataRow["QuoteNumber"];
                                    cellValue = rawValue == DBNull.Value ? "" : rawValue?.ToString() ?? "";
                                }
                                else if (item != null)
                                {
                                    cellValue = item.GetType().GetProperty("QuoteNumber")?.GetValue(item)?.ToString() ?? "";
                                }
                            }
                            else if (headerText.Contains("Order") && headerText.Contains("Number"))
                            {
                                if (item is DataRow dataRow && dataRow.Table.Columns.Contains("OrderNumber"))
                                {
                                    var rawValue = dataRow["OrderNumber"];
                                    cellValue = rawValue == DBNull.Value ? "" : rawValue?.ToString() ?? "";
                                }
                                else if (item != null)
                                {
                                    cellValue = item.GetType().GetProperty("OrderNumber")?.GetValue(item)?.ToString() ?? "";
                                }
                            }
                            else if (headerText.Contains("Exported") && headerText.Contains("Quote"))
                            {
                                // An "Exported ... Quote" header reads the FromQuote field, which
                                // has a name unrelated to its header.
                                if (item is DataRow dataRow && dataRow.Table.Columns.Contains("FromQuote"))
                                {
                                    var rawValue = dataRow["FromQuote"];
                                    cellValue = rawValue == DBNull.Value ? "" : rawValue?.ToString() ?? "";
                                }
                                else if (item != null)
                                {
                                    cellValue = item.GetType().GetProperty("FromQuote")?.GetValue(item)?.ToString() ?? "";
                                }
                            }
                            else if (headerText.Contains("Avg Days"))
                            {
                                if (headerText.Contains("Convert") || headerText.Contains("Conversion"))
                                {
                                    if (item is DataRow dataRow)
                                    {
                                        int convertedCount = 0;
                                        int avgDays = 0;
                                        
                                        if (dataRow.Table.Columns.Contains("ConvertedQuoteCount"))
                                        {
                                            var countVal = dataRow["ConvertedQuoteCount"];
                                            if (countVal != DBNull.Value) int.TryParse(countVal.ToString(), out convertedCount);
                                        }
                                        if (dataRow.Table.Columns.Contains("AvgDaysToConversion"))
                                        {
                                            var avgVal = dataRow["AvgDaysToConversion"];
                                            if (avgVal != DBNull.Value) int.TryParse(avgVal.ToString(), out avgDays);
                                        }
                                        // Same rule as the bound-column case: zero converted
                                        // quotes gives "-", otherwise the N0-formatted average.
                                        cellValue = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                                    }
                                    else if (item != null)
                                    {
                                        var countProp = item.GetType().GetProperty("ConvertedQuoteCount");
                                        var avgProp = item.GetType().GetProperty("AvgDaysToConversion");
                                        if (countProp != null && avgProp != null)
                                        {
                                            int convertedCount = Convert.ToInt32(countProp.GetValue(item) ?? 0);
                                            int avgDays = Convert.ToInt32(avgProp.GetValue(item) ?? 0);
                                            cellValue = convertedCount == 0 ? "-" : avgDays.ToString("N0");
                                        }
                                    }
                                }
                            }
                        }

                        // Every column adds exactly one entry, even when empty, so each row lines
                        // up with the header list.
                        row.Add(cellValue);
                    }
                    exportData.Add(row);
                }
            });

            await Task.Run(() =>
            {
                // Passing false overwrites any existing file. Encoding.UTF8 writes a byte-order
                // mark at the start.
                using (var writer = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    // The "sep=|" first line tells Excel which delimiter to use when it opens the
                    // file directly. Other CSV readers will see it as an ordinary first data line.
                    writer.WriteLine("sep=|");
                    writer.WriteLine(string.Join("|", headers));

                    foreach (var row in exportData)
                    {
                        // Values are joined with "|" as they are, with no quoting, so the column
                        // count per line depends on the values containing no pipe or line break.
                        writer.WriteLine(string.Join("|", row));
                    }
                }
            });
        }

        /// <summary>
        /// PropertyPath is null when a column has neither a binding path nor a sort member path.
        /// IsTemplate lets such columns try the header-text fallbacks.
        /// </summary>
        private sealed record ExportColumnInfo(string Header, string? PropertyPath, bool IsTemplate);
    }
}
