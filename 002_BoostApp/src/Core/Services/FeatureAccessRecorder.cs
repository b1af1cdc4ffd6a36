/*
 * Collects feature and sub-feature opens in two lock-guarded lists and posts them together when
 * FlushAsync runs. RecordOpen buffers rows, and MarkClosed stamps a close time on every
 * sub-feature row still open. FlushAsync sends a snapshot and then removes only the snapshotted
 * rows, so opens recorded while the request is in flight stay for the next flush. A refused post,
 * or one that fails with a network error or cancellation, leaves the buffer untouched. Clear drops
 * the buffer without sending it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Boost.App.Core.Interfaces;

namespace Boost.App.Core.Services;

/// <summary>
/// Buffers the features and sub-features the user opens (codes resolved with
/// <see cref="BoostFeatures.ResolveAccessEntry"/>) and sends them in one batch to the cloud API's
/// <c>features.access</c> endpoint. Sub-features still open when the feature window closes are
/// marked closed then.
/// </summary>
public sealed class FeatureAccessRecorder : IFeatureAccessRecorder
{
    private const string AccessPath = "features.access";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authService;
    private readonly object _lock = new();
    private readonly List<FeatureOpen> _features = new();
    private readonly List<SubFeatureOpen> _subFeatures = new();

    public FeatureAccessRecorder(HttpClient httpClient, IAuthenticationService authService)
    {
        _httpClient = httpClient;
        _authService = authService;
    }

    public int PendingCount
    {
        // Counts rows of both kinds. A sub-feature open adds two rows when its feature had none
        // buffered: its own and its feature's.
        get { lock (_lock) return _features.Count + _subFeatures.Count; }
    }

    public void RecordOpen(string code)
    {
        // A code that does not resolve is ignored. One that resolves to a plain feature always
        // adds a new feature row, even when one is already buffered.
        if (BoostFeatures.ResolveAccessEntry(code) is not var (feature, subFeature)) return;
        if (subFeature is null) AddFeature(feature);
        else RecordOpen(feature, subFeature);
    }

    public void RecordOpen(string featureCode, string subFeatureCode)
    {
        lock (_lock)
        {
            // The feature's own session row carries the sub-feature's breakdown.
            if (!_features.Any(f => f.FeatureCode == featureCode)) _features.Add(new FeatureOpen(featureCode, DateTime.UtcNow));
            // Each sub-feature open gets its own row, so opening the same one twice yields two
            // rows.
            _subFeatures.Add(new SubFeatureOpen(featureCode, subFeatureCode, DateTime.UtcNow));
        }
    }

    public void MarkClosed()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Rows closed earlier keep their first close time.
            foreach (var open in _subFeatures.Where(s => s.ClosedAt is null))
                open.ClosedAt = now;
        }
    }

    public async Task FlushAsync()
    {
        FeatureOpen[] features;
        SubFeatureOpen[] subFeatures;
        lock (_lock)
        {
            // When nothing is buffered, no request is made.
            if (_features.Count == 0 && _subFeatures.Count == 0) return;
            features = _features.ToArray();
            subFeatures = _subFeatures.ToArray();
        }

        try
        {
            // A missing session id is sent as 0.
            using var response = await _httpClient.PostAsJsonAsync($"{_authService.ApiBaseUrl}/{AccessPath}",
                new { sessionId = _authService.SessionId ?? 0, features, subFeatures }, JsonOptions);
            // A non-success status keeps the rows for the next flush.
            if (!response.IsSuccessStatusCode) return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Kept for the next flush.
            return;
        }

        lock (_lock)
        {
            // FeatureOpen is a record, so rows match by value (code and time). SubFeatureOpen is a
            // class, so only the exact snapshotted instances are removed, including any that
            // MarkClosed changed meanwhile.
            _features.RemoveAll(features.Contains);
            _subFeatures.RemoveAll(subFeatures.Contains);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _features.Clear();
            _subFeatures.Clear();
        }
    }

    private void AddFeature(string featureCode)
    {
        lock (_lock) _features.Add(new FeatureOpen(featureCode, DateTime.UtcNow));
    }

    private sealed record FeatureOpen(string FeatureCode, DateTime OpenedAt);

    private sealed class SubFeatureOpen(string featureCode, string subFeatureCode, DateTime openedAt)
    {
        public string FeatureCode { get; } = featureCode;
        public string SubFeatureCode { get; } = subFeatureCode;
        public DateTime OpenedAt { get; } = openedAt;
        public DateTime? ClosedAt { get; set; }
    }
}
