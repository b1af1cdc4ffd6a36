/*
 * Declares the stocktake operations the screens call, mostly against cloud sessions named by
 * string ids. Draft sessions can be created, duplicated, reconfigured, reverted to draft or
 * cancelled. Items are uploaded, counted, finalized and reviewed. The signatures alone impose no
 * order between these calls. Some calls report their outcome as tuples of a success flag, a
 * nullable result and nullable error text, so callers check the flag before reading either.
 * Settings reads come in live and cached forms, and the cached forms have matching last-sync
 * times.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Boost.App.Stocktake.Screens.Counting;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Screens.Settings;
using Boost.App.Stocktake.Screens.Setup;
using Boost.App.Stocktake.Services;

namespace Boost.App.Stocktake
{
    public interface IStocktakeService
    {
        Task<SessionDiscoveryResult> GetOpenSessionsFromCloudAsync();
        Task<Dictionary<int, string>> GetStoreDisplayCodesAsync();

        Task<bool> CancelSessionAsync(string sessionId);

        Task<List<CloudStocktakeSession>> GetDraftSessionsFromCloudAsync();

        Task<List<CloudStocktakeSession>> GetSessionHistoryFromCloudAsync();

        Task<bool> CancelDraftSessionAsync(string sessionId);

        Task<CloudStocktakeSession> DuplicateSessionAsync(string sourceSessionId, string newName);

        Task<CloudStocktakeSession> CreateSessionAsync(StocktakeSessionRequest request);

        Task<CloudStocktakeSession> UpdateSessionConfigAsync(
            string sessionId,
            StocktakeFilterCriteria filterCriteria,
            StocktakeSessionOptions options);

        Task<bool> RevertSessionToDraftAsync(string sessionId);

        /// <summary>
        /// onProgress is optional and defaults to null, so callers can upload without progress
        /// reports. It takes two integer counts.
        /// </summary>
        Task<StocktakeUploadResult> UploadStocktakeItemsAsync(
            string sessionId,
            List<StocktakeMasterList> items,
            Action<int, int>? onProgress = null);

        Task<bool> RecordSkippedItemsAsync(string sessionId, List<SkippedItemDto> items);

        Task<ItemNoteResult> AddItemNoteAsync(string itemId, string note);

        /// <summary>
        /// The tuple's result and error are both nullable. Read success before using either of
        /// them.
        /// </summary>
        Task<(bool success, AdminCountResponse? result, string? error)> SubmitAdminCountAsync(
            string sessionId, string itemId, decimal qty);

        Task<SessionStatusResult> FinalizeSessionAsync(string sessionId);

        Task<SessionStatusResult> CompleteReviewAsync(string sessionId);

        Task<(bool success, RecountFlagResponse? result, string? error)> FlagItemsForRecountAsync(
            string sessionId, List<string> itemIds);

        Task<SessionDataResult<LocationStatus>> GetLocationStatusesAsync(string sessionId);

        Task<SessionDataResult<StocktakeCounts>> LoadSessionItemsAsync(string sessionId);

        Task<StocktakeFilterOptions> GetAvailableFilterOptionsAsync();

        Task<StocktakeOrgSettingsData> GetOrgSettingsAsync();

        /// <summary>
        /// Unlike the repository versions, these lookups take no level labels, so the service must
        /// supply them itself.
        /// </summary>
        Task<List<LocationHierarchyInfo>> GetLocationHierarchyAsync();

        Task<LocationHierarchyInfo?> GetLocationByZenlavoNameAsync(string zenlavoLocationName);

        Task<StocktakeConfiguration?> GetStocktakeConfigurationAsync();

        Task<StocktakeStartReadiness> GetStartReadinessAsync();

        Task<List<StocktakeMasterLocations>> GetAllMasterLocationsAsync();
        Task<AdminLocationsResponse?> GetAdminLocationsAsync();
        /// <summary>
        /// Cached settings and both sync times are nullable, so callers must handle a missing
        /// value.
        /// </summary>
        Task<StocktakeOrgSettingsData?> GetCachedOrgSettingsAsync();
        Task<DateTime?> GetOrgSettingsCacheSyncedAtAsync();
        Task<DateTime?> GetMasterLocationCacheSyncedAtAsync();
        Task<bool> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request);
        /// <summary>
        /// Master location edits return ApiResponse wrappers, while UpdateOrgSettingsAsync above
        /// returns only a bool.
        /// </summary>
        Task<ApiResponse<object>> AddMasterLocationsAsync(List<MasterLocationData> locations, bool replaceAll);
        Task<ApiResponse<object>> UpdateMasterLocationAsync(long id, MasterLocationData location);
        Task<ApiResponse<object>> DeleteMasterLocationAsync(long id);

        Task SyncMasterLocationCacheAsync();

        Task UpdateBoostOptionAsync(string parameter, string value);

        /// <summary>
        /// All three previews take the same filter criteria and return untyped object lists, so
        /// callers must know the element shape.
        /// </summary>
        Task<List<object>> GetFilteredInventoryPreviewAsync(StocktakeFilterCriteria criteria);

        Task<List<object>> GetUncostedInventoryPreviewAsync(StocktakeFilterCriteria criteria);

        Task<List<object>> GetBadLocationInventoryPreviewAsync(StocktakeFilterCriteria criteria);

        Task<SessionDataResult<StocktakeUser>> GetStocktakeUsersAsync();

        Task<SessionDataResult<LocationAssignmentEntry>> GetLocationAssignmentsAsync(string sessionId);
        /// <summary>
        /// Assigning returns an ok flag, a result and an error. Unassigning returns only an ok flag
        /// and error text.
        /// </summary>
        Task<(bool ok, AssignLocationsResult? result, string? error)> AssignLocationsToUserAsync(
            string sessionId, int userId, List<string> locations);
        Task<(bool ok, string? error)> UnassignLocationsAsync(string sessionId, List<string> locations);
    }
}
