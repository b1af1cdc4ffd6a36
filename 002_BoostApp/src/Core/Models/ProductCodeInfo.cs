/*
 * JSON shape for a product code record that maps id, prodCode, desc and createdAt onto properties;
 * the two strings default to empty.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class ProductCodeInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("prodCode")]
    public string ProdCode { get; set; } = string.Empty;

    [JsonPropertyName("desc")]
    public string Desc { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}
