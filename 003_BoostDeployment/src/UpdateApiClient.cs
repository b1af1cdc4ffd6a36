using System.Net.Http.Json;
using System.Text.Json;

namespace Boost.Deployment;

/// <summary>The <c>check.json</c> request body (spec §6.1). Named so the source-generated context maps it.</summary>
public sealed class UpdateCheckRequest
{
    public string ApplicationCode { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
}

/// <summary>
/// POSTs the check body to a <c>check.json</c> endpoint (engine-neutral <see cref="HttpClient"/>).
/// Returns the parsed <see cref="UpdateCheckResult"/>, or <c>null</c> when the check fails, the
/// envelope is unsuccessful, or the data is absent — failure is <i>advisory</i>: the caller simply
/// launches the existing local version instead. Only the two <c>check.json</c> wire fields are sent —
/// <c>{applicationCode,currentVersion}</c>, nothing else (spec §6.1); the request is serialized
/// through <see cref="DeploymentJsonContext"/>, not a bespoke serializer instance.
/// </summary>
public sealed class UpdateApiClient
{
    private readonly HttpClient _client;
    public UpdateApiClient(HttpClient client) => _client = client;

    public async Task<UpdateCheckResult?> CheckAsync(
        string checkUrl, string applicationCode, string currentVersion, CancellationToken ct = default)
    {
        try
        {
            var body = new UpdateCheckRequest { ApplicationCode = applicationCode, CurrentVersion = currentVersion };
            // The request goes through the generated context, so only the two request properties
            // are written to the body.
            using var response = await _client.PostAsJsonAsync(checkUrl, body, DeploymentJsonContext.Default.UpdateCheckRequest, ct);
            // A non-success status throws here and lands in the catch below, so it reads as "no
            // update information" rather than an error.
            response.EnsureSuccessStatusCode();
            var envelope = JsonSerializer.Deserialize(await response.Content.ReadAsStringAsync(ct), DeploymentJsonContext.Default.ApiEnvelopeUpdateCheckDto);
            var data = envelope?.Data;
            // An envelope that parses but reports failure, or carries no data, is treated the same
            // as a network failure.
            if (envelope is not { Success: true } || data is null) return null;
            return new UpdateCheckResult
            {
                UpdateAvailable = data.UpdateAvailable,
                LatestVersion = data.LatestVersion,
                MinimumVersion = data.MinimumVersion,
                RequiredRuntimeVersion = data.RequiredRuntimeVersion,
                DownloadBaseUrl = data.DownloadBaseUrl ?? string.Empty,
                Manifest = data.Manifest ?? new(),
                RuntimeDownloadBaseUrl = data.RuntimeDownloadBaseUrl,
                RuntimeManifest = data.RuntimeManifest,
            };
        }
        catch (Exception)
        {
            // Advisory failure: the caller launches the existing local version.
            return null;
        }
    }
}
