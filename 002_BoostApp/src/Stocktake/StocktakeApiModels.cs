using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

// The stocktake cloud API's payloads that the client, the services and the screens read, with the
// members they use. The client's JSON options map them in camelCase.

/// <summary>One master location as the cloud holds it (the local cache keeps the same three values).</summary>
public class MasterLocationData
{
    /// <summary>Null on a location not yet saved.</summary>
    public long? Id { get; set; }
    public string Location { get; set; } = string.Empty;
    public string? LocationTier1 { get; set; }
    public string? LocationTier2 { get; set; }
}

/// <summary>A user who may count in a stocktake.</summary>
public class StocktakeUserData
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

/// <summary>One location's assigned counter.</summary>
public class LocationAssignmentEntry
{
    public string Location { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
}

/// <summary>The session's ZENLAVO photo attachments as the session list reports them.</summary>
public class ZenlavoAttachmentSummary
{
    /// <summary>True once the server has planned the attachments.</summary>
    public bool Planned { get; set; }

    public int Total { get; set; }
    public int Posted { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
}

/// <summary>The progress of attaching a completed session's photos to ZENLAVO.</summary>
public class ZenlavoAttachmentStatus : ZenlavoAttachmentSummary
{
    /// <summary>False when the session has nothing to attach (or attaching is off).</summary>
    public bool Eligible { get; set; }

    public int Remaining { get; set; }

    /// <summary>The issues worth showing (the service may cap the list); IssueCount is the full total.</summary>
    public List<ZenlavoAttachmentIssue> Issues { get; set; } = new();
    public int IssueCount { get; set; }
}

/// <summary>One attachment the service could not post, or will post again.</summary>
public class ZenlavoAttachmentIssue
{
    public string? ProdCode { get; set; }
    public string? RollItemNum { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public string? Message { get; set; }
    public string? Status { get; set; }

    /// <summary>Null when the service does not say; the screen then treats a failed issue as retryable.</summary>
    public bool? Retryable { get; set; }
    public bool WillRetry { get; set; }
}

/// <summary>The quantity adjustment a resolution carries.</summary>
public class AdjustmentConfig
{
    public string Mode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsIncrease { get; set; }
    public int? AdjustmentTypeSeqNum { get; set; }

    /// <summary>yyyyMMdd, or null for the date rule's default.</summary>
    public string? AdjustmentDate { get; set; }
}

/// <summary>Raised when polling finds that the session no longer exists.</summary>
public class SessionLostEventArgs : EventArgs
{
    public string SessionId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>One row the resolution batch could not process, with the reason.</summary>
public class ResolutionRowFailure
{
    public required Boost.App.Stocktake.Screens.Resolution.ResolutionRowViewModel Row { get; init; }
    public string? Error { get; init; }
}

/// <summary>The outcome of processing a batch of resolution rows.</summary>
public class ResolutionBatchResult
{
    public int ProcessedCount { get; init; }
    public int SkippedCount { get; init; }
    public IReadOnlyList<ResolutionRowFailure> Failures { get; init; } = [];

    /// <summary>Items whose counterpart row was processed with them, so they leave the list.</summary>
    public IReadOnlySet<string> SupersededItemIds { get; init; } = new HashSet<string>();

    /// <summary>True when a session-level error (lock lost, session gone) stopped the batch.</summary>
    public bool StoppedEarly { get; init; }
    public string? StopErrorCode { get; init; }
    public string? StopReason { get; init; }
}

/// <summary>The body of a resolution-lock request: who asks, from which computer.</summary>
public class ResolutionLockRequest
{
    public string UserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
}

/// <summary>Who holds the resolution lock, as a 409 reply names them.</summary>
public class ResolutionLockConflictData
{
    public long? LockedByUserId { get; set; }
    public string LockedByUserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>An item the server did not flag for a recount, and why.</summary>
public class RecountSkippedItem
{
    public string ItemId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>An item the admin count did not update, and why.</summary>
public class AdminCountSkipped
{
    public string ItemId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>A location whose status the admin count changed.</summary>
public class AdminCountLocationUpdate
{
    public string Location { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>Where to upload a session's report package.</summary>
public class ReportPackageUploadTarget
{
    public string UploadUrl { get; set; } = string.Empty;
}

/// <summary>A stored report package and where to download it.</summary>
public class ReportPackageInfo
{
    public string DownloadUrl { get; set; } = string.Empty;
}

/// <summary>One item's photos in the report package bundle.</summary>
public class ReportPackageItemPhotos
{
    [JsonPropertyName("itemId")]
    public string ItemId { get; set; } = string.Empty;

    [JsonPropertyName("photos")]
    public List<ReportPackagePhoto> Photos { get; set; } = new();
}

/// <summary>A photo of the bundle, in its item's display order.</summary>
public class ReportPackagePhoto : ItemPhotoData
{
    public int Sequence { get; set; }
}
