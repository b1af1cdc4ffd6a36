/*
 * Loads organization-wide reference lists (stores, job types, product codes, suppliers and
 * adjustment types) from the Cloud API. Each public getter passes an endpoint path and a display
 * label to one generic helper. That helper checks sign-in, POSTs the current organization's id as
 * JSON, and unwraps the ApiResponse envelope. Apart from the sign-in check, no failure reaches the
 * caller: every load ends in a list, empty when it fails. Stores are further narrowed to the ones
 * the signed-in user may use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Stocktake;
using Boost.App.UI.Windows;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Implements organization-scoped API calls to the Cloud API.
    /// Retrieves allowed stores, job types, and other org-scoped reference data.
    /// </summary>
    public class OrganizationApiClient : IOrganizationApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IAuthenticationService _authService;
        private readonly string _baseUrl;

        /// <summary>
        /// Shared by request serialization and response reading; case-insensitive matching lets the
        /// response's property names bind whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public OrganizationApiClient(HttpClient httpClient, IAuthenticationService authService)
        {
            _httpClient = httpClient;
            _authService = authService;
            // The base URL is read once here, so a later change to ApiBaseUrl is not seen by this
            // instance.
            _baseUrl = _authService.ApiBaseUrl;
        }

        public async Task<List<StoreInfo>> GetStoresAsync()
        {
            var all = await GetOrgListAsync<StoreInfo>("organizations.stores", "stores");
            // Keep only the stores the signed-in user is allowed to use.
            var allowedStoreIds = _authService.StoreIds;
            // A store is kept only when its StoreCode appears in the user's StoreIds, so stores
            // missing from that set are dropped.
            return all.Where(s => allowedStoreIds.Contains(s.StoreCode)).ToList();
        }

        public Task<List<JobTypeInfo>> GetJobTypesAsync()
            => GetOrgListAsync<JobTypeInfo>("organizations.jobtypes", "job types");

        public Task<List<ProductCodeInfo>> GetProductCodesAsync()
            => GetOrgListAsync<ProductCodeInfo>("organizations.prodcodes", "product codes");

        public Task<List<SupplierInfo>> GetSuppliersAsync()
            => GetOrgListAsync<SupplierInfo>("organizations.suppliers", "suppliers");

        public Task<List<AdjustmentTypeInfo>> GetAdjustmentTypesAsync()
            => GetOrgListAsync<AdjustmentTypeInfo>("organizations.adjustmenttypes", "adjustment types");

        /// <summary>
        /// POSTs { "organizationId": N } to the given endpoint and returns
        /// the List data. A 401 returns empty quietly; any other failure shows
        /// an error dialog and returns empty.
        /// </summary>
        private async Task<List<T>> GetOrgListAsync<T>(string endpoint, string label)
        {
            // Runs outside the try block, so an unauthenticated call throws to the caller instead
            // of showing a dialog.
            EnsureAuthenticated();

            // With no current organization the request carries organizationId 0.
            var request = new { organizationId = _authService.CurrentOrganization?.Id ?? 0 };
            var content = new StringContent(
                JsonSerializer.Serialize(request, JsonOptions),
                Encoding.UTF8,
                "application/json");

            // The catch covers network errors and malformed response JSON alike; each shows a
            // dialog and returns an empty list.
            try
            {
                var response = await _httpClient.PostAsync($"{_baseUrl}/{endpoint}", content);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The SessionExpiryHandler already handled the expired
                    // session; list loads quietly no-op.
                    return new List<T>();
                }

                if (!response.IsSuccessStatusCode)
                {
                    BoostMessageBox.Show(
                        $"Failed to load {label}. Server returned: {response.StatusCode}",
                        "API Error",
                        BoostMessageBoxType.Error);
                    return new List<T>();
                }

                var result = await response.Content.ReadFromJsonAsync<ApiResponse<List<T>>>(JsonOptions);

                // A null envelope, Success false, or null Data all give an empty list, so callers
                // never receive null.
                return result?.Success == true ? result.Data ?? new List<T>() : new List<T>();
            }
            catch (System.Exception ex)
            {
                BoostMessageBox.Show($"Error loading {label}: {ex.Message}", "API Error", BoostMessageBoxType.Error);
                return new List<T>();
            }
        }

        private void EnsureAuthenticated()
        {
            if (!_authService.IsAuthenticated)
            {
                throw new InvalidOperationException("User must be authenticated to access the Cloud API.");
            }
        }
    }
}
