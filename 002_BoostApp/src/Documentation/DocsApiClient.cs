/*
 * Sends one GET to the configured API base plus docs.latest and turns the reply into a
 * DocsBundleInfo. It returns null when there is no base URL, the status is not a success, the
 * envelope reports failure, the version or download URL is empty, or a network, JSON or
 * cancellation error occurs. Callers therefore read null as "cannot tell", not as an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Boost.App.Stocktake;

namespace Boost.App.Documentation;

/// <summary>Asks the cloud API's <c>docs.latest</c> endpoint which documentation bundle is current.</summary>
public sealed class DocsApiClient : IDocsApiClient
{
    private const string LatestPath = "docs.latest";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string? _apiBaseUrl;
    private readonly Func<string?> _token;

    public DocsApiClient(HttpClient httpClient, string? apiBaseUrl, Func<string?> token)
    {
        _httpClient = httpClient;
        // Trimming trailing slashes keeps exactly one slash before docs.latest, so a base ending
        // in "/api/" still yields "/api/docs.latest".
        _apiBaseUrl = apiBaseUrl?.TrimEnd('/');
        _token = token;
    }

    public async Task<DocsBundleInfo?> GetLatestAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_apiBaseUrl)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/{LatestPath}");
        // The token is read on every call, so a sign-in after construction is picked up. A null or
        // empty token sends no Authorization header.
        if (_token() is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) return null;
            var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<DocsBundleInfo>>(JsonOptions, ct);
            return envelope is { Success: true, Data: { Version.Length: > 0, DownloadUrl.Length: > 0 } info } ? info : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return null;
        }
    }
}
