namespace Boost.App.Stocktake.Reporting;

/// <summary>
/// One line of an inventory search result: the descriptive columns, the
/// quantity and cost columns, the per-row sequence number and whether the
/// row is a Found Inventory line.
/// </summary>
public sealed record InventoryRow
{
    /// <summary>
    /// Required forces every object initializer to set this, so the empty-string default only shows
    /// when construction bypasses that check. Record equality compares all members, so rows
    /// differing only in InventorySeqNum stay distinct.
    /// </summary>
    public required string ItemId { get; init; } = string.Empty;
    public required string Location { get; init; } = string.Empty;
    public required string Store { get; init; } = string.Empty;
    public required string ProdCode { get; init; } = string.Empty;
    public required string RollItemNum { get; init; } = string.Empty;
    public required string StyleDesc { get; init; } = string.Empty;
    public required string Color { get; init; } = string.Empty;
    public required string Supplier { get; init; } = string.Empty;
    public required string Manufacturer { get; init; } = string.Empty;
    public required string Unit { get; init; } = string.Empty;
    public required string Sidemark { get; init; } = string.Empty;
    public required string PoNum { get; init; } = string.Empty;
    public required string RunLot { get; init; } = string.Empty;
    public required string Comments { get; init; } = string.Empty;
    /// <summary>
    /// Quantities are decimal so fractional units such as 12.5 are kept exactly, with no binary
    /// rounding.
    /// </summary>
    public required decimal OnHand { get; init; }
    public required decimal Available { get; init; }
    public required decimal Reserved { get; init; }
    public required decimal Received { get; init; }
    public required decimal Used { get; init; }
    public required decimal UnitConversion { get; init; }
    public required decimal GrossCost { get; init; }
    /// <summary>
    /// Stored as given. Nothing here ties it to GrossCost or OnHand, so a mismatch passes through
    /// unchanged.
    /// </summary>
    public required decimal GrossValue { get; init; }
    /// <summary>
    /// The per-row trailing sequence number, identifying the row even when
    /// two rows share Location, ItemId, Sidemark and Store.
    /// </summary>
    public required int InventorySeqNum { get; init; }
    /// <summary>
    /// True iff the row was appended by a Found Inventory line.
    /// </summary>
    public required bool IsFoundLine { get; init; }
}
