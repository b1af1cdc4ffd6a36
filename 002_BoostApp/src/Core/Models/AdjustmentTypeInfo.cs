/*
 * JSON shape for an adjustment type that maps seqNum, description and type onto properties; the
 * strings default to empty.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class AdjustmentTypeInfo
{
    [JsonPropertyName("seqNum")]
    public int SeqNum { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
}
