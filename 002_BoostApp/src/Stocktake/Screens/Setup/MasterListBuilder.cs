#pragma warning disable CS1591
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Maps included preview items to <see cref="StocktakeMasterList"/> rows for the master list.
/// Every row is written as not excluded.
/// </summary>
public static class MasterListBuilder
{
    /// <summary>Maps the included preview items to master-list rows for the driver to write.</summary>
    public static List<StocktakeMasterList> Build(IReadOnlyList<InventoryPreviewItem> includedItems) =>
        includedItems.Select(item => new StocktakeMasterList
        {
            ProdCode = item.ProdCode,
            Location = item.Location,
            RollItemNum = item.RollItemNum,
            Unit = item.Unit,
            Supplier = item.Supplier,
            Manufacturer = item.Manufacturer,
            StyleDesc = item.StyleDesc,
            Color = item.Color,
            ExpectedQty = item.AmtOnHand,
            GrossCost = item.GrossCost,
            GrossValue = item.GrossValue,
            Store = item.StoreCode.ToString(),
            IsExcluded = false,
            SeqNum = item.SeqNum,
            UnitConversion = item.UnitConversion,
            QtyAvail = item.AmtAvail,
            QtyResv = item.AmtResv,
            Received = item.AmtRcvd,
            Used = item.AmtUsed,
            Sidemark = item.Sidemark,
            PoNum = item.PoNum,
            RunLot = item.RunLot,
            Comments = item.Comments,
            ItemWidth = item.ItemWidth,
            ItemLength = item.ItemLength,
        }).ToList();
}
#pragma warning restore CS1591
