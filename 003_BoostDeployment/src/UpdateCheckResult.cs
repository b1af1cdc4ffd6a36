namespace Boost.Deployment;

/// <summary>One file of a release or runtime manifest: its path under the download base URL.</summary>
public sealed class ManifestEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>The wire shape of the <c>check.json</c> reply's <c>data</c>.</summary>
public sealed class UpdateCheckDto
{
    public bool UpdateAvailable { get; set; }
    public string? LatestVersion { get; set; }
    public string? MinimumVersion { get; set; }
    public string? RequiredRuntimeVersion { get; set; }
    public string? DownloadBaseUrl { get; set; }
    public List<ManifestEntry>? Manifest { get; set; }
    public string? RuntimeDownloadBaseUrl { get; set; }
    public List<ManifestEntry>? RuntimeManifest { get; set; }
}

/// <summary>A successful update check, as <see cref="UpdateApiClient"/> hands it to the launcher.</summary>
public sealed class UpdateCheckResult
{
    public bool UpdateAvailable { get; set; }
    public string? LatestVersion { get; set; }
    public string? MinimumVersion { get; set; }
    public string? RequiredRuntimeVersion { get; set; }
    public string DownloadBaseUrl { get; set; } = string.Empty;
    public List<ManifestEntry> Manifest { get; set; } = new();
    public string? RuntimeDownloadBaseUrl { get; set; }
    public List<ManifestEntry>? RuntimeManifest { get; set; }
}
