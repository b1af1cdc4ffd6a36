using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Boost.App.Documentation;

/// <summary>
/// The documentation bundles on disk: each unpacked into its own folder under <c>bundles/</c>, with the
/// file <c>current</c> naming the one in use. A new bundle is downloaded, checked against its SHA-256
/// and its <c>docs.yml</c>, unpacked beside the current one and then swapped in; the bundle it
/// replaces stays until the next swap, in case an open window still reads it.
/// </summary>
public sealed class DocsCache
{
    private const string PointerFileName = "current";
    private const string BundlesFolderName = "bundles";
    private const string InfoFileName = ".bundle.json";
    private const string ManifestFileName = "docs.yml";

    private readonly string _rootDir;
    private readonly IDocsApiClient _apiClient;
    private readonly HttpClient _downloadClient;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public DocsCache(string rootDir, IDocsApiClient apiClient, HttpClient downloadClient)
    {
        _rootDir = rootDir;
        _apiClient = apiClient;
        _downloadClient = downloadClient;
    }

    /// <summary>The folder of the bundle in use, or null when there is none.</summary>
    public string? CurrentBundlePath
    {
        get
        {
            try
            {
                var pointer = Path.Combine(_rootDir, PointerFileName);
                if (!File.Exists(pointer)) return null;
                var name = File.ReadAllText(pointer).Trim();
                var path = Path.Combine(_rootDir, BundlesFolderName, name);
                return name.Length > 0 && Path.GetFileName(name) == name && Directory.Exists(path) ? path : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>Fetches the latest bundle when it differs from the one in use.</summary>
    public async Task<DocsRefreshResult> RefreshAsync(CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            var latest = await _apiClient.GetLatestAsync(ct);
            if (latest is null) return DocsRefreshResult.Unavailable;
            if (CurrentBundlePath is { } current && ReadInfo(current) == latest) return DocsRefreshResult.UpToDate;

            var bundles = Path.Combine(_rootDir, BundlesFolderName);
            Directory.CreateDirectory(bundles);
            var staging = Path.Combine(bundles, ".staging-" + Guid.NewGuid().ToString("N"));
            try
            {
                var zip = await _downloadClient.GetByteArrayAsync(latest.DownloadUrl, ct);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(zip)), latest.Sha256, StringComparison.OrdinalIgnoreCase))
                    return DocsRefreshResult.Unavailable;

                using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    archive.ExtractToDirectory(staging);
                if (!File.Exists(Path.Combine(staging, ManifestFileName)))
                    return DocsRefreshResult.Unavailable;
                File.WriteAllText(Path.Combine(staging, InfoFileName), JsonSerializer.Serialize(latest));

                var name = FolderName(latest);
                var target = Path.Combine(bundles, name);
                if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
                Directory.Move(staging, target);
                Swap(name);
                return DocsRefreshResult.Updated;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                return DocsRefreshResult.Unavailable;
            }
            finally
            {
                TryDelete(staging);
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Stops using <paramref name="bundlePath"/> when it is still the current bundle (its content
    /// would not load), so the next check downloads again. False when another bundle is current.
    /// </summary>
    public async Task<bool> InvalidateCurrentAsync(string bundlePath, CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            if (!string.Equals(CurrentBundlePath, bundlePath, StringComparison.OrdinalIgnoreCase)) return false;
            File.Delete(Path.Combine(_rootDir, PointerFileName));
            TryDelete(bundlePath);
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Swap(string name)
    {
        var previous = CurrentBundlePath;
        var pointer = Path.Combine(_rootDir, PointerFileName);
        var temp = pointer + ".tmp";
        File.WriteAllText(temp, name);
        File.Move(temp, pointer, overwrite: true);

        // Everything but the new bundle and the one it replaced goes.
        foreach (var dir in Directory.GetDirectories(Path.Combine(_rootDir, BundlesFolderName)))
        {
            if (Path.GetFileName(dir) != name && !string.Equals(dir, previous, StringComparison.OrdinalIgnoreCase))
                TryDelete(dir);
        }
    }

    private static DocsBundleInfo? ReadInfo(string bundlePath)
    {
        try
        {
            return JsonSerializer.Deserialize<DocsBundleInfo>(File.ReadAllText(Path.Combine(bundlePath, InfoFileName)));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static string FolderName(DocsBundleInfo info)
    {
        var safeVersion = string.Concat(info.Version.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '_'));
        return $"{safeVersion}-{info.Sha256[..Math.Min(8, info.Sha256.Length)].ToLowerInvariant()}";
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
