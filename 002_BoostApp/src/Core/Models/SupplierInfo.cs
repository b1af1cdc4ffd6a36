/*
 * JSON shape for a supplier record that maps id, suppSeqNum, suppName and createdAt onto
 * properties; suppName defaults to empty.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class SupplierInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("suppSeqNum")]
    public int SuppSeqNum { get; set; }

    [JsonPropertyName("suppName")]
    public string SuppName { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}
