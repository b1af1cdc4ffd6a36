using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// A cloud-session skip row. Pairs with the cloud's
/// POST/GET /api/organizations/{orgSeqNum}/stocktake/sessions/{sessionSeqNum}/
/// skipped-items endpoints. Field casing matches the cloud's wire format.
/// </summary>
public class SkippedItemDto
{
    // Identity fields.
    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("store")]
    public string? Store { get; set; }

    /// <summary>
    /// Together with store, location and roll item number, this identifies the skipped product; all
    /// identity fields are nullable, so the receiver must tolerate gaps.
    /// </summary>
    [JsonPropertyName("prodCode")]
    public string? ProdCode { get; set; }

    [JsonPropertyName("rollItemNum")]
    public string? RollItemNum { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; set; }

    [JsonPropertyName("styleDesc")]
    public string? StyleDesc { get; set; }

    [JsonPropertyName("color")]
    public string? Color { get; set; }

    // Receiving snapshot of the counted product.
    [JsonPropertyName("onHandQty")]
    public decimal? OnHandQty { get; set; }

    [JsonPropertyName("unitConversion")]
    public decimal? UnitConversion { get; set; }

    [JsonPropertyName("grossCost")]
    public decimal? GrossCost { get; set; }

    [JsonPropertyName("grossValue")]
    public decimal? GrossValue { get; set; }

    /// <summary>
    /// Received, reserved, available and used are carried as given; nothing here checks that they
    /// add up.
    /// </summary>
    [JsonPropertyName("received")]
    public decimal? Received { get; set; }

    [JsonPropertyName("reserved")]
    public decimal? Reserved { get; set; }

    [JsonPropertyName("available")]
    public decimal? Available { get; set; }

    [JsonPropertyName("used")]
    public decimal? Used { get; set; }

    [JsonPropertyName("sidemark")]
    public string? Sidemark { get; set; }

    [JsonPropertyName("poNum")]
    public string? PoNum { get; set; }

    [JsonPropertyName("runLot")]
    public string? RunLot { get; set; }

    // Extra fields.
    [JsonPropertyName("comments")]
    public string? Comments { get; set; }

    /// <summary>
    /// Free text that rides along with the skip row and is not interpreted by the client.
    /// </summary>
    [JsonPropertyName("skipReason")]
    public string? SkipReason { get; set; }
}

/// <summary>
/// Batch push body: either a switch push (ReplaceAll, replaces the session's
/// whole list, empty for back to Standard) or a per-click push (the affected
/// items upserted).
/// </summary>
public class RecordSkippedItemsRequest
{
    /// <summary>
    /// When true, the cloud list is replaced by Items, so an empty Items with ReplaceAll clears
    /// every skip for the session. When false, an empty Items changes nothing.
    /// </summary>
    [JsonPropertyName("replaceAll")]
    public bool ReplaceAll { get; set; }

    /// <summary>
    /// Initialized so that serialization always sends an array, never null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<SkippedItemDto> Items { get; set; } = new();
}

public class RecordSkippedItemsResponse
{
    /// <summary>
    /// The number of rows the cloud reports it recorded, not necessarily the number sent.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }
}

/// <summary>Envelope returned by GET .../skipped-items.</summary>
public class SkippedItemsResponse
{
    /// <summary>
    /// Defaults to empty when the response omits items, so callers can enumerate without a null
    /// check.
    /// </summary>
    [JsonPropertyName("items")]
    public List<SkippedItemDto> Items { get; set; } = new();
}
