/*
 * Maps a JSON object by its camelCase property names onto a session id, three item counts and a
 * blocker list; the id and list default to empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

public class AbortPreview
{
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
    [JsonPropertyName("processedCount")] public int ProcessedCount { get; set; }
    [JsonPropertyName("notProcessedCount")] public int NotProcessedCount { get; set; }
    [JsonPropertyName("partialCount")] public int PartialCount { get; set; }
    [JsonPropertyName("blockers")] public List<ResolutionBlocker> Blockers { get; set; } = new();
}
