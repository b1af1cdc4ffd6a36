using System.Text.Json.Serialization;

namespace Boost.App.Stocktake;

/// <summary>
/// Success is true only through Ok; every other factory sets it false.
/// </summary>
public class StocktakeUploadResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public LocationEnforcementFailure? EnforcementFailure { get; init; }
    /// <summary>
    /// Set only by ActivationFailure; Success is false in that case too, so check this flag before
    /// treating a failure as a total upload failure.
    /// </summary>
    public bool ActivationFailed { get; init; }

    /// <summary>
    /// Cloud error code when <see cref="ActivationFailed"/> is true, or <c>null</c>
    /// when no code was supplied.
    /// </summary>
    public string? ActivationErrorCode { get; init; }

    /// <summary>
    /// Ok leaves ErrorMessage empty and every failure field at its default.
    /// </summary>
    public static StocktakeUploadResult Ok() => new() { Success = true };
    public static StocktakeUploadResult Failed(string message) => new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Stocktake created but activating it as current failed.
    /// </summary>
    public static StocktakeUploadResult ActivationFailure(string message, string? errorCode = null)
        => new()
        {
            Success = false,
            ErrorMessage = message,
            ActivationFailed = true,
            ActivationErrorCode = errorCode
        };
    /// <summary>
    /// Rejected fills EnforcementFailure, which the other factories leave null, so a non-null
    /// EnforcementFailure tells a location rejection apart from plain and activation failures.
    /// </summary>
    public static StocktakeUploadResult Rejected(string message, LocationEnforcementFailure failure)
        => new() { Success = false, ErrorMessage = message, EnforcementFailure = failure };
}

public class LocationEnforcementFailure
{
    /// <summary>
    /// The explicit camelCase names keep these fields bound to the cloud payload whatever naming
    /// policy the serializer uses.
    /// </summary>
    [JsonPropertyName("itemsWithNoLocation")]
    public int ItemsWithNoLocation { get; set; }

    [JsonPropertyName("locationsNotInMasterList")]
    public List<string> LocationsNotInMasterList { get; set; } = [];
}

public class LocationAssignmentData
{
    public string SessionId { get; set; } = string.Empty;
    public int TotalAssignments { get; set; }
    public List<LocationAssignmentEntry> Assignments { get; set; } = [];
}

public class AssignLocationsRequest
{
    public int UserId { get; set; }
    public List<string> Locations { get; set; } = [];
}

public class AssignLocationsResult
{
    public List<LocationAssignmentEntry> Assignments { get; set; } = [];
    /// <summary>
    /// The three counts are init-only while Assignments stays settable, so the counts are fixed
    /// once the result is built.
    /// </summary>
    public int AssignedCount { get; init; }
    public int ReplacedCount { get; init; }
    public int SkippedCount { get; init; }
}

public class UnassignLocationsRequest
{
    public List<string> Locations { get; set; } = [];
}

public class UnassignLocationsResult
{
    public int RemovedCount { get; set; }
}

public class CloudStocktakeSession
{
    public string SessionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Status is a free string, so values outside these four are kept as received rather than
    /// rejected.
    /// </summary>
    public string Status { get; set; } = string.Empty;   // "created", "active", "completed", "aborted"
    public int TotalLocations { get; set; }
    public int CompletedLocations { get; set; }
    public int TotalItems { get; set; }
    public int CountedItems { get; set; }
    /// <summary>
    /// Nullable and sent alongside the raw counts; when absent, progress can still be derived, e.g.
    /// 30 of 120 counted items gives 25%.
    /// </summary>
    public decimal? PercentComplete { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? AbortedAt { get; set; }
    public bool LocationEnforcement { get; set; }
    public bool AssignLocations { get; set; }
    /// <summary>
    /// When true, locations with no item are excluded from the count sheets.
    /// </summary>
    [JsonPropertyName("verifyEmptyLocations")]
    public bool VerifyEmptyLocations { get; set; }
    public decimal RollTolerance { get; set; }
    public decimal ItemTolerance { get; set; }

    /// <summary>
    /// The saved scope list for a scoped-stocktake session; null for an unscoped session.
    /// </summary>
    [JsonPropertyName("scopeLocations")]
    public List<string>? ScopeLocations { get; set; }

    /// <summary>
    /// The saved filter criteria for a filter-based scoped-stocktake session;
    /// null for a session with no filter criteria.
    /// </summary>
    public StocktakeFilterCriteriaApi? FilterCriteria { get; set; }

    /// <summary>
    /// Summary of ZENLAVO-sourced attachments linked to this stocktake; null when not supplied.
    /// </summary>
    [JsonPropertyName("zenlavoAttachments")]
    public ZenlavoAttachmentSummary? ZenlavoAttachments { get; set; }
}

public class StocktakeSessionListResponse
{
    public List<CloudStocktakeSession> Stocktakes { get; set; } = [];
}
