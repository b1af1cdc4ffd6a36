using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Api;

namespace Boost.App.Stocktake
{
    /// <summary>
    /// API client for communicating with the stocktake cloud backend
    /// </summary>
    public class StocktakeCloudApiClient : IStocktakeCloudApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IAuthenticationService _authService;
        private readonly string _baseUrl;

        /// <summary>
        /// Max length of a raw error body logged when the API returns JSON the shape parser
        /// can't read — enough to diagnose, small enough not to bloat the log (Story 7.3c).
        /// </summary>
        internal const int MaxRawBodyLength = 500;

        /// <summary>
        /// Get organizational settings for stocktake
        /// </summary>
        public async Task<StocktakeOrgSettingsData?> GetOrgSettingsAsync()
        {
            // This uses the same endpoint as GetAdminLocationsAsync but keeps only its "settings"
            // object. Any failure yields null, not an error.
            var result = await SendAsync<AdminLocationsSettingsEnvelope>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/locations"));
            return result.Success ? result.Data?.Settings : null;
        }

        /// <summary>
        /// Get the admin Locations page payload - org settings plus the master locations list with
        /// per-location "in use" flags (Validate Counts admin).
        /// </summary>
        public async Task<AdminLocationsResponse?> GetAdminLocationsAsync()
        {
            var result = await SendAsync<AdminLocationsResponse>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/locations"));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Update organizational settings for stocktake (e.g. the Level tier names).
        /// </summary>
        public Task<ApiCallResult<object>> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request) =>
            SendAsync<object>(() => _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/settings", JsonContent(request)));

        /// <summary>
        /// Update only the ZENLAVO starting service code (the Locations-page checkbox toggle).
        /// </summary>
        public Task<ApiCallResult<object>> UpdateStartingServiceCodeAsync(int startingServiceCode) =>
            SendAsync<object>(() => _httpClient.PutAsync(
                $"{_baseUrl}/stocktake/admin/settings/starting-service-code",
                JsonContent(new UpdateStartingServiceCodeRequest { StartingServiceCode = startingServiceCode })));

        /// <summary>
        /// Add or update master locations in bulk
        /// </summary>
        public async Task<ApiResponse<object>?> AddMasterLocationsAsync(
            List<MasterLocationData> locations,
            bool replaceAll)
        {
            var request = new AddMasterLocationsRequest
            {
                Locations = locations,
                ReplaceAll = replaceAll
            };

            return await SendMasterLocationRequestAsync(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/locations", JsonContent(request)));
        }

        /// <summary>
        /// Update a single master location
        /// </summary>
        public async Task<ApiResponse<object>?> UpdateMasterLocationAsync(long id, MasterLocationData location)
        {
            return await SendMasterLocationRequestAsync(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/locations/{id}", JsonContent(location)));
        }

        /// <summary>
        /// Delete a master location
        /// </summary>
        public async Task<ApiResponse<object>?> DeleteMasterLocationAsync(long id)
        {
            return await SendMasterLocationRequestAsync(() =>
                _httpClient.DeleteAsync($"{_baseUrl}/stocktake/admin/locations/{id}"));
        }

        /// <summary>
        /// Sends a master-locations request and returns the server's real rejection reason.
        /// A transport failure yields null so upload/save screens keep their neutral
        /// "request returned no response" wording.
        /// </summary>
        private async Task<ApiResponse<object>?> SendMasterLocationRequestAsync(
            Func<Task<HttpResponseMessage>> send)
        {
            var result = await SendAsync<object>(send);
            // A null StatusCode together with IsTransportFailure means SendAsync caught an
            // exception before any response arrived. A 2xx reply with an unreadable body is also
            // flagged IsTransportFailure, but it carries a status code, so it still becomes an
            // ApiResponse here rather than null.
            if (result.IsTransportFailure && result.StatusCode == null)
            {
                return null;
            }
            return new ApiResponse<object>
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode ?? string.Empty,
                Message = result.Message ?? string.Empty,
                AdditionalInfo = result.AdditionalInfo
            };
        }

        /// <summary>
        /// Create a new instance of the StocktakeCloudApiClient
        /// </summary>
        public StocktakeCloudApiClient(HttpClient httpClient, IAuthenticationService authService)
        {
            _httpClient = httpClient;
            _authService = authService;
            // The base URL is read once here. A later change to the auth service's ApiBaseUrl does
            // not reach this instance.
            _baseUrl = authService.ApiBaseUrl;
        }

        /// <summary>
        /// Sends a request and reads the response, folding every failure mode - plus the
        /// <c>{ success, data, message }</c> envelope shape - into one result (Story 7.3a/c).
        /// </summary>
        private async Task<ApiCallResult<T>> SendAsync<T>(Func<Task<HttpResponseMessage>> send)
        {
            try
            {
                // This runs inside the try, so a signed-out user shows up as a transport failure
                // with no status code. Callers then show their "could not reach" wording instead
                // of getting an exception.
                EnsureAuthenticated();
                var response = await send();
                // The body is read before the status is checked so the error log and the parser
                // both see the server's text. An empty body is passed on as an empty string.
                var body = await response.Content.ReadAsStringAsync();

                // Surface the response body on error so the App Log names the real cause
                // instead of just the status code (Story 7.3c).
                if (!response.IsSuccessStatusCode)
                {
                    AppLog.Error(
                        $"Cloud API {DescribeRequest(response.RequestMessage)} returned HTTP {(int)response.StatusCode}. "
                        + $"Response body: {LogRedactor.RedactBody(body)}");
                }

                // The status code is always set once a response exists. Only the catch path below
                // leaves it null, and callers use that difference to tell "no response" apart from
                // "server said no".
                return ParseApiCallResult<T>((int)response.StatusCode, response.IsSuccessStatusCode, body);
            }
            catch (Exception ex)
            {
                // Authentication and transport failures are logged and folded into the result
                // instead of propagating to the caller.
                AppLog.Error("Cloud API call failed before a response was received", ex);
                // No StatusCode is set here. That null is the marker the other methods test for
                // with "IsTransportFailure && StatusCode == null".
                return new ApiCallResult<T> { Success = false, IsTransportFailure = true, Message = ex.Message };
            }
        }

        private static string DescribeRequest(HttpRequestMessage? request) =>
            request != null ? $"{request.Method} {request.RequestUri}" : "(unknown request)";

        /// <summary>
        /// Every JSON body is serialized with the shared options below, so naming and null omission
        /// stay the same across all endpoints.
        /// </summary>
        private static StringContent JsonContent(object payload) =>
            new(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

        private void EnsureAuthenticated()
        {
            if (!_authService.IsAuthenticated)
            {
                throw new InvalidOperationException("User must be authenticated to access the Cloud API.");
            }
        }

        /// <summary>
        /// Folds a raw HTTP result into an <see cref="ApiCallResult{T}"/> (Story 7.3c).
        /// Exposed as a pure helper so the three response shapes — envelope success, envelope
        /// failure, non-JSON body — are unit-testable without a live HTTP round trip.
        /// </summary>
        internal static ApiCallResult<T> ParseApiCallResult<T>(int statusCode, bool isSuccess, string body)
        {
            // An empty or whitespace body carries no data. A 2xx then succeeds with Data left at
            // default, and a failure gets a synthetic message such as "HTTP 502".
            if (string.IsNullOrWhiteSpace(body))
            {
                return new ApiCallResult<T>
                {
                    Success = isSuccess,
                    StatusCode = statusCode,
                    Message = isSuccess ? null : $"HTTP {statusCode}"
                };
            }

            ApiResponse<JsonElement>? envelope = null;
            try
            {
                // Deserialize returns null for a body that is the JSON literal null, and it throws
                // for non-JSON text. Both cases fall into the raw-body branch below.
                envelope = JsonSerializer.Deserialize<ApiResponse<JsonElement>>(body, JsonOptions);
            }
            catch (JsonException)
            {
                // Not the { success, data, message } envelope - surface the raw body instead of
                // pretending the response was empty (Story 7.3c).
            }

            // The status comes from HTTP, but this branch still reports Success = false even on a
            // 2xx, because the body could not be read as an envelope.
            if (envelope == null)
            {
                return new ApiCallResult<T>
                {
                    Success = false,
                    StatusCode = statusCode,
                    IsTransportFailure = isSuccess, // 2xx but a non-envelope body is a server/proxy problem
                    Message = Truncate(body)
                };
            }

            T? result = default;
            // Data is Undefined when the envelope has no "data" key at all. In that case T stays
            // default and the call can still succeed.
            if (envelope.Data.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            {
                try
                {
                    // A payload that does not fit T leaves Data at default while Success still
                    // follows the HTTP status. Callers that need data must check Data for null
                    // separately.
                    result = JsonSerializer.Deserialize<T>(envelope.Data, JsonOptions);
                }
                catch (JsonException)
                {
                    // Malformed payload for T - keep Success from the envelope rather than
                    // throwing through the caller.
                }
            }

            return new ApiCallResult<T>
            {
                Success = isSuccess,
                StatusCode = statusCode,
                Data = result,
                ErrorCode = NullIfEmpty(envelope.ErrorCode),
                Message = NullIfEmpty(envelope.Message),
                AdditionalInfo = envelope.AdditionalInfo
            };
        }

        /// <summary>
        /// Only bodies longer than the cap are shortened. For example, a 600-character body becomes
        /// its first 500 characters plus "...", 503 characters in all.
        /// </summary>
        internal static string Truncate(string body) =>
            body.Length <= MaxRawBodyLength ? body : body[..MaxRawBodyLength] + "...";

        internal static string? NullIfEmpty(string value) =>
            string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// Maps the envelope's untyped <c>AdditionalInfo</c> element onto <typeparamref name="TValue"/>,
        /// returning null when it is absent or malformed (Story 7.3c).
        /// </summary>
        private static TValue? DeserializeOrDefault<TValue>(JsonElement? element) where TValue : class
        {
            // This single pattern rejects a null element, an absent member (Undefined) and an
            // explicit JSON null.
            if (element is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) })
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<TValue>(element.Value, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Outgoing requests use camelCase names and leave out null properties, so any field left
        /// unset in a request DTO is not sent at all. Reads ignore case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        // ---- Stocktake Items Upload (Stories 4.6a/b) ----

        private class AdminLocationsSettingsEnvelope
        {
            [System.Text.Json.Serialization.JsonPropertyName("settings")]
            public StocktakeOrgSettingsData? Settings { get; set; }
        }

        /// <summary>
        /// Uploads ZENLAVO inventory items to a cloud stocktake session (Stories 4.6a/b).
        /// Valid-location violations surface as
        /// <see cref="StocktakeUploadResult.Rejected"/> with the structured failure;
        /// other errors as <see cref="StocktakeUploadResult.Failed"/>.
        /// </summary>
        public async Task<StocktakeUploadResult> UploadStocktakeItemsAsync(
            string cloudSessionId,
            List<StocktakeMasterList> items,
            bool replaceAll,
            Dictionary<string, StocktakeMasterLocations> locationLookup)
        {
            var request = new StocktakeItemsUploadRequest
            {
                ReplaceAll = replaceAll,
                Items = items.Select(x =>
                {
                    // The lookup key is the trimmed location, with null treated as "". When
                    // nothing matches, masterLoc is null and both tier fields are sent as null.
                    // Key matching follows the dictionary's own comparer.
                    locationLookup.TryGetValue(x.Location?.Trim() ?? "", out var masterLoc);
                    // The package values are computed from the untrimmed item fields, except the
                    // product code, which is trimmed to match the ProdCode sent below.
                    var package = PackagePieceCalculator.Calculate(
                        x.ItemWidth,
                        x.ItemLength,
                        x.Unit,
                        x.ProdCode?.Trim(),
                        x.UnitConversion);
                    return new StocktakeItemDto
                    {
                        Location = x.Location?.Trim(),
                        LocationTier1 = masterLoc?.Level1,
                        LocationTier2 = masterLoc?.Level2,
                        Store = x.Store?.Trim(),
                        ProdCode = x.ProdCode?.Trim(),
                        RollItemNum = x.RollItemNum?.Trim(),
                        Unit = x.Unit?.Trim(),
                        Supplier = (x.Supplier ?? x.Manufacturer)?.Trim(),
                        Manufacturer = x.Manufacturer?.Trim(),
                        StyleDesc = x.StyleDesc?.Trim(),
                        Color = x.Color?.Trim(),
                        ExpectedQty = x.ExpectedQty,
                        GrossCost = x.GrossCost,
                        GrossValue = x.GrossValue,
                        InventorySeqNum = x.SeqNum ?? 0,
                        UnitConversion = x.UnitConversion,
                        ZenlavoAvail = x.QtyAvail,
                        ZenlavoResv = x.QtyResv,
                        Received = x.Received,
                        Used = x.Used,
                        Sidemark = x.Sidemark?.Trim(),
                        PoNum = x.PoNum?.Trim(),
                        RunLot = x.RunLot?.Trim(),
                        Comments = x.Comments?.Trim(),
                        ZenlavoPiecesPerPackage = package.Pieces,
                        PackageCheck = package.Check,
                        PackageNote = package.Note
                    };
                }).ToList()
            };

            var result = await SendAsync<object>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/items", JsonContent(request)));

            if (result.Success)
            {
                return StocktakeUploadResult.Ok();
            }

            // This code is matched exactly. Only this code produces Rejected; every other failure
            // becomes Failed.
            if (result.ErrorCode == "LOCATION_ENFORCEMENT_VIOLATION")
            {
                return StocktakeUploadResult.Rejected(
                    result.Message ?? "Count by Location rejected the upload: items are missing a valid location.",
                    DeserializeOrDefault<LocationEnforcementFailure>(result.AdditionalInfo)
                        ?? new LocationEnforcementFailure());
            }

            // 7.3c.1: surface a legible "<code>: <message>" instead of the bare code string.
            return result.ErrorCode != null
                ? StocktakeUploadResult.Failed(
                    StocktakeApiErrors.Describe(result.ErrorCode, result.Message, result.AdditionalInfo))
                : StocktakeUploadResult.Failed(result.Message ?? $"API returned {result.StatusCode}");
        }

        /// <summary>
        /// Get stocktake items for a cloud session
        /// </summary>
        public async Task<SessionItemsResponse?> GetSessionItemsAsync(string cloudSessionId)
        {
            var result = await SendAsync<SessionItemsResponse>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/items"));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Record items skipped during an Android scan (Story 5.6).
        /// </summary>
        public async Task<ApiResponse<RecordSkippedItemsResponse>?> RecordSkippedItemsAsync(
            string cloudSessionId,
            RecordSkippedItemsRequest request)
        {
            var result = await SendAsync<RecordSkippedItemsResponse>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/skipped-items", JsonContent(request)));

            // Any failure returns null, so the error code and message are not passed on to the
            // caller.
            return result.Success ? new ApiResponse<RecordSkippedItemsResponse> { Success = true, Data = result.Data } : null;
        }

        /// <summary>
        /// Get skipped items for a stocktake session
        /// </summary>
        public async Task<SkippedItemsResponse?> GetSkippedItemsAsync(string cloudSessionId)
        {
            var result = await SendAsync<SkippedItemsResponse>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/skipped-items"));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Add an item note via PUT /stocktake/items/{itemId}/note (Story 5.7; refined in 8.3d).
        /// </summary>
        public async Task<ItemNoteResult> AddItemNoteAsync(string itemId, string note)
        {
            var result = await SendAsync<ItemNoteUpdateData>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/items/{itemId}/note", JsonContent(new { note })));

            if (result.Success && result.Data != null)
            {
                return new ItemNoteResult { Success = true, Note = result.Data.Note, Notes = result.Data.Notes };
            }

            return new ItemNoteResult
            {
                Success = false,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.IsTransportFailure && result.StatusCode == null
                    ? $"Could not reach the cloud: {result.Message}"
                    : StocktakeApiErrors.Describe(result.ErrorCode, result.Message, result.AdditionalInfo)
            };
        }

        /// <summary>
        /// Submit administrative count for a stocktake item
        /// </summary>
        public async Task<ApiResponse<AdminCountResponse>?> SubmitAdminCountAsync(string sessionId, AdminCountRequest request)
        {
            var result = await SendAsync<AdminCountResponse>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{sessionId}/items/count", JsonContent(request)));

            return ToApiResponse(result, "Failed to submit admin count");
        }

        /// <summary>
        /// Flag stocktake items for re-count (AdHoc items will be physically removed)
        /// </summary>
        public async Task<ApiResponse<RecountFlagResponse>?> FlagItemsForRecountAsync(string cloudSessionId, List<string> itemIds)
        {
            var request = new RecountFlagRequest
            {
                ItemIds = itemIds
            };
            var result = await SendAsync<RecountFlagResponse>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/items/recount", JsonContent(request)));

            return ToApiResponse(result, "Failed to flag items for recount");
        }

        /// <summary>
        /// Converts a typed call result into the void-style <see cref="ApiResponse{T}"/> contract
        /// the admin screens consume: a transport failure with no HTTP response gets the
        /// transport context, while a received response keeps the server's real error
        /// (Story 7.3a/7.3c).
        /// </summary>
        private static ApiResponse<T>? ToApiResponse<T>(ApiCallResult<T> result, string transportContext) where T : class
        {
            // A success with no usable data is reported as a failure ("No response from server"),
            // so Success = true here always comes with non-null Data.
            if (result.Success && result.Data != null)
            {
                return new ApiResponse<T> { Success = true, Data = result.Data };
            }

            if (result.Success)
            {
                return new ApiResponse<T> { Success = false, Message = "No response from server" };
            }

            return new ApiResponse<T>
            {
                Success = false,
                ErrorCode = result.ErrorCode ?? string.Empty,
                AdditionalInfo = result.AdditionalInfo,
                // 7.3c.1: give a bare ErrorCode a legible "<code>: <message>".
                Message = result.IsTransportFailure && result.StatusCode == null
                    ? $"{transportContext}: {result.Message}"
                    : StocktakeApiErrors.Describe(result.ErrorCode, result.Message, result.AdditionalInfo)
            };
        }

        /// <summary>
        /// Get location completion statuses for a stocktake session
        /// </summary>
        public async Task<LocationStatusesResponse?> GetLocationStatusesAsync(string cloudSessionId)
        {
            var result = await SendAsync<LocationStatusesResponse>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/locations"));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Get users for location assignment
        /// </summary>
        public async Task<ApiResponse<List<StocktakeUserData>>?> GetStocktakeUsersAsync()
        {
            var result = await SendAsync<List<StocktakeUserData>>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/users"));
            return ToApiResponse(result, "Failed to load counters");
        }

        /// <summary>
        /// Get location assignments for a stocktake session
        /// </summary>
        public async Task<LocationAssignmentData?> GetLocationAssignmentsAsync(string sessionId)
        {
            var result = await SendAsync<LocationAssignmentData>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{sessionId}/locations/assign"));
            // A successful reply without data becomes an empty assignment set for this session.
            // Null is kept to mean the call failed.
            return result.Success ? result.Data ?? new LocationAssignmentData { SessionId = sessionId } : null;
        }

        /// <summary>
        /// Assign counting users to locations
        /// </summary>
        public async Task<ApiResponse<AssignLocationsResult>?> AssignLocationsAsync(string sessionId, AssignLocationsRequest request)
        {
            var result = await SendAsync<AssignLocationsResult>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{sessionId}/locations/assign", JsonContent(request)));

            return ToApiResponse(result, "Failed to assign locations");
        }

        /// <summary>
        /// Unassign counting users from locations (record preserved for audit)
        /// </summary>
        public async Task<ApiResponse<UnassignLocationsResult>?> UnassignLocationsAsync(string sessionId, UnassignLocationsRequest request)
        {
            // DeleteAsync cannot carry a body, so the DELETE is built by hand to send the unassign
            // request as JSON.
            var result = await SendAsync<UnassignLocationsResult>(() =>
    _httpClient.SendAsync(
            new HttpRequestMessage(HttpMethod.Delete, $"{_baseUrl}/stocktake/admin/stocktakes/{sessionId}/locations/assign")
            {
                Content = JsonContent(request)
            }));

            return ToApiResponse(result, "Failed to unassign locations");
        }

        /// <summary>
        /// Polls the stocktake session endpoint with an optional <c>since</c> parameter.
        /// Response is empty-delta (no "items" key) when nothing was modified after <c>since</c>.
        /// </summary>
        public async Task<PollResult> PollAsync(string cloudSessionId, DateTime? since = null)
        {
            var url = $"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/poll";
            if (since.HasValue)
            {
                // The "O" round-trip format keeps fractional seconds and the DateTime's kind or
                // offset. For example, a UTC value prints as 2024-…T…Z with seven fraction digits.
                url += $"?since={since.Value:O}";
            }

            var result = await SendAsync<PollResponse>(() => _httpClient.GetAsync(url));
            // A failure with no message and no response gives "HTTP " with nothing after it,
            // because StatusCode is null on that path.
            if (!result.Success)
            {
                return new PollResult
                {
                    Success = false,
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.Message ?? $"HTTP {result.StatusCode}"
                };
            }

            return new PollResult { Success = true, Data = result.Data };
        }

        /// <summary>
        /// Ask the cloud API for a presigned S3 upload target for the session's optional
        /// post-stocktake report package (Story 7.1). Returns null on error.
        /// </summary>
        public async Task<ReportPackageUploadTarget?> RequestReportPackageUploadUrlAsync(
            string cloudSessionId)
        {
            var result = await SendAsync<ReportPackageUploadTarget>(() =>
                _httpClient.PostAsync(
                    $"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/report-package/upload-url",
                    new StringContent("{}", Encoding.UTF8, "application/json")));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Fetch the session's report photos as presigned download URLs. See
        /// <see cref="ReportPackagePhotosResult"/> for the outcome semantics: not-settled (409)
        /// and unavailable (5xx/network) must not be treated as "this session has no photos".
        /// </summary>
        public async Task<ReportPackagePhotosResult> GetReportPackagePhotosAsync(string cloudSessionId)
        {
            var result = await SendAsync<ReportPackagePhotos>(() =>
                _httpClient.GetAsync(
                    $"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/report-package/photos"));

            if (result.Success && result.Data != null)
            {
                return ReportPackagePhotosResult.Loaded(result.Data);
            }

            // A 404 is read as a confirmed "no photos" and returns an empty Loaded result, not an
            // error.
            if (result.StatusCode == 404)
            {
                // The session genuinely has no photos — confirmed "none".
                return ReportPackagePhotosResult.Loaded(new ReportPackagePhotos());
            }

            // A 409 means the photos are not available yet. It must stay separate from both Loaded
            // and Unavailable.
            if (result.StatusCode == 409)
            {
                return ReportPackagePhotosResult.NotSettled;
            }

            // 401/5xx/transport failure: unknown — distinct from confirmed "none".
            AppLog.Warn(
                $"Stocktake: report photos unavailable for session {cloudSessionId} "
                + $"(status {result.StatusCode})");
            // Every other outcome, including 401, 5xx and a call with no response (null status),
            // is "unknown". The log then shows an empty status for the no-response case.
            return ReportPackagePhotosResult.Unavailable;
        }

        /// <summary>
        /// Ask the server whether the session's report package was uploaded, and if so get a
        /// fresh time-limited download URL (9.1.6 — the Status screen's Download Report menu item).
        /// Returns null when the package doesn't exist (404 REPORT_PACKAGE_NOT_FOUND);
        /// throws <see cref="HttpRequestException"/> on any other failure. Deliberately NOT routed
        /// through SendAsync: this check needs the 404 case to be distinguishable, and a transport
        /// failure must still throw rather than report a false "not ready".
        /// </summary>
        public async Task<ReportPackageInfo?> GetReportPackageInfoAsync(string cloudSessionId)
        {
            // This runs outside any try, so an unauthenticated user or a network error throws to
            // the caller instead of being folded into a result.
            EnsureAuthenticated();
            var response = await _httpClient.GetAsync(
                $"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/report-package");
            var body = await response.Content.ReadAsStringAsync();
            var result = ParseApiCallResult<ReportPackageInfo>(
                (int)response.StatusCode, response.IsSuccessStatusCode, body);
            if (result.Success)
            {
                return result.Data;
            }
            // A 404 alone is not enough. The envelope must also name this error code; any other
            // 404 throws like other failures.
            if (result.StatusCode == 404 && result.ErrorCode == "REPORT_PACKAGE_NOT_FOUND")
            {
                return null;
            }

            throw new HttpRequestException(
                $"Report package lookup failed with status {(int)response.StatusCode}: {Truncate(body)}");
        }

        // ---- Resolution Session Lock (Story 6.3) ----

        /// <summary>
        /// Acquires an exclusive resolution lock for the stocktake session.
        /// The returned result carries the lock data sent by the server.
        /// </summary>
        public async Task<ResolutionLockResult> RequestResolutionLockAsync(string cloudSessionId)
        {
            var lockRequest = new ResolutionLockRequest
            {
                UserName = _authService.CurrentUser.FullName,
                MachineName = System.Environment.MachineName
            };

            // The data is taken as a raw JsonElement so it can be mapped to the lock result
            // without losing the element. A default element is Undefined, so the mapping yields
            // null and a blank result is used.
            var result = await SendAsync<JsonElement>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolution-lock", JsonContent(lockRequest)));
            if (result.Success)
            {
                var lockResult = DeserializeOrDefault<ResolutionLockResult>(result.Data) ?? new ResolutionLockResult();
                // Success is set after the mapping so that a payload without a success flag still
                // reports success.
                lockResult.Success = true;
                return lockResult;
            }

            // On a conflict, the holder's details are read from AdditionalInfo first and from the
            // data element second. Either may be null.
            if (result.StatusCode == 409)
            {
                return new ResolutionLockResult
                {
                    Success = false,
                    ErrorMessage = "Lock is held by another workstation.",
                    // Story 7.3c: the untyped AdditionalInfo element maps onto the DTO,
                    // falling back to the envelope's data element
                    ConflictData = DeserializeOrDefault<ResolutionLockConflictData>(result.AdditionalInfo)
                        ?? DeserializeOrDefault<ResolutionLockConflictData>(result.Data)
                };
            }

            return new ResolutionLockResult
            {
                Success = false,
                ErrorMessage = result.StatusCode != null
                    ? $"Failed to acquire lock: {result.StatusCode}"
                    : result.Message ?? "Failed to acquire lock"
            };
        }

        /// <summary>
        /// Refreshes the stocktake session lock.
        /// If lockId is not provided, an empty lock ID is sent.
        /// </summary>
        public async Task<ResolutionLockResult> RefreshResolutionLockAsync(string cloudSessionId, string? lockId = null)
        {
            var result = await SendAsync<ResolutionLockResult>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolution-lock", JsonContent(new { lockId = lockId ?? string.Empty })));
            if (result.Success)
            {
                var lockResult = result.Data ?? new ResolutionLockResult();
                lockResult.Success = true;
                return lockResult;
            }

            return new ResolutionLockResult
            {
                Success = false,
                ErrorMessage = result.StatusCode != null
                    ? $"Failed to refresh lock: {result.StatusCode}"
                    : result.Message ?? "Failed to refresh lock"
            };
        }

        /// <summary>
        /// Releases the stocktake session lock. Requires the lockId returned from RequestResolutionLockAsync.
        /// </summary>
        public async Task<bool> ReleaseResolutionLockAsync(string cloudSessionId, string lockId)
        {
            var result = await SendAsync<object>(() =>
                _httpClient.DeleteAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolution-lock" +
                    $"?lockId={Uri.EscapeDataString(lockId)}"));
            // Release is judged by the 2xx status alone, not by Success. A 2xx with an unreadable
            // body still counts as released, and a call that got no response counts as not
            // released.
            return result.StatusCode is >= 200 and < 300;
        }

        /// <summary>
        /// Gets the current lock status for the stocktake session.
        /// </summary>
        public async Task<ResolutionLockStatus?> GetResolutionLockStatusAsync(string cloudSessionId)
        {
            var result = await SendAsync<ResolutionLockStatus>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolution-lock"));
            if (!result.Success)
            {
                // Any failure, including not reaching the server, is reported as "not locked",
                // which is the same as a real unlocked status.
                return new ResolutionLockStatus { IsLocked = false };
            }

            return result.Data ?? new ResolutionLockStatus { IsLocked = false };
        }

        // ---- Resolution Management ----

        /// <summary>
        /// Lists resolutions for a stocktake session.
        /// Returns null on error.
        /// </summary>
        /// <param name="cloudSessionId">The stocktake session ID</param>
        /// <param name="showSubmitted">If true, returns all resolutions including already submitted ones</param>
        /// <param name="includeNotProcessed">If true, returns all resolutions including not processed ones</param>
        public async Task<ResolutionsResponse?> GetResolutionsAsync(
            string cloudSessionId,
            bool showSubmitted = false,
            bool includeNotProcessed = false)
        {
            var url = $"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolutions";
            if (showSubmitted)
            {
                // includeNotProcessed is sent only together with showSubmitted. On its own it has
                // no effect on the URL.
                url += includeNotProcessed
                    ? "?showSubmitted=true&includeNotProcessed=true"
                    : "?showSubmitted=true";
            }

            var result = await SendAsync<ResolutionsResponse>(() => _httpClient.GetAsync(url));
            return result.Success ? result.Data : null;
        }

        /// <summary>
        /// Updates a resolution's processing settings.
        /// Returns a result with success status and error details if failed.
        /// </summary>
        public async Task<UpdateResolutionResult> UpdateResolutionAsync(
            string cloudSessionId,
            string resolutionId,
            UpdateResolutionRequest request)
        {
            var result = await SendAsync<ResolutionData>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolutions/{resolutionId}", JsonContent(request)));
            if (!result.Success)
            {
                return new UpdateResolutionResult
                {
                    Success = false,
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.Message,
                    StatusCode = result.StatusCode
                };
            }

            return new UpdateResolutionResult { Success = true, Data = result.Data };
        }

        /// <summary>
        /// Processes a resolution - applies the count to the cloud inventory.
        /// Returns a result indicating success or failure with error details.
        /// </summary>
        /// <param name="cloudSessionId">The stocktake session ID</param>
        /// <param name="resolutionId">The resolution ID to process</param>
        /// <param name="autoAssignRollNumber">If true, allows auto-assigning a roll number when creating new inventory</param>
        /// <param name="force">If true, allows processing even when dagITM quantities were updated after the count</param>
        public async Task<ProcessResolutionResult> ProcessResolutionAsync(
            string cloudSessionId,
            string resolutionId,
            bool autoAssignRollNumber = false,
            bool force = false)
        {
            var request = new ProcessResolutionRequest
            {
                AutoAssignRollNumber = autoAssignRollNumber,
                Force = force
            };
            var result = await SendAsync<ProcessResolutionResponse>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/resolutions/{resolutionId}/process", JsonContent(request)));

            if (result.Success)
            {
                AppLog.Info($"Resolution {resolutionId} processed for session {cloudSessionId} " +
                    $"(autoAssignRollNumber: {autoAssignRollNumber}, force: {force})");
                return new ProcessResolutionResult { Success = true, Data = result.Data };
            }

            // This is logged for every failure. ErrorCode is blank when the server sent none.
            AppLog.Error($"Resolution {resolutionId} failed for session {cloudSessionId} " +
                $"({result.ErrorCode}): {result.Message}");
            return new ProcessResolutionResult
            {
                Success = false,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.IsTransportFailure && result.StatusCode == null
                    ? "Could not reach the management API: " + result.Message
                    : result.Message ?? $"Request failed with status {result.StatusCode}"
            };
        }

        // ---- ZENLAVO Product Lookup (Story 6.25b) ----

        public Task<ApiCallResult<List<ZenlavoProductRecord>>> SearchProductsAsync(string searchText) =>
            SendAsync<List<ZenlavoProductRecord>>(() => _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/products/search", JsonContent(new { searchText })));

        public Task<ApiCallResult<ZenlavoProductRecord>> GetProductAsync(int seqNum) =>
            SendAsync<ZenlavoProductRecord>(() => _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/products/{seqNum}"));

        public Task<ApiCallResult<ZenlavoProductRecord>> GetProductByColorAsync(int priceListSeqNum, int colorSeqNum) =>
            SendAsync<ZenlavoProductRecord>(() => _httpClient.GetAsync(
                $"{_baseUrl}/stocktake/admin/products/by-color?priceListSeqNum={priceListSeqNum}&colorSeqNum={colorSeqNum}"));

        public Task<ApiCallResult<object>> SetInventoryLocationAsync(string productCode, int seqNum, string location) =>
            SendAsync<object>(() => _httpClient.PostAsync(
                $"{_baseUrl}/stocktake/admin/inventory/set-location",
                JsonContent(new SetInventoryLocationRequest { ProductCode = productCode, SeqNum = seqNum, Location = location })));

        /// <summary>
        /// Re-pulls master locations and stocktake org settings from ZENLAVO (Story 8.6).
        /// </summary>
        public Task<ApiCallResult<PushLocationsResponse>> PushLocationsAsync(string sessionId) =>
            SendAsync<PushLocationsResponse>(() => _httpClient.PostAsync(
                $"{_baseUrl}/stocktake/admin/stocktakes/{Uri.EscapeDataString(sessionId)}/push-locations", null));

        // ---- Stocktake Lifecycle ----

        /// <summary>
        /// Get ZENLAVO journal attachment-step status for a cloud session (Story 5.5d).
        /// Pass a cancellation token to bound the admin UI's status poll.
        /// </summary>
        public Task<ApiCallResult<ZenlavoAttachmentStatus>> GetZenlavoAttachmentStatusAsync(
            string sessionId,
            CancellationToken ct = default) =>
            SendAsync<ZenlavoAttachmentStatus>(() => _httpClient.GetAsync(
                $"{_baseUrl}/stocktake/admin/stocktakes/{Uri.EscapeDataString(sessionId)}/zenlavo-attachments",
                ct));

        /// <summary>
        /// Retry the failed ZENLAVO journal attachment step (Story 5.5d).
        /// </summary>
        public Task<ApiCallResult<ZenlavoAttachmentStatus>> RetryZenlavoAttachmentsAsync(string sessionId) =>
            SendAsync<ZenlavoAttachmentStatus>(() => _httpClient.PostAsync(
                $"{_baseUrl}/stocktake/admin/stocktakes/{Uri.EscapeDataString(sessionId)}/zenlavo-attachments/retry", null));

        /// <summary>
        /// The authenticated tenant's finalized-journal cutoff (GET .../journal-closed-date, 10.2b).
        /// Null means the tenant has no cutoff configured (or the probe failed).
        /// </summary>
        public async Task<DateOnly?> GetJournalClosedDateAsync(
            string sessionId,
            CancellationToken ct = default)
        {
            var result = await SendAsync<JournalClosedDateResponse>(() => _httpClient.GetAsync(
                $"{_baseUrl}/stocktake/admin/stocktakes/{Uri.EscapeDataString(sessionId)}/journal-closed-date",
                ct));
            // Null covers both "no cutoff configured" and any failed call. Callers cannot tell
            // these apart.
            return result.Success ? result.Data?.ClosedThrough : null;
        }

        /// <summary>
        /// Create a new cloud stocktake session
        /// </summary>
        public async Task<CloudSessionResult> CreateSessionAsync(CreateStocktakeRequest request)
        {
            var result = await SendAsync<CloudSessionResult>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes", JsonContent(request)));
            if (result.Success)
            {
                // A 2xx reply without a session ID is turned into a failure, so a successful
                // result always carries a non-empty SessionId.
                if (result.Data == null || string.IsNullOrEmpty(result.Data.SessionId))
                {
                    return new CloudSessionResult { Success = false, ErrorMessage = "Cloud API did not return a session ID" };
                }
                // Success is set on the deserialized object itself, because the server's data may
                // not include that flag.
                result.Data.Success = true;
                return result.Data;
            }

            if (result.ErrorCode == "LOCATION_ENFORCEMENT_VIOLATION")
            {
                return new CloudSessionResult
                {
                    Success = false,
                    ErrorMessage = result.Message
                        ?? "Count by Location rejected the stocktake: items are missing a valid location.",
                    EnforcementFailure = DeserializeOrDefault<LocationEnforcementFailure>(result.AdditionalInfo)
                        ?? new LocationEnforcementFailure()
                };
            }

            return new CloudSessionResult
            {
                Success = false,
                ErrorCode = result.ErrorCode,
                RawMessage = result.Message,
                AdditionalInfo = result.AdditionalInfo,
                // 7.3c.1: give a bare ErrorCode a legible message via Describe().
                ErrorMessage = result.ErrorCode != null
                    ? StocktakeApiErrors.Describe(result.ErrorCode, result.Message, result.AdditionalInfo)
                    : result.Message ?? $"API returned {result.StatusCode}"
            };
        }

        /// <summary>
        /// Update stocktake session status
        /// </summary>
        public async Task<SessionStatusResult> UpdateSessionStatusAsync(string cloudSessionId, string status)
        {
            var result = await SendAsync<LifecycleStatusData>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/status", JsonContent(new { status })));
            return ToSessionStatusResult(result);
        }

        /// <summary>
        /// Sends a status transition with an arbitrary payload (7.3c.1). Returns
        /// success/failure only - callers already hold the local session.
        /// </summary>
        public async Task<bool> UpdateSessionStatusWithPayloadAsync(string cloudSessionId, object payload)
        {
            var result = await SendAsync<object>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/status", JsonContent(payload)));
            // As with lock release, only the HTTP status decides the outcome. A 2xx with an
            // unreadable body is still true.
            return result.StatusCode is >= 200 and < 300;
        }

        /// <summary>
        /// Update stocktake session configuration (edit draft or in-progress session)
        /// </summary>
        public async Task<SessionStatusResult> UpdateSessionConfigAsync(string cloudSessionId, UpdateStocktakeSessionRequest request)
        {
            var result = await SendAsync<LifecycleStatusData>(() =>
                _httpClient.PutAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}", JsonContent(request)));
            return ToSessionStatusResult(result);
        }

        /// <summary>
        /// Get stocktake sessions (optionally filtered by status).
        /// On error the result carries no data.
        /// </summary>
        public async Task<ApiCallResult<List<CloudStocktakeSession>>> GetSessionsAsync(params string[] statuses)
        {
            var url = $"{_baseUrl}/stocktake/admin/stocktakes";
            if (statuses.Length > 0)
            {
                // Each status becomes its own repeated parameter. For example,
                // ("Draft","InProgress") gives ?status=Draft&status=InProgress.
                var queryParams = string.Join("&", statuses.Select(s => $"status={Uri.EscapeDataString(s)}"));
                url = $"{url}?{queryParams}";
            }

            var result = await SendAsync<StocktakeSessionListResponse>(() => _httpClient.GetAsync(url));
            return new ApiCallResult<List<CloudStocktakeSession>>
            {
                Success = result.Success,
                StatusCode = result.StatusCode,
                Data = result.Success ? result.Data?.Stocktakes ?? new List<CloudStocktakeSession>() : null,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                AdditionalInfo = result.AdditionalInfo,
                IsTransportFailure = result.IsTransportFailure
            };
        }

        /// <summary>
        /// Get stocktakes currently in-progress for the tenant (Story 6.7).
        /// Returns a snapshot of each active stocktake with item counts.
        /// </summary>
        public Task<ApiCallResult<List<InProgressStocktake>>> GetInProgressStocktakesAsync() =>
            SendAsync<List<InProgressStocktake>>(() => _httpClient.GetAsync($"{_baseUrl}/stocktake/sessions/in-progress"));

        /// <summary>
        /// Get detailed information about a specific stocktake session.
        /// Returns null on error.
        /// </summary>
        public async Task<CloudStocktakeSession?> GetSessionDetailAsync(string sessionId)
        {
            var result = await SendAsync<CloudStocktakeSession>(() =>
                _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{sessionId}"));
            return result.Success ? result.Data : null;
        }

        private static SessionStatusResult ToSessionStatusResult(ApiCallResult<LifecycleStatusData> result)
        {
            // A 2xx counts as success even when the body could not be read. The range check also
            // guarantees StatusCode is non-null, so .Value is safe.
            if (result.StatusCode is >= 200 and < 300)
            {
                return new SessionStatusResult
                {
                    Success = true,
                    StatusCode = result.StatusCode.Value,
                    NewStatus = result.Data?.Status ?? string.Empty
                };
            }

            // Finalize's 409 carries "unaccountedItemIds" and Complete Review's carries
            // "unsettledItemIds" (Story 7.5). Read both and combine so an origin-blind caller
            // still sees every item the server named.
            var errorItemIds = new List<string>();
            var unaccounted = result.Data?.UnaccountedItemIds;
            if (unaccounted != null)
            {
                // Items from both lists are appended in order without removing duplicates. An id
                // named in both lists appears twice.
                errorItemIds.AddRange(unaccounted);
            }
            var unsettled = result.Data?.UnsettledItemIds;
            if (unsettled != null)
            {
                errorItemIds.AddRange(unsettled);
            }
            return new SessionStatusResult
            {
                Success = false,
                StatusCode = result.StatusCode ?? 0,
                ErrorMessage = result.Message ?? $"HTTP {result.StatusCode ?? 0}", // result.Message envelope-unwraps (7.3c)
                ErrorCode = result.ErrorCode,
                ApiMessage = result.ErrorCode != null ? result.Message : null,
                AdditionalInfo = result.AdditionalInfo,
                ErrorItemIds = errorItemIds // Empty unless this is one of those 409s
            };
        }

        /// <summary>
        /// Finalize a stocktake session (Story 4.7d leg: InProgress -> Final).
        /// </summary>
        public async Task<SessionStatusResult> FinalizeSessionAsync(string cloudSessionId)
        {
            var result = await SendAsync<LifecycleStatusData>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/finalize", null));
            return ToSessionStatusResult(result);
        }

        /// <summary>
        /// Complete a stocktake session's resolution process (Story 4.7d leg: Final -> Resolved).
        /// </summary>
        public async Task<SessionStatusResult> CompleteReviewAsync(string cloudSessionId)
        {
            var result = await SendAsync<LifecycleStatusData>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/complete-review", null));
            return ToSessionStatusResult(result);
        }

        // ---- Abort Stocktake Session (Story 4.5) ----

        public Task<ApiCallResult<AbortPreview>> GetAbortPreviewAsync(string cloudSessionId) =>
            SendAsync<AbortPreview>(() => _httpClient.GetAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/abort-preview"));

        /// <summary>
        /// Aborts a stocktake session (InProgress -> Aborted).
        /// Always surfaces the server's real error text instead of a bare status code (v6.7 8.3e).
        /// </summary>
        public async Task<AbortSessionResult> AbortSessionAsync(string cloudSessionId)
        {
            var result = await SendAsync<LifecycleStatusData>(() =>
                _httpClient.PostAsync($"{_baseUrl}/stocktake/admin/stocktakes/{cloudSessionId}/abort", null));
            if (result.Success)
            {
                return new AbortSessionResult
                {
                    Success = true,
                    StatusCode = result.StatusCode,
                    Status = result.Data?.Status ?? string.Empty,
                    CompletedAt = result.Data?.CompletedAt,
                    AbortedAt = result.Data?.AbortedAt
                };
            }

            // Story 7.3c.1: a blocked abort carries a "blockers" array — surface it as
            // structured data so the admin UI can render a legible dialog instead of one string.
            return new AbortSessionResult
            {
                Success = false,
                StatusCode = result.StatusCode,
                IsTransportFailure = result.IsTransportFailure,
                ErrorCode = result.ErrorCode,
                ErrorMessage = result.ErrorCode != null
                    ? StocktakeApiErrors.Describe(result.ErrorCode, result.Message, result.AdditionalInfo)
                    : result.Message ?? $"HTTP {result.StatusCode ?? 0}",
                Blockers = result.ErrorCode == "ABORT_BLOCKED"
                    ? ResolutionBlocker.ReadFrom(result.AdditionalInfo, "blockers")
                    : new List<ResolutionBlocker>()
            };
        }
    }
}
