/*
 * Defines the JSON shapes for sending stocktake items to a session and for reading them back. An
 * upload request wraps a list of item records and a replace flag. Each item carries its location
 * tiers, product identity, expected quantity, costs, journal figures and lot details, all under
 * explicit camelCase names. The response type has no name attributes, so its SessionId, TotalItems
 * and Items bind under whatever naming policy the serializer is given.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Request to upload items to a session.
/// </summary>
public class StocktakeItemsUploadRequest
{
    /// <summary>
    /// Starts empty rather than null, so a request built without items serializes an empty array.
    /// </summary>
    [JsonPropertyName("items")]
    public List<StocktakeItemDto> Items { get; set; } = new();

    /// <summary>
    /// Sent as false unless set, since a bool has no null state.
    /// </summary>
    [JsonPropertyName("replaceAll")]
    public bool ReplaceAll { get; set; }
}

/// <summary>
/// Item data to upload to a session.
/// </summary>
public class StocktakeItemDto
{
    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("locationTier1")]
    public string? LocationTier1 { get; set; }

    [JsonPropertyName("locationTier2")]
    public string? LocationTier2 { get; set; }

    [JsonPropertyName("store")]
    public string? Store { get; set; }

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

    /// <summary>
    /// Cannot be null, so an item with no expected quantity goes out as 0. The nullable cost and
    /// journal figures can instead be left null.
    /// </summary>
    [JsonPropertyName("expectedQty")]
    public decimal ExpectedQty { get; set; }

    [JsonPropertyName("grossCost")]
    public decimal? GrossCost { get; set; }

    [JsonPropertyName("grossValue")]
    public decimal? GrossValue { get; set; }

    // Journal reference data.
    [JsonPropertyName("inventorySeqNum")]
    public int? InventorySeqNum { get; set; }

    /// <summary>
    /// The journal figures are all nullable, so an absent value stays distinct from a real zero.
    /// </summary>
    [JsonPropertyName("zenlavoAvail")]
    public decimal? ZenlavoAvail { get; set; }

    [JsonPropertyName("zenlavoResv")]
    public decimal? ZenlavoResv { get; set; }

    [JsonPropertyName("received")]
    public decimal? Received { get; set; }

    [JsonPropertyName("used")]
    public decimal? Used { get; set; }

    [JsonPropertyName("unitConversion")]
    public decimal? UnitConversion { get; set; }

    // Lot data.
    [JsonPropertyName("sidemark")]
    public string? Sidemark { get; set; }

    [JsonPropertyName("poNum")]
    public string? PoNum { get; set; }

    [JsonPropertyName("runLot")]
    public string? RunLot { get; set; }

    [JsonPropertyName("comments")]
    public string? Comments { get; set; }

    [JsonPropertyName("zenlavoPiecesPerPackage")]
    public int? ZenlavoPiecesPerPackage { get; set; }

    [JsonPropertyName("packageCheck")]
    public string? PackageCheck { get; set; }

    [JsonPropertyName("packageNote")]
    public string? PackageNote { get; set; }
}

/// <summary>
/// API response when fetching items for a session.
/// </summary>
public class SessionItemsResponse
{
    /// <summary>
    /// Defaults to an empty string, so a response lacking the id still gives a non-null value.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Read as sent; nothing here ties it to the number of entries in Items.
    /// </summary>
    public int TotalItems { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response without items can be enumerated without a null check.
    /// </summary>
    public List<SessionItemData> Items { get; set; } = new();
}
