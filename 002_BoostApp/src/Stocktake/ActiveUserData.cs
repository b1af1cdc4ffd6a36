using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Represents an active user in the session
/// </summary>
public class ActiveUserData
{
    public string UserName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// The wire name differs from the property name, so the attribute is needed to bind it.
    /// </summary>
    [JsonPropertyName("lastActivityAt")]
    public DateTime LastActiveAt { get; set; }
    public string CurrentLocation { get; set; } = string.Empty;
}
