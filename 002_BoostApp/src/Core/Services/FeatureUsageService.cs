using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Boost.App.Core;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Stocktake;

namespace Boost.App.Core.Services;

/// <summary>
/// Holds the user's place in the licensed features against the cloud API's concurrent-user limits:
/// entering a feature asks the server for a seat (or refreshes the one the user already holds),
/// leaving gives it back.
/// </summary>
public sealed class FeatureUsageService : IFeatureUsageService
{
    private const string EnterPath = "features.enter";
    private const string ExitPath = "features.exit";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authService;
    private readonly HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _enforcement = new(StringComparer.OrdinalIgnoreCase);

    public FeatureUsageService(HttpClient httpClient, IAuthenticationService authService)
    {
        _httpClient = httpClient;
        _authService = authService;
    }

    public string? CurrentFeature { get; private set; }

    public async Task<FeatureEnterResult> EnterFeatureAsync(string featureCode)
    {
        featureCode = TopLevel(featureCode);
        // A feature the user already holds a row for is updated in place rather than counted again.
        var request = new FeatureUsageRequest
        {
            CreateRecord = !_active.Contains(featureCode),
            SessionId = _authService.SessionId ?? 0,
            FeatureCode = featureCode,
        };
        ApiResponse<FeatureUsageResult>? reply;
        try
        {
            reply = await PostAsync<FeatureUsageResult>(EnterPath, request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new FeatureEnterResult
            {
                FeatureCode = featureCode,
                IsNetworkError = true,
                ErrorMessage = "The licence server could not be reached. Check the network connection and try again.",
            };
        }

        // A refusal carries the seat counts in its data, or only a message.
        var result = reply?.Data;
        if (result is not { Allowed: true } || reply is not { Success: true })
        {
            return new FeatureEnterResult
            {
                FeatureCode = featureCode,
                MaxUsers = result?.MaxUsers ?? 0,
                CurrentUsers = result?.CurrentUsers ?? 0,
                ErrorMessage = result?.Message is { Length: > 0 } message ? message
                    : reply?.Message is { Length: > 0 } replyMessage ? replyMessage
                    : "This feature cannot be opened now.",
            };
        }

        _active.Add(featureCode);
        CurrentFeature = featureCode;
        if (result.EnforcementType.Length > 0) _enforcement[featureCode] = result.EnforcementType;
        return new FeatureEnterResult { Allowed = true, FeatureCode = featureCode, MaxUsers = result.MaxUsers, CurrentUsers = result.CurrentUsers };
    }

    public async Task ExitFeatureAsync(string featureCode)
    {
        featureCode = TopLevel(featureCode);
        if (!_active.Remove(featureCode)) return;
        if (string.Equals(CurrentFeature, featureCode, StringComparison.OrdinalIgnoreCase)) CurrentFeature = null;
        await TryExitAsync(featureCode);
    }

    public async Task ExitAllFeaturesAsync()
    {
        var features = _active.ToList();
        Clear();
        foreach (var featureCode in features)
            await TryExitAsync(featureCode);
    }

    public string GetEnforcementType(string featureCode) => _enforcement.GetValueOrDefault(TopLevel(featureCode))!;

    public void UpdateEnforcement(List<FeatureEnforcementInfo> enforcement)
    {
        _enforcement.Clear();
        foreach (var info in enforcement)
            _enforcement[info.FeatureCode] = info.EnforcementType;
    }

    public void Clear()
    {
        _active.Clear();
        CurrentFeature = null;
    }

    /// <summary>The top-level feature whose seats are counted: a report's code resolves to its module.</summary>
    private static string TopLevel(string featureCode) => BoostFeatures.ResolveAccessEntry(featureCode)?.Feature ?? featureCode;

    /// <summary>A seat that cannot be given back expires on the server with the session.</summary>
    private async Task TryExitAsync(string featureCode)
    {
        try
        {
            await PostAsync<object>(ExitPath, new FeatureUsageRequest { SessionId = _authService.SessionId ?? 0, FeatureCode = featureCode });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
        }
    }

    private async Task<ApiResponse<T>?> PostAsync<T>(string path, FeatureUsageRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{_authService.ApiBaseUrl}/{path}", request, JsonOptions);
        return await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
    }
}
