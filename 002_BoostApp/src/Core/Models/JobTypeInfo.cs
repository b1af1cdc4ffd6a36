/*
 * JSON shape for a job type record that maps id, jobTypeId, jobTypeName and createdAt onto
 * properties.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class JobTypeInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("jobTypeId")]
    public int JobTypeId { get; set; }

    [JsonPropertyName("jobTypeName")]
    public string JobTypeName { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}
