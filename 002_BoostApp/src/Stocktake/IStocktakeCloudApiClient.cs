/*
 * Declares the asynchronous cloud calls the stocktake module makes. These cover session creation
 * and status, item upload and polling, organisation settings, master locations, resolution locks,
 * location assignments, skipped items, resolutions, finalise and abort, report packages, and
 * ZENLAVO product, location and attachment operations. Most calls are keyed by a string session
 * id. Failure comes back in several shapes depending on the method: a nullable result, a bool, an
 * ApiResponse or ApiCallResult wrapper, or a dedicated result type. Callers must check each call
 * according to its return type.
 */
using Boost.App.Stocktake.Api;
using Boost.App.UI.Windows;

namespace Boost.App.Stocktake;

public interface IStocktakeCloudApiClient
{
    // Session management
    Task<CloudSessionResult> CreateSessionAsync(CreateStocktakeRequest request);
    /// <summary>
    /// replaceAll chooses whether the upload replaces the session's existing items or adds to them.
    /// locationLookup maps string keys to master locations for the items being sent.
    /// </summary>
    Task<StocktakeUploadResult> UploadStocktakeItemsAsync(string sessionId, List<StocktakeMasterList> items, bool replaceAll, Dictionary<string, StocktakeMasterLocations> locationLookup);
    /// <summary>
    /// The status is a plain string rather than an enum, so the type system does not limit which
    /// values are sent.
    /// </summary>
    Task<SessionStatusResult> UpdateSessionStatusAsync(string sessionId, string status);
    /// <summary>
    /// The payload is typed object, so any shape can go with the status change. The outcome is
    /// reduced to a bool with no error reason.
    /// </summary>
    Task<bool> UpdateSessionStatusWithPayloadAsync(string sessionId, object payload);

    // Polling for updates
    Task<PollResult> PollAsync(string sessionId, DateTime? since = null);

    // GetSessions: nullable return on success, error reason on failure (callers show error without baseline reset)
    Task<Boost.App.Stocktake.Api.ApiCallResult<List<CloudStocktakeSession>>> GetSessionsAsync(params string[] statuses);
    /// <summary>
    /// This uses the same ApiCallResult shape as GetSessionsAsync, so one error-handling path
    /// serves both.
    /// </summary>
    Task<Boost.App.Stocktake.Api.ApiCallResult<List<InProgressStocktake>>> GetInProgressStocktakesAsync();
    /// <summary>
    /// Null is returned when no detail is available, and no reason comes with it.
    /// </summary>
    Task<CloudStocktakeSession?> GetSessionDetailAsync(string sessionId);

    // Settings
    Task<StocktakeOrgSettingsData?> GetOrgSettingsAsync();
    Task<AdminLocationsResponse?> GetAdminLocationsAsync();
    Task<Boost.App.Stocktake.Api.ApiCallResult<object>> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request);
    /// <summary>
    /// Changes only the starting service code, as an int, without sending a full
    /// UpdateOrgSettingsRequest.
    /// </summary>
    Task<Boost.App.Stocktake.Api.ApiCallResult<object>> UpdateStartingServiceCodeAsync(int startingServiceCode);

    // Master Locations
    Task<ApiResponse<object>> AddMasterLocationsAsync(List<MasterLocationData> locations, bool replaceAll);
    /// <summary>
    /// Existing master locations are addressed by a long id, while sessions use string ids.
    /// </summary>
    Task<ApiResponse<object>> UpdateMasterLocationAsync(long id, MasterLocationData location);
    Task<ApiResponse<object>> DeleteMasterLocationAsync(long id);

    // Resolution Lock (concurrent admin protection)
    Task<ResolutionLockResult> RequestResolutionLockAsync(string sessionId);
    /// <summary>
    /// lockId defaults to null, so a refresh can be sent without the id returned when the lock was
    /// granted.
    /// </summary>
    Task<ResolutionLockResult> RefreshResolutionLockAsync(string sessionId, string? lockId = null);
    /// <summary>
    /// Release requires the lock id, so that id must be kept from the request or refresh until the
    /// lock is released.
    /// </summary>
    Task<bool> ReleaseResolutionLockAsync(string sessionId, string lockId);
    Task<ResolutionLockStatus?> GetResolutionLockStatusAsync(string sessionId);

    // Location Assignments
    Task<ApiResponse<List<StocktakeUserData>>> GetStocktakeUsersAsync();
    /// <summary>
    /// This returns a nullable object rather than an ApiResponse, so it gives no error detail,
    /// unlike the assign and unassign calls below.
    /// </summary>
    Task<LocationAssignmentData?> GetLocationAssignmentsAsync(string sessionId);
    Task<ApiResponse<AssignLocationsResult>> AssignLocationsAsync(string sessionId, AssignLocationsRequest request);
    Task<ApiResponse<UnassignLocationsResult>> UnassignLocationsAsync(string sessionId, UnassignLocationsRequest request);
    Task<ApiResponse<AdminCountResponse>> SubmitAdminCountAsync(string sessionId, AdminCountRequest request);

    // Session config
    Task<SessionStatusResult> UpdateSessionConfigAsync(string sessionId, UpdateStocktakeSessionRequest request);

    // Item notes
    Task<ItemNoteResult> AddItemNoteAsync(string itemId, string note);

    // Session items — lazy-load single page on detail open
    Task<SessionItemsResponse?> GetSessionItemsAsync(string sessionId);

    // Skipped items
    Task<ApiResponse<RecordSkippedItemsResponse>> RecordSkippedItemsAsync(string sessionId, RecordSkippedItemsRequest request);
    Task<SkippedItemsResponse?> GetSkippedItemsAsync(string sessionId);

    // Location summary (total vs counted per location)
    Task<LocationStatusesResponse?> GetLocationStatusesAsync(string sessionId);

    // Resolutions
    Task<ResolutionsResponse?> GetResolutionsAsync(string sessionId, bool showSubmitted = false, bool includeNotProcessed = false);
    /// <summary>
    /// A resolution is addressed by its own string id within the session.
    /// </summary>
    Task<UpdateResolutionResult> UpdateResolutionAsync(string sessionId, string resolutionId, UpdateResolutionRequest request);
    /// <summary>
    /// Both flags default to false, so a plain call neither auto-assigns a roll number nor forces
    /// processing.
    /// </summary>
    Task<ProcessResolutionResult> ProcessResolutionAsync(string sessionId, string resolutionId, bool autoAssignRollNumber = false, bool force = false);

    // Finalize/Complete — triggers report export
    Task<SessionStatusResult> FinalizeSessionAsync(string cloudSessionId);
    Task<SessionStatusResult> CompleteReviewAsync(string cloudSessionId);

    // Abort
    Task<Boost.App.Stocktake.Api.ApiCallResult<AbortPreview>> GetAbortPreviewAsync(string cloudSessionId);
    Task<AbortSessionResult> AbortSessionAsync(string cloudSessionId);

    // Recount — flag specific items for recount
    Task<ApiResponse<RecountFlagResponse>> FlagItemsForRecountAsync(string cloudSessionId, List<string> itemIds);

    // Report package (signed SAS upload for the client's bundled report)
    Task<ReportPackageUploadTarget?> RequestReportPackageUploadUrlAsync(string cloudSessionId);
    Task<ReportPackageInfo?> GetReportPackageInfoAsync(string cloudSessionId);
    Task<ReportPackagePhotosResult?> GetReportPackagePhotosAsync(string cloudSessionId);

    // ZENLAVO product search
    Task<Boost.App.Stocktake.Api.ApiCallResult<List<ZenlavoProductRecord>>> SearchProductsAsync(string searchText);
    /// <summary>
    /// A product is looked up by an integer sequence number. SetInventoryLocationAsync below takes
    /// both a product code and a sequence number.
    /// </summary>
    Task<Boost.App.Stocktake.Api.ApiCallResult<ZenlavoProductRecord>> GetProductAsync(int seqNum);
    /// <summary>
    /// Takes two sequence numbers, one for the price list and one for the colour.
    /// </summary>
    Task<Boost.App.Stocktake.Api.ApiCallResult<ZenlavoProductRecord>> GetProductByColorAsync(int priceListSeqNum, int colorSeqNum);
    Task<Boost.App.Stocktake.Api.ApiCallResult<object>> SetInventoryLocationAsync(string productCode, int seqNum, string location);

    // ZENLAVO location sync
    Task<Boost.App.Stocktake.Api.ApiCallResult<PushLocationsResponse>> PushLocationsAsync(string sessionId);

    // ZENLAVO attachment uploads
    Task<Boost.App.Stocktake.Api.ApiCallResult<ZenlavoAttachmentStatus>> GetZenlavoAttachmentStatusAsync(string sessionId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the status query above, retry takes no cancellation token.
    /// </summary>
    Task<Boost.App.Stocktake.Api.ApiCallResult<ZenlavoAttachmentStatus>> RetryZenlavoAttachmentsAsync(string sessionId);

    // ZENLAVO journal closed date (for journal window start)
    Task<DateOnly?> GetJournalClosedDateAsync(string sessionId, CancellationToken ct = default);
}
