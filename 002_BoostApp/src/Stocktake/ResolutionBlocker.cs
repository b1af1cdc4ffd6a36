using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

// One block that must be resolved before Abort.
public class ResolutionBlocker
{
    [JsonPropertyName("resolutionId")] public string ResolutionId { get; set; } = string.Empty;
    [JsonPropertyName("itemId")] public string ItemId { get; set; } = string.Empty;
    [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
    [JsonPropertyName("location")] public string? Location { get; set; }
    [JsonPropertyName("rollItemNum")] public string? RollItemNum { get; set; }
    [JsonPropertyName("styleDesc")] public string? StyleDesc { get; set; }
    [JsonPropertyName("color")] public string? Color { get; set; }

    /// <summary>
    /// Case-insensitive so differently cased property names still bind.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    // Reads the blockers held as an array under the given property. Returns an empty
    // list when the property is absent, or is not in that shape.
    public static List<ResolutionBlocker> ReadFrom(JsonElement? additionalInfo, string propertyName)
    {
        // Null info, a non-object, a missing property or a non-array value all give an empty list
        // rather than an error.
        if (additionalInfo is not { ValueKind: JsonValueKind.Object } info ||
            !info.TryGetProperty(propertyName, out var blockers) ||
            blockers.ValueKind != JsonValueKind.Array)
        {
            return new List<ResolutionBlocker>();
        }

        try
        {
            // A JSON null array deserializes to null, which is replaced with an empty list.
            return JsonSerializer.Deserialize<List<ResolutionBlocker>>(blockers, ReadOptions)
                ?? new List<ResolutionBlocker>();
        }
        catch (JsonException)
        {
            return new List<ResolutionBlocker>();
        }
    }
}
