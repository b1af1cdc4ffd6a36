#pragma warning disable CS1591
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Wizard-side view of one row from the read-only Inventory Preview: the SP's column names,
/// types, and nullability stay in the mapper, the list model gets a clean record.
/// </summary>
public sealed class InventoryPreviewItem
{
    public string ProdCode { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string RollItemNum { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string Supplier { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string StyleDesc { get; init; } = string.Empty;
    public string Color { get; init; } = string.Empty;
    public decimal AmtOnHand { get; init; }
    public string Store { get; init; } = string.Empty;
    /// <summary>
    /// Zero when the column is missing or NULL, which MasterListBuilder then writes as the store
    /// "0".
    /// </summary>
    public int StoreCode { get; init; }
    public decimal GrossCost { get; init; }
    public decimal GrossValue { get; init; }
    public string InvoiceNum { get; init; } = string.Empty;
    /// <summary>
    /// Kept as the row's text form and never parsed as a date here.
    /// </summary>
    public string InvoiceDate { get; init; } = string.Empty;
    public int SeqNum { get; init; }
    public decimal UnitConversion { get; init; }
    public decimal AmtAvail { get; init; }
    public decimal AmtResv { get; init; }
    public decimal AmtRcvd { get; init; }
    public decimal AmtUsed { get; init; }
    public string Sidemark { get; init; } = string.Empty;
    public string PoNum { get; init; } = string.Empty;
    public string RunLot { get; init; } = string.Empty;
    public string Comments { get; init; } = string.Empty;
    public string ItemWidth { get; init; } = string.Empty;
    public string ItemLength { get; init; } = string.Empty;

    /// <summary>
    /// Key joins product code and sequence number, e.g. "ABC|3"; a missing SeqNum gives "ABC|0", so
    /// such rows can share a key.
    /// </summary>
    public string Key => $"{ProdCode}|{SeqNum}";
}

/// <summary>
/// Maps <c>usp_Stocktake_PopulateTempInventItems</c> rows (dictionary-backed dynamic rows) to
/// wizard models. Missing or NULL string columns become empty strings; decimal columns
/// (<c>Amt_On_Hand</c>, <c>Gross_Cost</c>, ...) and the <c>SeqNum</c>/<c>StoreCode</c> INT keys
/// are NULL-guarded and default to zero. The INT keys convert straight to int rather than via
/// <see cref="System.Decimal"/>. Location and Run_Lot stay strings: never parse those as numbers.
/// </summary>
public static class InventoryPreviewMapper
{
    public static List<InventoryPreviewItem> Map(IEnumerable<object> rows) =>
        rows.Select(MapRow).ToList();

    public static InventoryPreviewItem MapRow(object row)
    {
        // Throws InvalidCastException if a row is not dictionary-backed; the whole Map call then
        // fails.
        var d = (IDictionary<string, object?>)row;
        return new InventoryPreviewItem
        {
            ProdCode = Str(d, "Prod_Code"),
            Location = Str(d, "Location"),
            RollItemNum = Str(d, "Roll_Item_Num"),
            Unit = Str(d, "Unit"),
            Supplier = Str(d, "Supplier"),
            Manufacturer = Str(d, "Manufacturer"),
            StyleDesc = Str(d, "Style_Desc"),
            Color = Str(d, "Color"),
            AmtOnHand = Dec(d, "Amt_On_Hand"),
            Store = Str(d, "Store"),
            StoreCode = Int(d, "StoreCode"),
            GrossCost = Dec(d, "Gross_Cost"),
            GrossValue = Dec(d, "Gross_Value"),
            InvoiceNum = Str(d, "Invoice_Num"),
            InvoiceDate = Str(d, "Invoice_Date"),
            SeqNum = Int(d, "SeqNum"),
            UnitConversion = Dec(d, "UnitConversion"),
            AmtAvail = Dec(d, "Amt_Avail"),
            AmtResv = Dec(d, "Amt_Resv"),
            AmtRcvd = Dec(d, "Amt_Rcvd"),
            AmtUsed = Dec(d, "Amt_Used"),
            Sidemark = Str(d, "Sidemark"),
            PoNum = Str(d, "PO_Num"),
            RunLot = Str(d, "Run_Lot"),
            Comments = Str(d, "Comments"),
            ItemWidth = Str(d, "ItemWidth"),
            ItemLength = Str(d, "ItemLength"),
        };
    }

    private static string Str(IDictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

    private static decimal Dec(IDictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) && v is not null ? System.Convert.ToDecimal(v) : 0;

    /// <summary>
    /// Converted straight to int so an INT column never passes through decimal; a value beyond the
    /// int range throws OverflowException.
    /// </summary>
    private static int Int(IDictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) && v is not null ? System.Convert.ToInt32(v) : 0;
}
#pragma warning restore CS1591
