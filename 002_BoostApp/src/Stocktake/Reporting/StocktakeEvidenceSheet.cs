using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Boost.App.Stocktake.Reporting
{
    /// <summary>
    /// One photo from a session item's note history. A missing date stays the default and is
    /// written without a time. A photo whose file could not be downloaded is flagged with
    /// <see cref="DownloadFailed"/> so the workbook shows a marked "could not be downloaded" cell
    /// instead of a blank.
    /// </summary>
    internal sealed record EvidencePhoto(
        byte[]? Bytes,
        string? UploadedByName,
        DateTime UploadedAt,
        bool DownloadFailed = false);

    /// <summary>
    /// One item with its notes/photos evidence, in the order the caller sorted it.
    /// </summary>
    internal sealed record EvidenceRow(
        SessionItemData Item,
        string Store,
        string Outcome,
        decimal? CountedQty,
        string? Notes,
        IReadOnlyList<EvidencePhoto> Photos);

    /// <summary>
    /// The review package's per-item evidence tab: one row per item, the recorded note text, and
    /// the item's photos placed side by side, embedded by this writer. Column layout: 10 label
    /// columns, then one per photo; an item with photos adds a second row for them, and its key
    /// label cells are written into that row as well, faintly tinted
    /// (<see cref="PhotoRowKeyFontColor"/>) so the item reads as one group.
    /// </summary>
    internal static class StocktakeEvidenceSheet
    {
        public const string SheetName = "Notes & Photos";
        public const string PhotoUnavailableText = "Photo unavailable";
        public const string PhotoNotDownloadedText = "Photo could not be downloaded";
        public const string PhotosNotLoadedText = "Photos could not be loaded from the cloud";
        public const string PhotosNotSettledText =
            "Photos are still being prepared in the cloud. Wait a few minutes, then regenerate the reports to include them.";

        /// <summary>Photo height cap; the width follows the photo's aspect ratio, never larger.</summary>
        private const int PhotoMaxHeight = 150;
        private const int PhotoOffset = 4;            // pixels of padding around the placed photo
        private const double PhotoRowHeight = 135;    // points, height of a row holding photos
        private const double PhotoColumnWidth = 36;   // Excel character units
        private const double NotesColumnWidth = 60;   // Excel character units, wide enough to read a note
        private const int KeyColumnCount = 4;         // Location, Store, PC, Roll/Item # — tinted on photo rows
        private const int MaxDigitWidth = 7;          // pixels, Excel's maximum digit width

        /// <summary>
        /// Faint gray for the label cells repeated on an item's photo row.
        /// </summary>
        public static readonly XLColor PhotoRowKeyFontColor = XLColor.FromArgb(128, 128, 128);

        /// <summary>
        /// Width in pixels of one photo column, from Excel's character-width conversion of
        /// <see cref="PhotoColumnWidth"/> at the 7-pixel maximum digit width.
        /// </summary>
        internal static readonly int PhotoColumnPixelWidth = (int)Math.Truncate(
            (9216 + Math.Truncate(18285714285714285d / 1000000000000000d)) / 256d * 7d);

        /// <summary>
        /// The text label columns, followed by "Notes".
        /// </summary>
        private static readonly string[] TextHeaders =
[
            "Location", "Store", "PC", "Roll/Item #", "Style/Desc", "Color",
            "Expected Qty", "Counted Qty", "Outcome", "Notes"
        ];

        /// <summary>
        /// Writes the tab from <paramref name="headerRow"/> down: a non-null
        /// <paramref name="photosNotice"/> one row above the headers, the header row, then each
        /// item's row and, when it has photos, its photo row. The label columns autofit from the
        /// header row, the Notes and photo columns get fixed widths, and the page prints landscape,
        /// one page wide, with the header row repeated.
        /// </summary>
        public static void Write(IXLWorksheet ws, int headerRow, IReadOnlyList<EvidenceRow> rows, string? photosNotice)
        {
            if (photosNotice != null)
            {
                // This writes to row headerRow - 1, so when a notice is passed, headerRow must be
                // 2 or greater.
                ws.Cell(headerRow - 1, 1).Value = "Photos:";
                ws.Cell(headerRow - 1, 1).Style.Font.Bold = true;
                ws.Cell(headerRow - 1, 2).Value = photosNotice;
            }

            // At least one photo column is always laid out, so "Photo 1" appears even when no item
            // has photos, or when there are no rows at all.
            var maxPhotos = Math.Max(1, rows.Count == 0 ? 0 : rows.Max(r => r.Photos.Count));
            for (var c = 0; c < TextHeaders.Length; c++)
                ws.Cell(headerRow, c + 1).Value = TextHeaders[c];
            for (var i = 0; i < maxPhotos; i++)
                ws.Cell(headerRow, TextHeaders.Length + i + 1).Value = $"Photo {i + 1}";
            ws.Row(headerRow).Style.Font.Bold = true;

            var r0 = headerRow + 1;
            foreach (var row in rows)
            {
                // Each item takes one row, or two when it has photos. Row numbers therefore
                // advance unevenly, and later items shift down by one row per earlier item that
                // had photos.
                WriteItemRow(ws, r0, row);
                r0++;
                if (row.Photos.Count > 0)
                {
                    WritePhotoRow(ws, r0, row);
                    r0++;
                }
            }

            // Autofit measures only from the header row down, so the notice line above it doesn't
            // widen column 1. The Notes column is left out because its width is fixed just below.
            ws.Columns(1, TextHeaders.Length - 1).AdjustToContents(headerRow);
            ws.Column(TextHeaders.Length).Width = NotesColumnWidth;
            for (var i = 0; i < maxPhotos; i++)
                ws.Column(TextHeaders.Length + i + 1).Width = PhotoColumnWidth;
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.FitToPages(1, 0);
            ws.PageSetup.SetRowsToRepeatAtTop(headerRow, headerRow);
        }

        private static void WriteItemRow(IXLWorksheet ws, int rowNumber, EvidenceRow row)
        {
            WriteKeyCells(ws, rowNumber, row);
            ws.Cell(rowNumber, 5).Value = row.Item.StyleDesc;
            ws.Cell(rowNumber, 6).Value = row.Item.Color;
            if (row.Item.ExpectedQty is { } expected) ws.Cell(rowNumber, 7).Value = expected;
            if (row.CountedQty is { } counted) ws.Cell(rowNumber, 8).Value = counted;
            ws.Cell(rowNumber, 9).Value = row.Outcome;
            // The note text is passed through FitExcelCell before writing, which keeps an
            // over-long note from failing the cell write.
            ws.Cell(rowNumber, 10).Value = StocktakeNoteText.FitExcelCell(row.Notes);
            ws.Cell(rowNumber, 10).Style.Alignment.WrapText = true;
            ws.Row(rowNumber).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        }

        /// <summary>
        /// Label cells that identify the item, written on the item row and repeated on its photo row.
        /// </summary>
        private static void WriteKeyCells(IXLWorksheet ws, int rowNumber, EvidenceRow row)
        {
            ws.Cell(rowNumber, 1).Value = row.Item.Location;
            ws.Cell(rowNumber, 2).Value = row.Store;
            ws.Cell(rowNumber, 3).Value = row.Item.ProdCode;
            ws.Cell(rowNumber, 4).Value = row.Item.RollItemNum;
        }

        /// <summary>
        /// The item's photo row: the key label cells again, faintly tinted, then one photo per
        /// column after the text columns. The row grows to <see cref="PhotoRowHeight"/> only when a
        /// photo was placed.
        /// </summary>
        private static void WritePhotoRow(IXLWorksheet ws, int rowNumber, EvidenceRow row)
        {
            WriteKeyCells(ws, rowNumber, row);
            // Only the four key columns are tinted. Style, color, quantities, outcome and notes
            // are not repeated on the photo row.
            ws.Range(rowNumber, 1, rowNumber, KeyColumnCount).Style.Font.FontColor = PhotoRowKeyFontColor;
            ws.Row(rowNumber).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

            var placed = 0;
            for (var i = 0; i < row.Photos.Count; i++)
            {
                // Photo i goes in column 11 + i, matching the "Photo n" headers. Items with fewer
                // photos simply leave the trailing columns empty.
                if (WritePhoto(ws, ws.Cell(rowNumber, TextHeaders.Length + i + 1), row.Photos[i]))
                    placed++;
            }

            // A row whose photos all failed keeps its default height, so text-only failure cells
            // don't open up a tall empty row.
            if (placed > 0)
                ws.Row(rowNumber).Height = PhotoRowHeight;
        }

        /// <summary>
        /// Embeds a photo in its cell, scaled to fit <see cref="PhotoMaxHeight"/> and the column's
        /// <see cref="PhotoColumnPixelWidth"/>, inset by <see cref="PhotoOffset"/> from the cell's
        /// top/left corner, and writes the uploader and time as the cell's text. A photo without
        /// data gets a marked text cell instead ("Photo could not be downloaded" when its download
        /// failed, otherwise "Photo unavailable"), as does a photo that can't be read. Returns
        /// whether a photo was placed.
        /// </summary>
        private static bool WritePhoto(IXLWorksheet ws, IXLCell cell, EvidencePhoto photo)
        {
            // Both null and zero-length bytes count as no data. Only the DownloadFailed flag
            // decides which of the two messages appears.
            if (photo.Bytes is not { Length: > 0 })
            {
                cell.Value = photo.DownloadFailed ? PhotoNotDownloadedText : PhotoUnavailableText;
                return false;
            }

            IXLPicture? picture = null;
            try
            {
                // A stream that can't be decoded throws here and falls through to the catch, which
                // writes "Photo unavailable" instead of failing the whole sheet.
                picture = ws.AddPicture(new MemoryStream(photo.Bytes));
                if (picture.OriginalWidth <= 0 || picture.OriginalHeight <= 0)
                    throw new InvalidDataException("The photo has no readable dimensions.");

                var availableWidth = PhotoColumnPixelWidth - 2 * PhotoOffset;
                // One scale factor is applied to both sides to preserve the aspect ratio, fitting
                // within 150 px high and 244 px wide (252 minus 4 px of padding on each side). For
                // example, a 2000x1000 image scales by 0.122 to 244x122. Small images scale up to
                // fill the box.
                var fit = Math.Min((double)PhotoMaxHeight / picture.OriginalHeight,
                                   (double)availableWidth / picture.OriginalWidth);
                // Rounding can reach 0 for very thin images, so each side is clamped to at least 1
                // pixel.
                var width = Math.Max(1, (int)Math.Round(picture.OriginalWidth * fit));
                var height = Math.Max(1, (int)Math.Round(picture.OriginalHeight * fit));
                picture.MoveTo(cell, PhotoOffset, PhotoOffset).WithSize(width, height);
            }
            catch (Exception)
            {
                // The picture may already have been added to the sheet before the failure, so it
                // is removed to leave no stray image behind. An error during removal is ignored so
                // the fallback text is still written.
                try { picture?.Delete(); } catch (Exception) { /* best-effort cleanup */ }
                cell.Value = PhotoUnavailableText;
                return false;
            }

            // A default date is written as an empty stamp, so a photo with no name and no date
            // gets an empty caption.
            var stamp = photo.UploadedAt == default ? string.Empty : StocktakeNoteText.FormatTime(photo.UploadedAt);
            cell.Value = string.IsNullOrWhiteSpace(photo.UploadedByName)
                ? stamp
                : photo.UploadedByName + ", " + stamp;
            // The caption is aligned to the bottom of the cell so it sits below the photo, which
            // is anchored near the top-left.
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
            return true;
        }
    }
}
