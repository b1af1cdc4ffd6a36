/*
 * JSON shape for a store record: id, a numeric storeCode, a string guiStore, storeName and
 * createdAt. Both strings default to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class StoreInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("storeCode")]
    public int StoreCode { get; set; }

    [JsonPropertyName("guiStore")]
    public string GuiStore { get; set; } = string.Empty;

    [JsonPropertyName("storeName")]
    public string StoreName { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}
