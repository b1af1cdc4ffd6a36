/*
 * Names the columns of the MEIBR section data and maps each one to the header it is printed under.
 */
namespace Boost.App.Reports.MonthEndInventoryBalance;

// Column names of the MEIBR section data.
public static class MeibrColumns
{
    public const string Description = "Description";
    public const string Store = "Store";
    public const string Sort3 = "Sort3";
    public const string Supplier = "Supplier";
    public const string StyleItem = "StyleItem";
    public const string ColorDesc = "ColorDesc";
    public const string RollItemNum = "RollItemNum";
    public const string ItemSeqNum = "ItemSeqNum";
    public const string InvoiceNum = "InvoiceNum";
    public const string LineNum = "LineNum";
    public const string InvoiceDate = "InvoiceDate";
    public const string DateReceived = "DateReceived";
    public const string AmtAvail = "AmtAvail";
    public const string BegLength = "BegLength";
    public const string CurrLength = "CurrLength";
    public const string Width = "Width";
    public const string QtyRcvd = "QtyRcvd";
    public const string QtyAvail = "QtyAvail";
    public const string QtyResv = "QtyResv";
    public const string ItemPhyAvail = "ItemPhyAvail";
    public const string GrsCost = "GrsCost";
    public const string GrsValue = "GrsValue";
    public const string ProductCode = "ProductCode";
    public const string ItemSystemRefNum = "ItemSystemRefNum";
    public const string PONumber = "PONumber";
    public const string Location = "Location";
    public const string LineTotal = "LineTotal";
    public const string StoreAtD = "StoreAtD";
    public const string SortKey = "SortKey";
    public const string FixReason = "FixReason";
    public const string Used = "Used";

    /// <summary>
    /// StoreGroup and Corrected are absent from Detail, so SqlName returns their names unchanged.
    /// </summary>
    public const string StoreGroup = "StoreGroup";
    public const string Corrected = "Corrected";

    // The header a column is shown under; an unknown column is its own header.
    public static string SqlName(string column) =>
        Detail.FirstOrDefault(pair => pair.Column == column, (Column: column, Header: column)).Header;

    /// <summary>
    /// Pairs each detail column with its display header. SqlName searches this array by column
    /// name, so SqlName("Sort3") gives "Sort 3", and a name found nowhere, such as "StoreGroup",
    /// falls back to itself. A duplicated column would resolve to its first entry.
    /// </summary>
    internal static readonly (string Column, string Header)[] Detail =
    {
        (Description, "Description"), (Store, "Store"), (Sort3, "Sort 3"), (Supplier, "Supplier"),
        (StyleItem, "Style / Item"), (ColorDesc, "Color / Desc"), (RollItemNum, "Roll / Item Num"),
        (ItemSeqNum, "Item SeqNum"), (InvoiceNum, "Invoice Num"), (LineNum, "Line Num"),
        (InvoiceDate, "Invoice Date"), (DateReceived, "Date Received"), (AmtAvail, "Amt Avail"),
        (BegLength, "Beg Length"), (CurrLength, "Curr Length"), (Width, "Width"), (QtyRcvd, "Qty Rcvd"),
        (QtyAvail, "Qty Avail"), (QtyResv, "Qty Resv"), (ItemPhyAvail, "Item Phy Avail"),
        (GrsCost, "Grs Cost"), (GrsValue, "Grs Value"), (ProductCode, "Product Code"),
        (ItemSystemRefNum, "Item System Ref Num"), (PONumber, "PO Number"), (Location, "Location"),
        (LineTotal, "Line Total"), (StoreAtD, "StoreAtD"), (SortKey, "SortKey"),
        (FixReason, "FixReason"), (Used, "Used")
    };
}
