using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Represents a single item/roll within a session
/// </summary>
public class SessionItemData
{
    /// <summary>
    /// Count slots come in sets of quantity, time and user name; a null quantity means that count
    /// has not been taken, while the user name defaults to empty rather than null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string ProdCode { get; set; } = string.Empty;
    public string RollItemNum { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string StyleDesc { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public decimal? ExpectedQty { get; set; }

    // Count speed optimization fields
    public string? UpdatedLocation { get; set; }

    // Count data with per-count audit fields
    public decimal? Count1Qty { get; set; }
    public DateTime? Count1At { get; set; }
    public string Count1ByUserName { get; set; } = string.Empty;
    public decimal? Count2Qty { get; set; }
    public DateTime? Count2At { get; set; }
    public string Count2ByUserName { get; set; } = string.Empty;
    public decimal? Count3Qty { get; set; }
    public DateTime? Count3At { get; set; }
    public string Count3ByUserName { get; set; } = string.Empty;
    public decimal? Count4Qty { get; set; }
    public DateTime? Count4At { get; set; }
    public string Count4ByUserName { get; set; } = string.Empty;

    /// <summary>
    /// Counts how many of the four count slots hold a value; the slot fields are numbered 1 to 4,
    /// so this should stay between 0 and 4.
    /// </summary>
    public int CountsCompleted { get; set; }
    public bool IsExtra { get; set; }
    public bool IsNotFound { get; set; }
    public decimal? GrossCost { get; set; }
    /// <summary>Current gross value — equals ExpectedQty × GrossCost at snapshot time</summary>
    public decimal? GrossValue { get; set; }
    /// <summary>Variance gross value — 0 when matched, negative when short, positive when over</summary>
    public decimal? VarianceDollars { get; set; }
    public string PhotoId { get; set; } = string.Empty;

    /// <summary>Short-lived signed URL for PhotoId — populated by ApiClient at JSON parse time.</summary>
    public string PhotoUrl { get; set; } = string.Empty;
    // Server-side columns promoted from ItemInfo JSON blob
    public string Store { get; set; } = string.Empty;
    public string Sidemark { get; set; } = string.Empty;
    public string PoNum { get; set; } = string.Empty;
    public string RunLot { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
    public string CountStatus { get; set; } = string.Empty;
    public List<ItemNoteData> Notes { get; set; } = new List<ItemNoteData>();

    /// <summary>Full photo objects from the server item photo dictionary.</summary>
    public List<ItemPhotoData> Photos { get; set; } = new List<ItemPhotoData>();
    public string Note { get; set; } = string.Empty;

    // Hidden fields — populated on POST, forwarded unchanged on API pushes
    public DateTime? LastCountSubmittedAt { get; set; }
    public int? InventorySeqNum { get; set; }
    public decimal? UnitConversion { get; set; }
    public int? PiecesPerPackage { get; set; }
    public int? ZenlavoPiecesPerPackage { get; set; }
    public string? PackageCheck { get; set; }
    public int? PriceListSeqNum { get; set; }
    public int? ColorSeqNum { get; set; }

    // ZENLAVO display-only fields (populated by API, SSE)
    public decimal? ZenlavoAvail { get; set; }
    public decimal? ZenlavoResv { get; set; }
    public decimal? Received { get; set; }
    public decimal? Used { get; set; }
}

/// <summary>
/// Represents discrepancy items awaiting admin resolution
/// </summary>
public class DiscrepanciesResponse
{
    public string SessionId { get; set; } = string.Empty;
    public List<DiscrepancyData> Discrepancies { get; set; } = new List<DiscrepancyData>();
    public int TotalDiscrepancies { get; set; }
    public int OpenCount { get; set; }
    public int VarianceCount { get; set; }
    public int FoundCount { get; set; }
}

public class DiscrepancyData
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Compared as plain strings, so the casing must match what the server sends.
    /// </summary>
    public string Type { get; set; } = string.Empty; // "Open", "Variance", "Found"
    public string Location { get; set; } = string.Empty;
    public string RollItemNum { get; set; } = string.Empty;
    public string StyleDesc { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string ProdCode { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public decimal? Expected { get; set; }
    public string Sidemark { get; set; } = string.Empty;
    public string PoNum { get; set; } = string.Empty;
    public string RunLot { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
    public string CountStatus { get; set; } = string.Empty;
    /// <summary>Domain status: Active, AdminReviewRequired, Voided</summary>
    public string Status { get; set; } = string.Empty;
    public decimal? Count1Qty { get; set; }
    public decimal? Count2Qty { get; set; }
    public decimal? Count3Qty { get; set; }
    public decimal? Count4Qty { get; set; }
    public string Count1ByUserName { get; set; } = string.Empty;
    public string Count2ByUserName { get; set; } = string.Empty;
    public string Count3ByUserName { get; set; } = string.Empty;
    public string Count4ByUserName { get; set; } = string.Empty;

    /// <summary>Value to pre-fill the Update Qty tab.</summary>
    public decimal? AdminSlotQty => IsReviewingSession ? Count3Qty : Count4Qty;
    public string Note { get; set; } = string.Empty;
    public List<ItemNoteData> Notes { get; set; } = new List<ItemNoteData>();
    /// <summary>Full photo objects from the server item photo dictionary (used by DiscrepancyDetailDialog).</summary>
    public List<ItemPhotoData> Photos { get; set; } = new List<ItemPhotoData>();
    public string PhotoUrl { get; set; } = string.Empty;
    public decimal? Variance { get; set; }
    public decimal? GrossCost { get; set; }
    public decimal? OriginalGrossValue { get; set; }
    public decimal? UpdatedGrossValue { get; set; }
    public decimal? VarianceDollars { get; set; }
    public bool IsHighlighted { get; set; }
    /// <summary>
    /// True when fetched via the new ReviewingSessionId path. Drives the count-column shift
    /// in FillCountData so Count3/Count4 values land in the audit count columns.
    /// </summary>
    public bool IsReviewingSession { get; set; }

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
/// Represents a single count item in the admin full recount request
/// </summary>
public class AdminCountRequest
{
    /// <summary>
    /// Explicit camelCase names pin the wire format, so renaming the C# properties won't change the
    /// JSON.
    /// </summary>
    [JsonPropertyName("items")]
    public List<AdminCountItem> Items { get; set; } = new List<AdminCountItem>();
}

/// <summary>
/// Represents an individual item count in the admin request
/// </summary>
public class AdminCountItem
{
    [JsonPropertyName("itemId")]
    public string ItemId { get; set; } = string.Empty;

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    /// <summary>
    /// Tells the server whether Qty is already in the unit of measure rather than raw pieces.
    /// </summary>
    [JsonPropertyName("isUomQuantity")]
    public bool IsUomQuantity { get; set; }
}

/// <summary>
/// Represents the response from admin full recount API
/// </summary>
public class AdminCountResponse
{
    [JsonPropertyName("updatedCount")]
    public int UpdatedCount { get; set; }
    
    [JsonPropertyName("results")]
    public List<AdminCountResult> Results { get; set; } = new List<AdminCountResult>();
    
    [JsonPropertyName("sessionStatus")]
    public string? SessionStatus { get; set; }
    
    [JsonPropertyName("skippedItems")]
    public List<AdminCountSkipped> SkippedItems { get; set; } = new List<AdminCountSkipped>();
    
    [JsonPropertyName("locationsUpdated")]
    public List<AdminCountLocationUpdate> LocationsUpdated { get; set; } = new List<AdminCountLocationUpdate>();
}

/// <summary>
/// Represents the result for an individual item in admin count response
/// </summary>
public class AdminCountResult
{
    [JsonPropertyName("itemId")]
    public string ItemId { get; set; } = string.Empty;
    
    [JsonPropertyName("submittedQty")]
    public decimal SubmittedQty { get; set; }
    
    [JsonPropertyName("countStatus")]
    public string CountStatus { get; set; } = string.Empty;
    
    [JsonPropertyName("matchingCounts")]
    public string MatchingCounts { get; set; } = string.Empty;
}

/// <summary>
/// Represents the request for flagging recount
/// </summary>
public class RecountFlagRequest
{
    [JsonPropertyName("itemIds")]
    public List<string> ItemIds { get; set; } = new List<string>();
}

/// <summary>
/// Represents the response from flagging recount
/// </summary>
public class RecountFlagResponse
{
    [JsonPropertyName("flaggedCount")]
    public int FlaggedCount { get; set; }
    
    [JsonPropertyName("flaggedItemIds")]
    public List<string> FlaggedItemIds { get; set; } = new List<string>();
    
    [JsonPropertyName("skippedItems")]
    public List<RecountSkippedItem> SkippedItems { get; set; } = new List<RecountSkippedItem>();
}

/// <summary>
/// Represents a structured note saved for an item.
/// </summary>
public class ItemNoteData
{
    public string Text { get; set; } = string.Empty;
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Server-emitted kind: "TechNote", "TechRecountFlag", "AdminNote", or "SystemNote".</summary>
    public string? Source { get; set; }
}

/// <summary>
/// Represents the metadata for an uploaded item photo.
/// </summary>
public class ItemPhotoData
{
    public string PhotoId { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? UploadedByName { get; set; }
    public DateTime UploadedAt { get; set; }
    /// <summary>
    /// The server decides per photo whether the current user may delete it; the client only
    /// reflects that flag.
    /// </summary>
    public bool CanDelete { get; set; }
}

/// <summary>
/// Result of fetching the report package photo/note bundle.
/// </summary>
public sealed class ReportPackagePhotosResult
{
    /// <summary>
    /// Shared singletons carry no Photos, so callers should branch on Status and never assume
    /// Photos is set unless Status is Loaded.
    /// </summary>
    public static readonly ReportPackagePhotosResult NotSettled = new()
    {
        Status = ReportPackagePhotosStatus.NotSettled
    };

    public static readonly ReportPackagePhotosResult Unavailable = new()
    {
        Status = ReportPackagePhotosStatus.Unavailable
    };

    /// <summary>
    /// Setters are private init, so a result can only be built through the two singletons or
    /// Loaded; the status and photos can't disagree after construction.
    /// </summary>
    public ReportPackagePhotosStatus Status { get; private init; }
    public ReportPackagePhotos? Photos { get; private init; }

    /// <summary>
    /// The only path that yields a Loaded status, so Photos is paired with it here and nowhere
    /// else.
    /// </summary>
    public static ReportPackagePhotosResult Loaded(ReportPackagePhotos photos)
    {
        return new ReportPackagePhotosResult
        {
            Status = ReportPackagePhotosStatus.Loaded,
            Photos = photos
        };
    }
}

/// <summary>
/// Represents the API update payload for an item's notes.
/// </summary>
public class ItemNoteUpdateData
{
    public string ItemId { get; set; } = string.Empty;
    public List<ItemNoteData> Notes { get; set; } = new List<ItemNoteData>();
    /// <summary>
    /// Kept next to the structured Notes list so the older single-text note can still be sent.
    /// </summary>
    public string? Note { get; set; }
}

/// <summary>
/// Represents the outcome of an item-note API operation.
/// </summary>
public class ItemNoteResult
{
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public List<ItemNoteData> Notes { get; init; } = new List<ItemNoteData>();
    /// <summary>
    /// Null when the server does not return the single-text note, unlike ErrorMessage which
    /// defaults to empty.
    /// </summary>
    public string? Note { get; init; }
}

/// <summary>
/// Result of acquiring or checking a resolution lock
/// </summary>
public class ResolutionLockResult
{
    public bool Success { get; set; }
    public string LockId { get; set; } = string.Empty;
    public bool LockAcquired { get; set; }
    /// <summary>
    /// Null means the server gave no expiry; a lock can still be held with no expiry time.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public ResolutionLockConflictData? ConflictData { get; set; }
}

/// <summary>
/// Result of a resolution lock status check
/// </summary>
public class ResolutionLockStatus
{
    public bool IsLocked { get; init; }
    public string LockId { get; init; } = string.Empty;
    public string LockedByUserName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable so a status with no holder can carry no user id instead of zero.
    /// </summary>
    public long? LockedByUserId { get; init; }

    /// <summary>
    /// Set explicitly so the JSON key stays camelCase whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("machineName")]
    public string MachineName { get; init; } = string.Empty;
    public bool HeldByCurrentSession { get; init; }
    public DateTime? LockedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
}
