/*
 * Implements the counting screen's prompts with modal dialogs, each owned by the window that
 * DialogOwner resolves. Methods that return a value return it only when the dialog closes with a
 * true result, and null when it is cancelled or closed.
 */
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Dialogs;
using Boost.App.UI.Windows;
using System.Collections.Generic;
using System.Windows;

namespace Boost.App.Stocktake.Screens.Counting
{
    public sealed class CountingDialogInteractions : ICountingInteractions
    {
        public string? AddNote(StocktakeItemRow row)
        {
            var owner = DialogOwner.Resolve();
            var dlg = new NoteEditorDialog(row) { Owner = owner };
            return dlg.ShowDialog() == true ? dlg.NoteText : null;
        }

        /// <summary>
        /// The photo viewer's dialog result is ignored, since nothing comes back from it.
        /// </summary>
        public void ShowPhotos(IReadOnlyList<ItemPhotoData> photos)
        {
            var owner = DialogOwner.Resolve();
            new PhotoViewerDialog(photos) { Owner = owner }.ShowDialog();
        }

        /// <summary>
        /// The admin dialog works on a DiscrepancyData, so the row's identifying fields, expected
        /// quantity, all four counts, status and unit conversion are copied into one.
        /// </summary>
        public decimal? GetAdminCount(StocktakeItemRow row, int adminSlot)
        {
            // Only slot 3 opens the dialog in final-slot mode. Any other number, including one out
            // of range, opens it normally.
            var finalSlot = adminSlot == 3;
            var item = new DiscrepancyData
            {
                Id = row.ItemId,
                Location = row.Location,
                RollItemNum = row.RollItemNum,
                StyleDesc = row.Style,
                Color = row.Color,
                ProdCode = row.ProdCode,
                Unit = row.Unit,
                Supplier = row.Supplier,
                Sidemark = row.Sidemark,
                PoNum = row.PoNum,
                RunLot = row.RunLot,
                Comments = row.Comments,
                Expected = row.ExpectedQuantity,
                Count1Qty = row.Count1,
                Count2Qty = row.Count2,
                Count3Qty = row.Count3,
                Count4Qty = row.Count4,
                CountStatus = row.Status,
                UnitConversion = row.UnitConversion,
                PiecesPerPackage = row.PiecesPerPackage,
            };
            var owner = DialogOwner.Resolve();
            var dlg = new AdminCountDialog(item, finalSlot) { Owner = owner };
            // If the dialog is cancelled or closed, this returns null rather than a quantity.
            return dlg.ShowDialog() == true ? dlg.AdminQty : (decimal?)null;
        }

        public StocktakeUser? PickUser(List<StocktakeUser> users)
        {
            var owner = DialogOwner.Resolve();
            var dlg = new UserPickerDialog(users) { Owner = owner };
            return dlg.ShowDialog() == true ? dlg.SelectedUser : null;
        }
    }
}
