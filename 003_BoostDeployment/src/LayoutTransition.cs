using System.Security.Cryptography;

namespace Boost.Deployment;

/// <summary>
/// Moves a flat install to the versioned layout: <c>&lt;root&gt;/app/&lt;version&gt;/</c> with its
/// <c>.complete</c> marker, the launcher as the root <c>Boost.exe</c>, and the <c>.layout-v2</c> marker.
/// </summary>
public sealed class LayoutTransition
{
    public const string MarkerFileName = ".layout-v2";
    public const string RootExeName = "Boost.exe";

    private readonly string _root;
    private readonly HttpClient _http;
    private readonly IDeployLog _log;

    public LayoutTransition(string root, HttpClient http, IDeployLog log)
    {
        _root = root;
        _http = http;
        _log = log;
    }

    /// <summary>What a process started from the flat layout does with the update check's answer.</summary>
    public static TransitionDecision Decide(bool markerExists, bool runningFromVersionStore, bool updatesEnabled, UpdateCheckResult? check)
    {
        // A transitioned root belongs to the launcher; a process inside the store never moves again.
        if (markerExists) return TransitionDecision.RelaunchViaLauncher;
        if (runningFromVersionStore || !updatesEnabled) return TransitionDecision.None;
        // Without a version to download there is nothing to move to.
        if (check is null || string.IsNullOrEmpty(check.LatestVersion) || check.Manifest.Count == 0) return TransitionDecision.None;
        return TransitionDecision.Transform;
    }

    /// <summary>
    /// Downloads the version <paramref name="check"/> names into a staging directory, verifies it,
    /// promotes it, places the launcher as the root <c>Boost.exe</c> and writes the marker.
    /// False (with the store unchanged) when the download or its verification fails.
    /// </summary>
    public async Task<bool> TryExecute(UpdateCheckResult check, string launcherSourcePath, Action<string>? onProgress = null)
    {
        var version = check.LatestVersion!;
        try
        {
            if (!await ReleaseDownloader.DownloadAndPromoteAsync(new VersionStore(_root), _http, check, _log, onProgress))
                return false;

            PlaceLauncher(_root, launcherSourcePath);
            File.WriteAllText(Path.Combine(_root, MarkerFileName), version);
            _log.Info($"Layout transition to version {version} complete.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Layout transition failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Puts the launcher back as the root <c>Boost.exe</c> of a transitioned root.</summary>
    public static bool TryRepairRootLauncher(string root, string launcherPath, IDeployLog log) =>
        TryPlace(root, launcherPath, log, "repair");

    /// <summary>Replaces the root <c>Boost.exe</c> when the running version carries a different launcher.</summary>
    public static bool TryRefreshRootLauncher(string storeRoot, string launcherPath, IDeployLog log) =>
        File.Exists(launcherPath) && TryPlace(storeRoot, launcherPath, log, "refresh");

    private static bool TryPlace(string root, string launcherPath, IDeployLog log, string what)
    {
        try
        {
            PlaceLauncher(root, launcherPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Error($"Root launcher {what} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Copies the launcher to <c>&lt;root&gt;/Boost.exe</c>, with the files a framework-dependent
    /// launcher loads beside it. A file that differs is renamed aside first, since a running program's
    /// files can be renamed but not overwritten.
    /// </summary>
    private static void PlaceLauncher(string root, string launcherPath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(launcherPath))!;
        var name = Path.GetFileNameWithoutExtension(launcherPath);
        CopyIfChanged(launcherPath, Path.Combine(root, RootExeName));
        foreach (var companion in new[] { name + ".dll", name + ".runtimeconfig.json", name + ".deps.json", "Boost.Deployment.dll" })
        {
            var source = Path.Combine(dir, companion);
            if (File.Exists(source)) CopyIfChanged(source, Path.Combine(root, companion));
        }
    }

    private static void CopyIfChanged(string source, string target)
    {
        if (File.Exists(target))
        {
            if (SameContent(source, target)) return;
            File.Move(target, target + ".old", overwrite: true);
        }
        File.Copy(source, target);
    }

    private static bool SameContent(string a, string b)
    {
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        return fa.Length == fb.Length && SHA256.HashData(fa).AsSpan().SequenceEqual(SHA256.HashData(fb));
    }
}
