/*
 * Plain data shapes for per-location stocktake status, read from JSON: LocationStatusData holds
 * one location's counts, times and user assignments, and LocationStatusesResponse groups them
 * under a session id. Only properties with attributes use fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Represents status information for a specific location
/// </summary>
public class LocationStatusData
{
    /// <summary>
    /// Reads the JSON key "location" into LocationName, so renaming the property leaves the wire
    /// format unchanged.
    /// </summary>
    [JsonPropertyName("location")]
    public string LocationName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int TotalItems { get; set; }
    public int ItemsCounted { get; set; }

    [JsonPropertyName("itemsReqRecount")]
    public int ItemsReqRecount { get; set; }
    public int ItemsReqAdmin { get; set; }
    public DateTime? LastActivity { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? AssignedUser { get; set; }
    public int? AssignedUserId { get; set; }
    public string? CurrentUser { get; set; }
    public string CompletedByUserName { get; set; } = string.Empty;
    public string? PreviouslyAssignedUser { get; set; }
    public bool IsExpectedEmpty { get; set; }
}

/// <summary>
/// Represents the complete response from the location statuses endpoint
/// </summary>
public class LocationStatusesResponse
{
    public string SessionId { get; set; } = string.Empty;
    public int TotalLocations { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it when the payload omits the field.
    /// </summary>
    public List<LocationStatusData> Locations { get; set; } = new();
}
