/*
 * Coordinates stocktake sessions between this app, a cloud stocktake service, a local repository
 * and the organization API. Most session operations forward to the cloud client and turn its
 * results into exceptions, tuples or SessionDataResult values. Uploading items sends them in
 * batches, activates the session, and then starts the polling client; cancelling a session stops
 * it. Organization settings are held in one in-memory field that is shared by tier-label lookup,
 * admin-location loading and master-location sync. Successful settings or location edits trigger a
 * refresh of the local master-location cache and of its sync timestamps, which are stored as
 * option values in the repository.
 */
namespace Boost.App.Stocktake
{
    public class StocktakeManager : IStocktakeService
    {
        private readonly Boost.App.Core.Services.IAuthenticationService _authService;
        private readonly IStocktakeCloudApiClient _cloudApiClient;
        private readonly Boost.App.Core.Interfaces.IBoostDbContextFactory _dbContextFactory;
        private readonly Boost.App.Core.Interfaces.IOrganizationApiClient _organizationApiClient;
        private readonly IStocktakePollingClient _pollingClient;
        private readonly IStocktakeRepository _repository;
        /// <summary>
        /// In-memory copy of the organization settings. GetTierLabelsAsync fills it lazily, and
        /// GetAdminLocationsAsync and SyncMasterLocationCacheAsync overwrite it with whatever
        /// Settings the cloud returns, which may be null. While it is null, the next tier-label
        /// lookup asks the cloud again.
        /// </summary>
        private StocktakeOrgSettingsData _cachedOrgSettings;
        /// <summary>
        /// Only stores the collaborators. No null checks are made, so a missing dependency surfaces
        /// only when a method first uses it.
        /// </summary>
        public StocktakeManager(IStocktakeRepository repository, IStocktakeCloudApiClient cloudApiClient,
            IStocktakePollingClient pollingClient, Boost.App.Core.Services.IAuthenticationService authService,
            Boost.App.Core.Interfaces.IBoostDbContextFactory dbContextFactory,
            Boost.App.Core.Interfaces.IOrganizationApiClient organizationApiClient)
        {
            _repository = repository;
            _cloudApiClient = cloudApiClient;
            _pollingClient = pollingClient;
            _authService = authService;
            _dbContextFactory = dbContextFactory;
            _organizationApiClient = organizationApiClient;
        }
        public async System.Threading.Tasks.Task<Boost.App.Stocktake.Services.SessionDiscoveryResult>
            GetOpenSessionsFromCloudAsync()
        {
            // A single list call fetches every session in any of the three listed statuses. A
            // failed call becomes a result carrying a user-facing message instead of an exception.
            Boost.App.Stocktake.Api.ApiCallResult<System.Collections.Generic.List<CloudStocktakeSession>>
                sessionsResult = await _cloudApiClient.GetSessionsAsync("Active", "Reviewing", "Resolving");
            if (!sessionsResult.Success)
            {
                return new Boost.App.Stocktake.Services.SessionDiscoveryResult
                {
                    Success =
                        false,
                    UserMessage = "Couldn't reach the server to check for open stocktakes. Check your connection and try again."
                };
            }
            // A successful call with null Data is treated as no open sessions, so the result still
            // succeeds, with an empty list.
            System.Collections.Generic.List<CloudStocktakeSession> sessions = sessionsResult.Data ??
                                                                              new System.Collections
                                                                                  .Generic.List<CloudStocktakeSession
                                                                                  >();
            // Fetches the detail for every listed session at the same time, one request per
            // session. Task.WhenAll keeps the results in input order, which the index-based merge
            // below depends on. If any detail call throws, the whole method throws.
            CloudStocktakeSession?[] detailedSessions =
                await System.Threading.Tasks.Task.WhenAll(
                    System.Linq.Enumerable.Select(sessions, s => _cloudApiClient.GetSessionDetailAsync(s.SessionId)));
            return new Boost.App.Stocktake.Services.SessionDiscoveryResult
            {
                Success = true,
                Sessions =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sessions, (s, i) => detailedSessions[i] ?? s))
            };
        }
        /// <summary>
        /// Builds a map from numeric store code to the code shown to users.
        /// DescribeActiveSessionConflictAsync uses it when wording store conflicts.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<int, string>>
            GetStoreDisplayCodesAsync()
        {
            System.Collections.Generic.List<Boost.App.Core.Models.StoreInfo> stores =
                await _organizationApiClient.GetStoresAsync();
            System.Collections.Generic.Dictionary<int, string> local = new System.Collections.Generic.Dictionary<int,
                string>();
            foreach (Boost.App.Core.Models.StoreInfo store in stores)
            {
                // A blank GuiStore falls back to the number itself: store 12 with GuiStore "" maps
                // to "12". If a store code appears twice, the indexer assignment lets the later
                // store win, with no exception.
                local[store.StoreCode] = string.IsNullOrWhiteSpace(store.GuiStore)
                    ? store.StoreCode.ToString()
                    : store.GuiStore;
            }
            return local;
        }
        public async System.Threading.Tasks.Task<CloudStocktakeSession?> CreateSessionAsync(
            StocktakeSessionRequest request)
        {
            // When nobody is signed in, user id 0 is sent. The current UTC time is passed to the
            // factory, which uses it when building the request.
            CreateStocktakeRequest cloudRequest =
                StocktakeSessionRequestFactory.BuildCreateRequest(request, _authService.CurrentUser?.Id ?? 0L,
                    System.DateTime.UtcNow);
            CloudSessionResult cloudResult = await _cloudApiClient.CreateSessionAsync(cloudRequest);
            if (!cloudResult.Success)
            {
                string message;
                // Only the ACTIVE_SESSION_EXISTS code gets the richer conflict description. Every
                // other failure uses the client's ErrorMessage as it stands.
                message = cloudResult.ErrorCode == "ACTIVE_SESSION_EXISTS"
                    ? await DescribeActiveSessionConflictAsync(cloudResult)
                    : cloudResult.ErrorMessage;
                Boost.App.Core.Logging.AppLog.Error(
                    $"Stocktake session create failed ({cloudResult.ErrorCode}): {message}");
                // A failed create throws instead of returning null, so callers such as
                // DuplicateSessionAsync must handle InvalidOperationException.
                throw new System.InvalidOperationException($"Failed to create cloud session: {message}");
            }
            Boost.App.Core.Logging.AppLog.Info(
                $"Stocktake session created: {cloudResult.SessionId} \"{request.Name}\"");
            // The session is read back to get the server's full state. If that read returns null,
            // a minimal Draft session is built locally from the new id, the requested name and the
            // current UTC time. Because of this, a successful create never returns null from this
            // path.
            return await _cloudApiClient.GetSessionDetailAsync(cloudResult.SessionId) ?? new CloudStocktakeSession
            {
                SessionId = cloudResult.SessionId,
                Name = request.Name,
                Status = "Draft",
                CreatedAt = System.DateTime.UtcNow
            };
        }
        /// <summary>
        /// Turns an active-session conflict into a message that names contested stores by display
        /// code. It falls back to the plain error message whenever that is not possible.
        /// </summary>
        private async System.Threading.Tasks.Task<string> DescribeActiveSessionConflictAsync(
            CloudSessionResult cloudResult)
        {
            // Store codes are only translated when the server sent no raw message, the conflict is
            // not organization-wide, and at least one contested store is listed. For example, a
            // conflict on stores 3 and 7 with no raw message qualifies, but an org-wide conflict
            // does not.
            bool shouldTranslateStoreCodes = string.IsNullOrWhiteSpace(cloudResult.RawMessage) &&
                                            !StocktakeApiErrors.IsOrgWideConflict(cloudResult.AdditionalInfo) &&
                                            StocktakeApiErrors.GetContestedStores(cloudResult.AdditionalInfo) is
                                                { Count: > 0 };
            if (!shouldTranslateStoreCodes)
            {
                return cloudResult.ErrorMessage;
            }
            // The store lookup is a network call. Any exception from it or from Describe falls
            // back to ErrorMessage, so the caller's own exception still carries a message.
            try
            {
                return
                    StocktakeApiErrors.Describe(cloudResult.ErrorCode, cloudResult.RawMessage,
                        cloudResult.AdditionalInfo, await GetStoreDisplayCodesAsync());
            }
            catch
            {
                return cloudResult.ErrorMessage;
            }
        }
        /// <summary>
        /// Cancels a running session. It returns false, and leaves polling running, when the server
        /// refuses the status change.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CancelSessionAsync(string sessionId)
        {
            Boost.App.Core.Logging.AppLog.Info($"Stocktake session cancelling: {sessionId}");
            // The payload carries the new status and the acting user's id, which is 0 when nobody
            // is signed in. The capacity of 2 matches the two entries.
            if (!await _cloudApiClient.UpdateSessionStatusWithPayloadAsync(sessionId,
                    new System.Collections.Generic.Dictionary<string, object>(2)
                    {
                        ["Status"] = "Cancelled",
                        ["userId"] = _authService.CurrentUser?.Id ?? 0L
                    }))
            {
                Boost.App.Core.Logging.AppLog.Warn($"Stocktake session cancel was refused: {sessionId}");
                return false;
            }
            // Polling is stopped only after the server accepts the cancel.
            await _pollingClient.StopPollingAsync();
            return true;
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<CloudStocktakeSession>>
            GetDraftSessionsFromCloudAsync()
        {
            // Lists Draft sessions and then fetches each detail at the same time. When the list
            // call yields null Data, an empty list is used, so no detail calls are made.
            CloudStocktakeSession?[] array =
                await System.Threading.Tasks.Task.WhenAll(System.Linq.Enumerable.Select(
                    (await _cloudApiClient.GetSessionsAsync("Draft")).Data ??
                    new System.Collections.Generic.List<CloudStocktakeSession>(),
                    s => _cloudApiClient.GetSessionDetailAsync(s.SessionId)));
            // Unlike GetOpenSessionsFromCloudAsync, sessions whose detail came back null are
            // dropped rather than replaced by their summary, so the result can be shorter than the
            // list.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(array, (CloudStocktakeSession s) => s != null),
                (CloudStocktakeSession s) => s));
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<CloudStocktakeSession>>
            GetSessionHistoryFromCloudAsync()
        {
            // A failed call and an empty history both produce an empty list, so callers can't tell
            // them apart.
            return (await _cloudApiClient.GetSessionsAsync("Completed")).Data ??
                   new System.Collections.Generic.List<CloudStocktakeSession>();
        }
        /// <summary>
        /// Sends the same cancel payload as CancelSessionAsync but does not touch polling. It
        /// returns true whatever the update call reports.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CancelDraftSessionAsync(string sessionId)
        {
            await _cloudApiClient.UpdateSessionStatusWithPayloadAsync(sessionId,
                new System.Collections.Generic.Dictionary<string, object>(2)
                {
                    ["Status"] = "Cancelled", ["userId"] = _authService.CurrentUser?.Id ?? 0L
                });
            return true;
        }
        /// <summary>
        /// Copies the filter and options of an existing session into a new create request under a
        /// new name. It returns null only when the source session can't be read.
        /// </summary>
        public async System.Threading.Tasks.Task<CloudStocktakeSession?> DuplicateSessionAsync(
            string sourceSessionId, string newName)
        {
            CloudStocktakeSession cloudSession = await _cloudApiClient.GetSessionDetailAsync(sourceSessionId);
            if (cloudSession == null)
            {
                return null;
            }
            StocktakeSessionRequest request = new StocktakeSessionRequest
            {
                Name = newName,
                FilterCriteria = cloudSession.FilterCriteria?.ToFilterCriteria() ?? new StocktakeFilterCriteria(),
                Options = new StocktakeSessionOptions
                {
                    LocationEnforcement = cloudSession.LocationEnforcement,
                    AssignLocations = cloudSession.AssignLocations,
                    RollTolerance = cloudSession.RollTolerance,
                    ItemTolerance = cloudSession.ItemTolerance,
                    VerifyEmptyLocations = cloudSession.VerifyEmptyLocations,
                    ScopeLocations = cloudSession.ScopeLocations
                }
            };
            // The copy goes through CreateSessionAsync, so the same conflict wording and
            // exceptions apply to it.
            return await CreateSessionAsync(request);
        }
        public async System.Threading.Tasks.Task<CloudStocktakeSession?> UpdateSessionConfigAsync(string sessionId,
            StocktakeFilterCriteria filterCriteria, StocktakeSessionOptions options)
        {
            // Pushes new filter and option settings to the cloud. Failure is logged and thrown. On
            // success the fresh detail is returned, which can still be null if that read fails.
            UpdateStocktakeSessionRequest cloudRequest =
                StocktakeSessionRequestFactory.BuildUpdateRequest(filterCriteria, options);
            SessionStatusResult configResult = await _cloudApiClient.UpdateSessionConfigAsync(sessionId,
                cloudRequest);
            if (!configResult.Success)
            {
                Boost.App.Core.Logging.AppLog.Error(
                    $"Stocktake session config update failed for {sessionId}: {configResult.ErrorMessage}");
                throw new System.InvalidOperationException(
                    $"Failed to update cloud session: {configResult.ErrorMessage}");
            }
            Boost.App.Core.Logging.AppLog.Info($"Stocktake session config updated: {sessionId}");
            return await _cloudApiClient.GetSessionDetailAsync(sessionId);
        }
        public async System.Threading.Tasks.Task<bool> RevertSessionToDraftAsync(string sessionId)
        {
            // Asks the server to move the session back to Draft. The outcome is logged either way
            // and returned as a bool.
            SessionStatusResult result = await _cloudApiClient.UpdateSessionStatusAsync(sessionId, "Draft");
            Boost.App.Core.Logging.AppLog.Info(
                $"Stocktake session revert to draft {(result.Success ? "succeeded" : "failed")}: {sessionId}");
            return result.Success;
        }
        /// <summary>
        /// Sends the master list to the cloud and then activates the session. Polling starts only
        /// when every batch and the activation succeed.
        /// </summary>
        public async System.Threading.Tasks.Task<StocktakeUploadResult> UploadStocktakeItemsAsync(string sessionId,
            System.Collections.Generic.List<StocktakeMasterList> items, System.Action<int, int>? onProgress = null)
        {
            // Builds the location lookup that each batch upload receives, keyed by
            // ZenlavoLocationName. Locations with an empty name are left out. Two locations with
            // the same name make ToDictionary throw ArgumentException before anything is uploaded.
            System.Collections.Generic.List<StocktakeMasterLocations> allLocations =
                await _repository.GetAllMasterLocationsAsync();
            System.Collections.Generic.Dictionary<string, StocktakeMasterLocations> locationLookup =
                System.Linq.Enumerable.ToDictionary(
                    System.Linq.Enumerable.Where(allLocations,
                        (StocktakeMasterLocations ml) => !string.IsNullOrEmpty(ml.ZenlavoLocationName)),
                    (StocktakeMasterLocations ml) => ml.ZenlavoLocationName, (StocktakeMasterLocations ml) => ml);
            // Items are sent in chunks of 500. For example, 1,234 items become batches of 500, 500
            // and 234. An empty list produces no batches, so no upload call is made and the method
            // goes straight to activation.
            System.Collections.Generic.List<StocktakeMasterList[]> batches =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Chunk(items, 500));
            int totalItems = items.Count;
            int uploadedCount = 0;
            for (int i = 0; i < batches.Count; i++)
            {
                System.Collections.Generic.List<StocktakeMasterList> batch =
                    System.Linq.Enumerable.ToList(batches[i]);
                // Only the first batch asks the server to reset counts, so the later batches add
                // to what the first one started.
                bool resetCounts = i == 0;
                StocktakeUploadResult batchResult = await _cloudApiClient.UploadStocktakeItemsAsync(sessionId, batch,
                    resetCounts,
                    locationLookup);
                if (!batchResult.Success)
                {
                    // The first failed batch ends the upload with that batch's result. Earlier
                    // batches stay on the server, and the session is not activated.
                    return batchResult;
                }
                uploadedCount += batch.Count;
                // Reports cumulative progress after each batch. With 1,234 items the callback
                // receives (500, 1234), (1000, 1234) and (1234, 1234).
                onProgress?.Invoke(uploadedCount, totalItems);
            }
            SessionStatusResult activateResult =
                await _cloudApiClient.UpdateSessionStatusAsync(sessionId, "Active");
            if (!activateResult.Success)
            {
                // A coded activation error is worded by StocktakeApiErrors without a store map. An
                // uncoded one uses the client's ErrorMessage. A blank result falls back to the
                // generic message below.
                string message = activateResult.ErrorCode != null
                    ? StocktakeApiErrors.Describe(activateResult.ErrorCode, activateResult.ApiMessage,
                        activateResult.AdditionalInfo, null)
                    : activateResult.ErrorMessage;
                return
                    StocktakeUploadResult.ActivationFailure(
                        string.IsNullOrWhiteSpace(message) ? "Failed to activate the stocktake session." : message,
                        activateResult.ErrorCode);
            }
            // Polling begins only after activation succeeds, so a failed activation never leaves a
            // poller running.
            await _pollingClient.StartPollingAsync(sessionId);
            return StocktakeUploadResult.Ok();
        }
        public System.Threading.Tasks.Task<ItemNoteResult> AddItemNoteAsync(string itemId, string note)
        {
            // Passes straight through to the cloud client.
            return _cloudApiClient.AddItemNoteAsync(itemId, note);
        }
        public async System.Threading.Tasks.Task<(bool success, AdminCountResponse? result, string? error)>
            SubmitAdminCountAsync(string sessionId, string itemId, decimal qty)
        {
            // An admin count is sent as a one-item request, and the quantity is flagged as a
            // unit-of-measure quantity.
            AdminCountRequest request = new AdminCountRequest
            {
                Items = new System.Collections.Generic.List<AdminCountItem>(1)
                {
                    new AdminCountItem { ItemId = itemId, Qty = qty, IsUomQuantity = true }
                }
            };
            ApiResponse<AdminCountResponse?> response =
                await _cloudApiClient.SubmitAdminCountAsync(sessionId, request);
            // A null response message becomes an empty string, so the error slot is never null on
            // this path.
            return (response.Success, response.Data, response.Message ?? string.Empty);
        }
        public System.Threading.Tasks.Task<SessionStatusResult> FinalizeSessionAsync(string sessionId)
        {
            // Forwards without adding logging or error handling. The caller reads the returned
            // status result.
            return _cloudApiClient.FinalizeSessionAsync(sessionId);
        }
        public System.Threading.Tasks.Task<SessionStatusResult> CompleteReviewAsync(string sessionId)
        {
            // Forwards to the cloud client unchanged.
            return _cloudApiClient.CompleteReviewAsync(sessionId);
        }
        public async System.Threading.Tasks.Task<(bool success, RecountFlagResponse? result, string? error)>
            FlagItemsForRecountAsync(string sessionId, System.Collections.Generic.List<string> itemIds)
        {
            ApiResponse<RecountFlagResponse?> response =
                await _cloudApiClient.FlagItemsForRecountAsync(sessionId, itemIds);
            // A null response is treated as failure with no data and an empty error string,
            // instead of throwing.
            return (response?.Success ?? false, response?.Data, response?.Message ?? string.Empty);
        }
        public async System.Threading.Tasks.Task<Boost.App.Stocktake.Services.SessionDataResult<LocationStatus>>
            GetLocationStatusesAsync(string sessionId)
        {
            // Both a null response and a response with no Locations list count as unreachable, and
            // return a failed result with a user-facing message.
            LocationStatusesResponse? response = await _cloudApiClient.GetLocationStatusesAsync(sessionId);
            if (response?.Locations == null)
            {
                return
                    Boost.App.Stocktake.Services.SessionDataResult<LocationStatus>.Failed(
                        "Couldn't reach the server to load location statuses. Check your connection and try again.");
            }
            return
                Boost.App.Stocktake.Services.SessionDataResult<LocationStatus>.Ok(
                    System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(response.Locations, (LocationStatusData ls) => new LocationStatus
                        {
                            LocationName = ls.LocationName,
                            Status = LocationStatusMapper.FromApiString(ls.Status),
                            TotalItems = ls.TotalItems,
                            ItemsCounted = ls.ItemsCounted,
                            ItemsReqRecount = ls.ItemsReqRecount,
                            ItemsReqAdmin = ls.ItemsReqAdmin,
                            LastActivity = ls.LastActivity,
                            CompletedByUserName = ls.CompletedByUserName,
                            CompletedAt = ls.CompletedAt,
                            AssignedUser = ls.AssignedUser,
                            AssignedUserId = ls.AssignedUserId,
                            CurrentUser = ls.CurrentUser,
                            PreviouslyAssignedUser = ls.PreviouslyAssignedUser,
                            IsExpectedEmpty = ls.IsExpectedEmpty
                        })));
        }
        public async System.Threading.Tasks.Task<Boost.App.Stocktake.Services.SessionDataResult<StocktakeCounts>>
            LoadSessionItemsAsync(string sessionId)
        {
            // Loads every item of a session. A missing response or a missing Items list becomes a
            // failed result, and each item is mapped by MapSessionItemToCounts.
            SessionItemsResponse? response = await _cloudApiClient.GetSessionItemsAsync(sessionId);
            if (response?.Items == null)
            {
                return
                    Boost.App.Stocktake.Services.SessionDataResult<StocktakeCounts>.Failed(
                        "Couldn't reach the server to load this stocktake's items. Check your connection and try again.");
            }
            return
                Boost.App.Stocktake.Services.SessionDataResult<StocktakeCounts>.Ok(
                    System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(response.Items, MapSessionItemToCounts)));
        }
        public async System.Threading.Tasks.Task<bool> RecordSkippedItemsAsync(string sessionId,
            System.Collections.Generic.List<SkippedItemDto> items)
        {
            // ReplaceAll is set, so every call sends the full skipped list rather than adding to
            // earlier ones. A null response counts as false.
            return (await _cloudApiClient.RecordSkippedItemsAsync(sessionId,
                new RecordSkippedItemsRequest { ReplaceAll = true, Items = items }))?.Success ?? false;
        }
        /// <summary>
        /// Builds the location, product-code and store choices used to filter a new stocktake. It
        /// reads the local configuration, the tier labels, the local location hierarchy and two
        /// organization API lists.
        /// </summary>
        public async System.Threading.Tasks.Task<StocktakeFilterOptions> GetAvailableFilterOptionsAsync()
        {
            int serviceCodeLimit;
            StocktakeFilterOptions options = new StocktakeFilterOptions();
            StocktakeConfiguration config = await _repository.GetStocktakeConfigurationAsync();
            // The tier labels come from the cached org settings, or the defaults, and feed the
            // hierarchy query.
            System.ValueTuple<string, string> tierLabels = await GetTierLabelsAsync();
            string t1label = tierLabels.Item1;
            string t2label = tierLabels.Item2;
            System.Collections.Generic.List<LocationHierarchyInfo> locations =
                await _repository.GetLocationHierarchyAsync(t1label, t2label);
            // Each location is shown as its name followed by its display name, for example "A01 -
            // Aisle 1".
            options.Locations = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(locations,
                (LocationHierarchyInfo loc) => new Boost.App.UI.Controls.SelectableFilterItem
                {
                    Value = loc.ZenlavoLocationName,
                    DisplayText = loc.ZenlavoLocationName + " - " + loc.DisplayName
                }));
            System.Collections.Generic.List<Boost.App.Core.Models.ProductCodeInfo> productCodes =
                await _organizationApiClient.GetProductCodesAsync();
            // When the configuration has a numeric StartingServiceCode, only product codes
            // numerically below it are offered. With a limit of 900, "120" is kept, while "950"
            // and a non-numeric code such as "AB" are dropped. A blank or non-numeric limit offers
            // every product code.
            if (!string.IsNullOrEmpty(config.StartingServiceCode) &&
                int.TryParse(config.StartingServiceCode, out serviceCodeLimit))
            {
                options.ProductCodes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(productCodes,
                        (Boost.App.Core.Models.ProductCodeInfo pc) =>
                            int.TryParse(pc.ProdCode, out int num) && num < serviceCodeLimit),
                    (Boost.App.Core.Models.ProductCodeInfo pc) => new Boost.App.UI.Controls.SelectableFilterItem
                    {
                        Value = pc.ProdCode,
                        DisplayText = pc.Desc
                    }));
            }
            else
            {
                options.ProductCodes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(productCodes,
                    (Boost.App.Core.Models.ProductCodeInfo pc) => new Boost.App.UI.Controls.SelectableFilterItem
                    {
                        Value = pc.ProdCode, DisplayText = pc.Desc
                    }));
            }
            System.Collections.Generic.List<Boost.App.Core.Models.StoreInfo> stores =
                await _organizationApiClient.GetStoresAsync();
            // The store value is the numeric code as text. The display text joins GuiStore and
            // StoreName.
            options.Stores = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(stores,
                (Boost.App.Core.Models.StoreInfo s) => new Boost.App.UI.Controls.SelectableFilterItem
                {
                    Value = s.StoreCode.ToString(), DisplayText = s.GuiStore + " - " + s.StoreName
                }));
            return options;
        }
        public async System.Threading.Tasks.Task<StocktakeOrgSettingsData?> GetOrgSettingsAsync()
        {
            // Reads settings straight from the cloud. Unlike GetTierLabelsAsync, it neither reads
            // nor updates _cachedOrgSettings.
            return await _cloudApiClient.GetOrgSettingsAsync();
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<LocationHierarchyInfo>>
            GetLocationHierarchyAsync()
        {
            // Resolves the tier labels first because the repository query needs them to label the
            // hierarchy levels.
            System.ValueTuple<string, string> tierLabels = await GetTierLabelsAsync();
            string t1label = tierLabels.Item1;
            string t2label = tierLabels.Item2;
            return await _repository.GetLocationHierarchyAsync(t1label, t2label);
        }
        public async System.Threading.Tasks.Task<LocationHierarchyInfo?> GetLocationByZenlavoNameAsync(
            string zenlavoLocationName)
        {
            // Looks up a single location by name, using the same tier labels as the full hierarchy
            // query.
            System.ValueTuple<string, string> tierLabels = await GetTierLabelsAsync();
            string t1label = tierLabels.Item1;
            string t2label = tierLabels.Item2;
            return await _repository.GetLocationByZenlavoNameAsync(zenlavoLocationName, t1label, t2label);
        }
        /// <summary>
        /// Returns the organization's names for the two location tiers. Settings are fetched only
        /// while the cached field is null, and a blank label falls back to "Aisle" or "Bay". If the
        /// fetch returns null, both defaults are used and the next call fetches again.
        /// </summary>
        private async System.Threading.Tasks.Task<(string Tier1Label, string Tier2Label)> GetTierLabelsAsync()
        {
            if (_cachedOrgSettings == null)
            {
                _cachedOrgSettings = await _cloudApiClient.GetOrgSettingsAsync();
            }
            string tier1Label = _cachedOrgSettings?.LocationTier1Label;
            string tier2Label = _cachedOrgSettings?.LocationTier2Label;
            return (string.IsNullOrWhiteSpace(tier1Label) ? "Aisle" : tier1Label,
                    string.IsNullOrWhiteSpace(tier2Label) ? "Bay" : tier2Label);
        }
        public async System.Threading.Tasks.Task<StocktakeConfiguration> GetStocktakeConfigurationAsync()
        {
            return await _repository.GetStocktakeConfigurationAsync();
        }
        public async System.Threading.Tasks.Task<StocktakeStartReadiness> GetStartReadinessAsync()
        {
            try
            {
                // Any exception while reading the configuration is turned into a failure readiness
                // carrying the exception message, so this method does not throw for that.
                StocktakeConfiguration config = await _repository.GetStocktakeConfigurationAsync();
                return StocktakeStartReadiness.FromConfiguration(config);
            }
            catch (System.Exception ex)
            {
                return StocktakeStartReadiness.FromFailure($"Couldn't check the stocktake configuration: {ex.Message}");
            }
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<StocktakeMasterLocations>>
            GetAllMasterLocationsAsync()
        {
            return await _repository.GetAllMasterLocationsAsync();
        }
        /// <summary>
        /// Loading admin locations also refreshes the in-memory settings and persists them, but
        /// only when the response is non-null.
        /// </summary>
        public async System.Threading.Tasks.Task<AdminLocationsResponse?> GetAdminLocationsAsync()
        {
            AdminLocationsResponse? response = await _cloudApiClient.GetAdminLocationsAsync();
            if (response != null)
            {
                _cachedOrgSettings = response.Settings;
                await PersistOrgSettingsCacheAsync(response.Settings);
            }
            return response;
        }
        /// <summary>
        /// Prefers the in-memory settings. Otherwise it falls back to the copy persisted under the
        /// ST_OrgSettingsCache option, which can serve settings when the cloud has not been reached
        /// in this instance.
        /// </summary>
        public async System.Threading.Tasks.Task<StocktakeOrgSettingsData?> GetCachedOrgSettingsAsync()
        {
            if (_cachedOrgSettings != null)
            {
                return _cachedOrgSettings;
            }
            return
                OrgSettingsCache.Deserialize(await _repository.GetBoostOptionAsync("ST_OrgSettingsCache"));
        }
        /// <summary>
        /// Reads when the settings cache was last written, from a repository option. The value is
        /// deserialized into a nullable DateTime.
        /// </summary>
        public async System.Threading.Tasks.Task<System.DateTime?> GetOrgSettingsCacheSyncedAtAsync()
        {
            return StocktakeCacheSyncTimestamps.Deserialize(
                await _repository.GetBoostOptionAsync("ST_OrgSettingsCacheSyncedAtUtc"));
        }
        /// <summary>
        /// Reads when the master-location cache was last replaced, deserialized from its repository
        /// option.
        /// </summary>
        public async System.Threading.Tasks.Task<System.DateTime?> GetMasterLocationCacheSyncedAtAsync()
        {
            return StocktakeCacheSyncTimestamps.Deserialize(
                await _repository.GetBoostOptionAsync("ST_MasterLocationCacheSyncedAtUtc"));
        }
        /// <summary>
        /// Writes the serialized settings and then the sync time. If the first write throws, the
        /// timestamp is left as it was. Any exception is swallowed, so a local storage failure
        /// never fails the cloud operation that triggered it.
        /// </summary>
        private async System.Threading.Tasks.Task PersistOrgSettingsCacheAsync(StocktakeOrgSettingsData settings)
        {
            try
            {
                await _repository.UpdateBoostOptionAsync("ST_OrgSettingsCache",
                    OrgSettingsCache.Serialize(settings));
                await _repository.UpdateBoostOptionAsync("ST_OrgSettingsCacheSyncedAtUtc",
                    StocktakeCacheSyncTimestamps.Serialize(System.DateTime.UtcNow));
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Records the current UTC time as the master-location sync time. Any exception is
        /// swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task PersistMasterLocationCacheTimestampAsync()
        {
            try
            {
                await _repository.UpdateBoostOptionAsync("ST_MasterLocationCacheSyncedAtUtc",
                    StocktakeCacheSyncTimestamps.Serialize(System.DateTime.UtcNow));
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Pushes settings to the cloud and, only on success, refreshes the local location cache. A
        /// failed refresh does not change the returned result.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request)
        {
            Boost.App.Stocktake.Api.ApiCallResult<object> result = await _cloudApiClient.UpdateOrgSettingsAsync(request);
            if (result.Success)
            {
                await SyncMasterLocationCacheIgnoringFailureAsync();
            }
            return result.Success;
        }
        public async System.Threading.Tasks.Task<ApiResponse<object>?> AddMasterLocationsAsync(
            System.Collections.Generic.List<MasterLocationData> locations, bool replaceAll)
        {
            // Adds master locations in the cloud, with replaceAll passed through unchanged. A null
            // or unsuccessful response is returned as is, without syncing the cache.
            ApiResponse<object> response =
                await _cloudApiClient.AddMasterLocationsAsync(locations, replaceAll);
            if (response != null && response.Success)
            {
                await SyncMasterLocationCacheIgnoringFailureAsync();
            }
            return response;
        }
        public async System.Threading.Tasks.Task<ApiResponse<object>?> UpdateMasterLocationAsync(long id,
            MasterLocationData location)
        {
            // Updates one master location by id in the cloud. The local cache is refreshed only
            // after a successful response.
            ApiResponse<object> response =
                await _cloudApiClient.UpdateMasterLocationAsync(id, location);
            if (response != null && response.Success)
            {
                await SyncMasterLocationCacheIgnoringFailureAsync();
            }
            return response;
        }
        public async System.Threading.Tasks.Task<ApiResponse<object>?> DeleteMasterLocationAsync(long id)
        {
            // Deletes one master location by id. On success the cache is resynced so the deleted
            // location leaves the local copy.
            ApiResponse<object> response = await _cloudApiClient.DeleteMasterLocationAsync(id);
            if (response != null && response.Success)
            {
                await SyncMasterLocationCacheIgnoringFailureAsync();
            }
            return response;
        }
        /// <summary>
        /// Wraps SyncMasterLocationCacheAsync for the edit methods above, discarding any exception
        /// so their cloud result still reaches the caller.
        /// </summary>
        private async System.Threading.Tasks.Task SyncMasterLocationCacheIgnoringFailureAsync()
        {
            try
            {
                await SyncMasterLocationCacheAsync();
            }
            catch
            {
            }
        }
        public async System.Threading.Tasks.Task SyncMasterLocationCacheAsync()
        {
            // Unlike GetAdminLocationsAsync, a null response throws here, so callers that invoke
            // this directly learn that the refresh failed.
            AdminLocationsResponse response = await _cloudApiClient.GetAdminLocationsAsync();
            if (response == null)
            {
                throw new System.InvalidOperationException(
                    "Couldn't reach the stocktake service to refresh the local location cache.");
            }
            // Settings are refreshed in memory and persisted before the locations are replaced, so
            // tier labels follow the same response.
            _cachedOrgSettings = response.Settings;
            await PersistOrgSettingsCacheAsync(response.Settings);
            // Each cloud location becomes an active local row with an empty description, stamped
            // with the current UTC time.
            System.Collections.Generic.List<StocktakeMasterLocations> masterLocations =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(response.Locations,
                    (MasterLocationData l) => new StocktakeMasterLocations
                    {
                        ZenlavoLocationName = l.Location,
                        Level1 = l.LocationTier1,
                        Level2 = l.LocationTier2,
                        Description = string.Empty,
                        IsActive = true,
                        CreatedAt = System.DateTime.UtcNow
                    }));
            // The sync timestamp is written only after the replace finishes. If the replace
            // throws, the previous timestamp remains and the exception propagates.
            await _repository.ReplaceMasterLocationCacheAsync(masterLocations);
            await PersistMasterLocationCacheTimestampAsync();
        }
        public async System.Threading.Tasks.Task UpdateBoostOptionAsync(string parameter, string value)
        {
            // Writes any repository option by name. It is not limited to the keys used elsewhere
            // in this class.
            await _repository.UpdateBoostOptionAsync(parameter, value);
        }
        public async System.Threading.Tasks.Task<Boost.App.Stocktake.Services.SessionDataResult<StocktakeUser>>
            GetStocktakeUsersAsync()
        {
            // An unsuccessful response keeps the server's message when it has one. Otherwise a
            // generic connection message is used.
            ApiResponse<System.Collections.Generic.List<StocktakeUserData>> response =
                await _cloudApiClient.GetStocktakeUsersAsync();
            if (!response.Success)
            {
                return
                    Boost.App.Stocktake.Services.SessionDataResult<StocktakeUser>.Failed(
                        string.IsNullOrWhiteSpace(response.Message)
                            ? "Couldn't reach the server to load the counter list. Check your connection and try again."
                            : response.Message);
            }
            return
                Boost.App.Stocktake.Services.SessionDataResult<StocktakeUser>.Ok(
                    System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(response.Data, (StocktakeUserData u) => new StocktakeUser
                        {
                            Id = u.Id,
                            FullName = u.FullName,
                            Email = u.Email
                        })));
        }
        public async System.Threading.Tasks.Task<Boost.App.Stocktake.Services.SessionDataResult<
            LocationAssignmentEntry>> GetLocationAssignmentsAsync(string sessionId)
        {
            // A null response means the server was not reached. A response without an Assignments
            // list is still a success, with an empty list.
            LocationAssignmentData? response = await _cloudApiClient.GetLocationAssignmentsAsync(sessionId);
            if (response == null)
            {
                return
                    Boost.App.Stocktake.Services.SessionDataResult<LocationAssignmentEntry>.Failed(
                        "Couldn't reach the server to load location assignments. Check your connection and try again.");
            }
            return
                Boost.App.Stocktake.Services.SessionDataResult<LocationAssignmentEntry>.Ok(response.Assignments ??
                    new System.Collections.Generic.List<LocationAssignmentEntry>());
        }
        public async System.Threading.Tasks.Task<(bool ok, AssignLocationsResult? result, string? error
            )> AssignLocationsToUserAsync(
            string sessionId, int userId, System.Collections.Generic.List<string> locations)
        {
            // Assigns the listed locations to one user in a session. The server's success flag,
            // data and message come back as a tuple without further checks.
            AssignLocationsRequest request =
                new AssignLocationsRequest { UserId = userId, Locations = locations };
            ApiResponse<AssignLocationsResult> response =
                await _cloudApiClient.AssignLocationsAsync(sessionId, request);
            return (response.Success, response.Data, response.Message);
        }
        public async System.Threading.Tasks.Task<(bool ok, string? error)> UnassignLocationsAsync(
            string sessionId, System.Collections.Generic.List<string> locations)
        {
            // Unassigns the listed locations. Only the success flag and the message are returned.
            UnassignLocationsRequest request = new UnassignLocationsRequest { Locations = locations };
            ApiResponse<UnassignLocationsResult> response =
                await _cloudApiClient.UnassignLocationsAsync(sessionId, request);
            return (response.Success, response.Message);
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<object>>
            GetFilteredInventoryPreviewAsync(StocktakeFilterCriteria criteria)
        {
            // Product codes and locations are passed to the query as comma-joined text. A null or
            // empty list becomes an empty string, for example ["10","20"] becomes "10,20".
            string prodCodes = (criteria.ProductCodes?.Count > 0)
                ? string.Join(",", criteria.ProductCodes)
                : "";
            string locations = (criteria.Locations?.Count > 0)
                ? string.Join(",", criteria.Locations)
                : "";
            // Each preview opens its own context, and await using disposes it when the query
            // completes.
            await using Boost.App.Core.Data.BoostDbContext dbContext = _dbContextFactory.CreateDbContext();
            return await dbContext.ST_GetInventory(prodCodes, locations, "C");
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<object>>
            GetUncostedInventoryPreviewAsync(StocktakeFilterCriteria criteria)
        {
            // Same argument building as the filtered preview. Only the last query argument
            // differs.
            string prodCodes = (criteria.ProductCodes?.Count > 0)
                ? string.Join(",", criteria.ProductCodes)
                : "";
            string locations = (criteria.Locations?.Count > 0)
                ? string.Join(",", criteria.Locations)
                : "";
            await using Boost.App.Core.Data.BoostDbContext dbContext = _dbContextFactory.CreateDbContext();
            return await dbContext.ST_GetInventory(prodCodes, locations, "U");
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<object>>
            GetBadLocationInventoryPreviewAsync(StocktakeFilterCriteria criteria)
        {
            // This preview uses only the product codes. The location argument is always an empty
            // string.
            string prodCodes = (criteria.ProductCodes?.Count > 0)
                ? string.Join(",", criteria.ProductCodes)
                : "";
            await using Boost.App.Core.Data.BoostDbContext dbContext = _dbContextFactory.CreateDbContext();
            return await dbContext.ST_GetInventory(prodCodes, "", "L");
        }
        /// <summary>
        /// Flattens one cloud item into StocktakeCounts. Null ExpectedQty and UnitConversion become
        /// 0, a null CountStatus becomes "Pending", and a null PhotoUrl becomes an empty string.
        /// </summary>
        private static StocktakeCounts MapSessionItemToCounts(SessionItemData item)
        {
            return new StocktakeCounts
            {
                ItemCode = item.Id,
                ZenlavoLocationName = item.Location,
                ProdCode = item.ProdCode,
                RollItemNum = item.RollItemNum,
                Unit = item.Unit,
                Supplier = item.Supplier,
                Manufacturer = item.Manufacturer,
                StyleDesc = item.StyleDesc,
                Color = item.Color,
                ExpectedQuantity = item.ExpectedQty ?? 0m,
                Count1Quantity = item.Count1Qty,
                Count1ByUserName = item.Count1ByUserName,
                Count1At = item.Count1At,
                Count2Quantity = item.Count2Qty,
                Count2ByUserName = item.Count2ByUserName,
                Count2At = item.Count2At,
                Count3Quantity = item.Count3Qty,
                Count3ByUserName = item.Count3ByUserName,
                Count3At = item.Count3At,
                Count4Quantity = item.Count4Qty,
                Count4ByUserName = item.Count4ByUserName,
                Count4At = item.Count4At,
                CountStatus = item.CountStatus ?? "Pending",
                CountsCompleted = item.CountsCompleted,
                IsExtra = item.IsExtra,
                IsNotFound = item.IsNotFound,
                Note = item.Note,
                PhotoId = item.PhotoId,
                PhotoUrl = item.PhotoUrl?.Replace("\\u0026", "&") ?? string.Empty,
                Notes = item.Notes,
                Photos = item.Photos,
                GrossCost = item.GrossCost,
                GrossValue = item.GrossValue,
                VarianceDollars = item.VarianceDollars,
                LastCountSubmittedAt = item.LastCountSubmittedAt,
                InventorySeqNum = item.InventorySeqNum,
                UnitConversion = item.UnitConversion ?? 0m,
                PiecesPerPackage = item.PiecesPerPackage,
                PriceListSeqNum = item.PriceListSeqNum,
                ColorSeqNum = item.ColorSeqNum,
                Sidemark = item.Sidemark,
                PoNum = item.PoNum,
                RunLot = item.RunLot,
                Comments = item.Comments,
                Store = item.Store,
                UpdatedLocation = item.UpdatedLocation
            };
        }
    }
}
