using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>EventArgs for PollResponseReceived — carries the parsed PollResponse.</summary>
public class PollResponseEventArgs : EventArgs
{
    /// <summary>
    /// Defaults to an empty response so handlers never see a null PollResponse.
    /// </summary>
    public PollResponse PollResponse { get; init; } = new PollResponse();
}

/// <summary>EventArgs for ConnectionStatusChanged.</summary>
public class ConnectionStatusChangedEventArgs : EventArgs
{
    public ConnectionStatus ConnectionStatus { get; init; }
    public string Message { get; init; } = string.Empty;
}

// New polling system models that match the API documentation

/// <summary>
/// Represents the response from a polling request.
/// </summary>
public class PollResponse
{
    public string SessionId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// When false the lists below may be empty even though the session has data; treat empty as "no
    /// change" rather than "no items".
    /// </summary>
    public bool HasNewData { get; set; }
    public List<CountData> Counts { get; set; } = new List<CountData>();
    public List<FoundInventoryData> FoundInventory { get; set; } = new List<FoundInventoryData>();
    /// <summary>
    /// Null when the poll carries no discrepancy update, as opposed to an empty list, which means
    /// there are no discrepancies.
    /// </summary>
    public DiscrepanciesResponse? Discrepancies { get; set; }
    public List<ActiveUserData> ActiveUsers { get; set; } = new List<ActiveUserData>();
    public List<LocationStatusData> LocationStatuses { get; set; } = new List<LocationStatusData>();
    public ProgressData? Progress { get; set; }
}

/// <summary>
/// Represents count data for a specific item/location.
/// </summary>
public class CountData
{
    public string ItemId { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string ProdCode { get; set; } = string.Empty;
    public string RollItemNum { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string StyleDesc { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Sidemark { get; set; } = string.Empty;
    public string PoNum { get; set; } = string.Empty;
    public string RunLot { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
    public decimal? Count1Qty { get; set; }
    public DateTime? Count1At { get; set; }
    public string Count1ByUserName { get; set; } = string.Empty;
    public string Count1DeviceId { get; set; } = string.Empty;
    public decimal? Count2Qty { get; set; }
    public DateTime? Count2At { get; set; }
    public string Count2ByUserName { get; set; } = string.Empty;
    public string Count2DeviceId { get; set; } = string.Empty;
    public decimal? Count3Qty { get; set; }
    public DateTime? Count3At { get; set; }
    public string Count3ByUserName { get; set; } = string.Empty;
    public string Count3DeviceId { get; set; } = string.Empty;
    public decimal? Count4Qty { get; set; }
    public DateTime? Count4At { get; set; }
    public string Count4ByUserName { get; set; } = string.Empty;
    public string Count4DeviceId { get; set; } = string.Empty;
    public int CountsCompleted { get; set; }
    public string CountStatus { get; set; } = string.Empty;
    public string MatchingCounts { get; set; } = string.Empty;
    public bool IsExtra { get; set; }
    public bool IsNotFound { get; set; }
    public decimal? GrossCost { get; set; }
    /// <summary>Current gross value — equals ExpectedQty × GrossCost at snapshot time</summary>
    public decimal? GrossValue { get; set; }
    /// <summary>Variance gross value — 0 when matched, negative when short, positive when over</summary>
    public decimal? VarianceDollars { get; set; }
    /// <summary>Flat Google Photos media ID (first photo, for backward compat with SSE, discrepancies).</summary>
    public string PhotoId { get; set; } = string.Empty;
    /// <summary>Signed URL for PhotoId, refreshed by Tech API.</summary>
    public string PhotoUrl { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public List<ItemNoteData> Notes { get; set; } = new List<ItemNoteData>();
    /// <summary>Full photo objects from the server item photo dictionary.</summary>
    public List<ItemPhotoData> Photos { get; set; } = new List<ItemPhotoData>();

    // Count speed optimization hidden fields
    public DateTime? LastCountSubmittedAt { get; set; }
    public int? InventorySeqNum { get; set; }
    public decimal? UnitConversion { get; set; }
    public int? PiecesPerPackage { get; set; }
    public int? ZenlavoPiecesPerPackage { get; set; }
    public string? PackageCheck { get; set; }
    public int? PriceListSeqNum { get; set; }
    public int? ColorSeqNum { get; set; }

    /// Expected count — populated by SSE handler from ItemState.Expected
    public decimal? ExpectedQty { get; set; }
}

/// <summary>
/// Represents found inventory data.
/// </summary>
public class FoundInventoryData
{
    public string ItemId { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string ProdCode { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    public string RollItemNum { get; set; } = string.Empty;
    public string StyleDesc { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public decimal? Actual { get; set; }
    public decimal? ExpectedQty { get; set; }
    public decimal? Count1Qty { get; set; }
    public decimal? Count2Qty { get; set; }
    public decimal? Count3Qty { get; set; }
    public decimal? Count4Qty { get; set; }
    public string Count1ByUserName { get; set; } = string.Empty;
    public string Count2ByUserName { get; set; } = string.Empty;
    public string Count3ByUserName { get; set; } = string.Empty;
    public string Count4ByUserName { get; set; } = string.Empty;
    public string Sidemark { get; set; } = string.Empty;
    public string PoNum { get; set; } = string.Empty;
    public string RunLot { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
    /// <summary>
    /// A plain string here, unlike the structured Notes list on the other item shapes.
    /// </summary>
    public string Notes { get; set; } = string.Empty;
    public string CountStatus { get; set; } = string.Empty;

    // Count speed optimization hidden fields
    public DateTime? LastCountSubmittedAt { get; set; }
    public int? InventorySeqNum { get; set; }
    public decimal? UnitConversion { get; set; }
    public int? PiecesPerPackage { get; set; }
    public int? ZenlavoPiecesPerPackage { get; set; }
    public string? PackageCheck { get; set; }
    public int? PriceListSeqNum { get; set; }
    public int? ColorSeqNum { get; set; }
}

/// <summary>
/// Represents progress data from the new polling system.
/// </summary>
public class ProgressData
{
    public string SessionId { get; set; } = string.Empty;
    public int TotalLocations { get; set; }
    public int CompletedLocations { get; set; }
    public int InProgressLocations { get; set; }
    public int PendingLocations { get; set; }
    public int RecountRequiredLocations { get; set; }
    public int TotalItems { get; set; }
    public int CountedItems { get; set; }
    /// <summary>
    /// Sent by the server as a ready-made value, not derived here from CountedItems and TotalItems.
    /// </summary>
    public decimal PercentComplete { get; set; }
    public DateTime? LastUpdated { get; set; }
    public int RequiresAdminLocations { get; set; }
}

/// <summary>
/// The new result type that distinguishes SESSION_NOT_FOUND from transient errors
/// </summary>
public class PollResult
{
    public bool Success { get; set; }
    public PollResponse? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Only this exact error code counts as a lost session; any other failure, including a null
    /// ErrorCode, is treated as transient so callers can keep polling.
    /// </summary>
    public bool IsSessionNotFound => ErrorCode == "SESSION_NOT_FOUND";
}

/// <summary>
/// Represents lifecycle status data for a session — returned by GET /sessions/{id}/status.
/// </summary>
public class LifecycleStatusData
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("completedAt")]
    public DateTime? CompletedAt { get; set; }

    [JsonPropertyName("abortedAt")]
    public DateTime? AbortedAt { get; set; }

    /// <summary>
    /// Items that have not reached a terminal state and are preventing the session from closing.
    /// Only populated when Status is InProgress or AdminReviewRequired.
    /// </summary>
    [JsonPropertyName("unaccountedItemIds")]
    public List<string>? UnaccountedItemIds { get; set; }

    /// <summary>
    /// Items that did not reach a terminal state when the session was completed or aborted.
    /// Only populated when Status is Completed or Aborted and the session was closed
    /// with unaccounted items still present.
    /// </summary>
    [JsonPropertyName("unsettledItemIds")]
    public List<string>? UnsettledItemIds { get; set; }
}

/// <summary>
/// Represents the outcome of a session status update (PATCH request)
/// </summary>
public class SessionStatusResult
{
    /// <summary>True if the status was updated successfully (HTTP 200)</summary>
    public bool Success { get; init; }

    /// <summary>The new session status returned by the API on success</summary>
    public string NewStatus { get; init; } = string.Empty;

    /// <summary>HTTP status code from the response</summary>
    public int StatusCode { get; init; }

    /// <summary>Error code from the API's failureType field (e.g. UnprocessableEntity)</summary>
    public string? ErrorCode { get; init; }

    /// <summary>User-facing failure message from the API</summary>
    public string? ApiMessage { get; init; }

    /// <summary>Internal error message from the API</summary>
    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>Item IDs that failed pre-flight checks (from additionalInfo.errorItems)</summary>
    public List<string> ErrorItemIds { get; init; } = new List<string>();

    /// <summary>Raw additionalInfo element for callers that need the full payload</summary>
    public System.Text.Json.JsonElement? AdditionalInfo { get; init; }
}
