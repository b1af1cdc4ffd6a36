/*
 * Declares the data access the Settings page is given. It covers the configuration, admin
 * locations, cached org settings and master locations with their last sync times, plus writes to
 * settings and master locations, a cache sync, and adjustment types. Adjustment types come back as
 * a record that holds either the list or the reason it could not be loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Boost.App.Stocktake.Screens.Settings
{
    /// <summary>The Settings page's data access -- injected.</summary>
    public interface ISettingsScreenData
    {
        Task<StocktakeConfiguration?> GetConfigurationAsync();
        Task<AdminLocationsResponse?> GetAdminLocationsAsync();
        Task<StocktakeOrgSettingsData?> GetCachedOrgSettingsAsync();
        Task<List<StocktakeMasterLocations>> GetCachedMasterLocationsAsync();
        Task<DateTime?> GetOrgSettingsCacheSyncedAtAsync();
        Task<DateTime?> GetMasterLocationCacheSyncedAtAsync();
        /// <summary>
        /// This write returns an ApiCallResult, while the master location writes below return
        /// ApiResponse.
        /// </summary>
        Task<Api.ApiCallResult<object>> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request);
        Task<ApiResponse<object>> DeleteMasterLocationAsync(long id);
        Task<ApiResponse<object>> UpdateMasterLocationAsync(long id, MasterLocationData location);
        /// <summary>
        /// Unlike the service method, this takes no replaceAll flag.
        /// </summary>
        Task<ApiResponse<object>> AddMasterLocationsAsync(List<MasterLocationData> locations);
        Task SyncMasterLocationCacheAsync();
        Task<AdjustmentTypesResult> GetQuantityAdjustmentTypesAsync();
    }

    /// <summary>The organisation's quantity adjustment types, or null with the reason they could not be loaded.</summary>
    public sealed record AdjustmentTypesResult(IReadOnlyList<Boost.App.Core.Models.AdjustmentTypeInfo>? Types, string? UnavailableReason);
}
