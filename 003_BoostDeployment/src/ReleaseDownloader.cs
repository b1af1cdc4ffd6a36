using System.Security.Cryptography;

namespace Boost.Deployment;

/// <summary>
/// Downloads the files a manifest lists from its base URL into a directory and verifies each one's
/// size and SHA-256. Shared by the layout transition and the launcher.
/// </summary>
public static class ReleaseDownloader
{
    /// <summary>
    /// Downloads the version <paramref name="check"/> names into a staging directory and promotes it.
    /// True when the version stands complete in the store afterwards (promoted here or by another process).
    /// </summary>
    public static async Task<bool> DownloadAndPromoteAsync(
        VersionStore store, HttpClient http, UpdateCheckResult check, IDeployLog log, Action<string>? onProgress = null, CancellationToken ct = default)
    {
        var version = check.LatestVersion!;
        Directory.CreateDirectory(store.AppRoot);
        var staging = store.CreateStagingDirectory(version);
        if (!await DownloadAsync(http, check.DownloadBaseUrl, check.Manifest, staging, log, onProgress, ct))
        {
            Directory.Delete(staging, recursive: true);
            return false;
        }
        onProgress?.Invoke("Installing update...");
        // A lost race means another process promoted the same version first; its copy stands.
        if (!store.TryPromote(staging, version, check.RequiredRuntimeVersion ?? string.Empty))
            log.Warn($"Version {version} was promoted by another process.");
        return true;
    }

    /// <summary>True when every file arrived and matched; false on the first failed or mismatched file.</summary>
    public static async Task<bool> DownloadAsync(
        HttpClient http, string baseUrl, IReadOnlyList<ManifestEntry> manifest, string targetDir,
        IDeployLog log, Action<string>? onProgress = null, CancellationToken ct = default)
    {
        for (var i = 0; i < manifest.Count; i++)
        {
            var entry = manifest[i];
            onProgress?.Invoke($"Downloading update ({i + 1} of {manifest.Count})...");
            var target = Path.Combine(targetDir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                using var response = await http.GetAsync($"{baseUrl.TrimEnd('/')}/{entry.Path.TrimStart('/')}", ct);
                response.EnsureSuccessStatusCode();
                await using (var file = File.Create(target))
                    await response.Content.CopyToAsync(file, ct);
            }
            // A timeout or a connection dropped mid-file fails the download like a refused request.
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                log.Error($"Download of {entry.Path} failed: {ex.Message}");
                return false;
            }

            await using var written = File.OpenRead(target);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(written, ct));
            if (written.Length != entry.Size || !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                log.Error($"Verification of {entry.Path} failed: expected {entry.Size} bytes {entry.Sha256}, got {written.Length} bytes {hash}.");
                return false;
            }
        }
        return true;
    }
}
