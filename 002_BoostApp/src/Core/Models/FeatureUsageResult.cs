/*
 * JSON shape for a feature usage check that maps allowed, maxUsers, currentUsers, featureCode,
 * message and enforcementType onto settable properties. The strings default to empty, so a field
 * missing from the JSON reads as "".
 */
using System.Text.Json.Serialization;

namespace Boost.App.Core.Models;

public class FeatureUsageResult
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("maxUsers")]
    public int MaxUsers { get; set; }

    [JsonPropertyName("currentUsers")]
    public int CurrentUsers { get; set; }

    [JsonPropertyName("featureCode")]
    public string FeatureCode { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("enforcementType")]
    public string EnforcementType { get; set; } = string.Empty;
}
