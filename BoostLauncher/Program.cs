/*
 * Main resolves the root, reads the newest complete version from a VersionStore, asks the update
 * service about it, and notes whether any staging directory exists. It hands those three facts to
 * LaunchDecision.Decide, carries out the chosen action, and re-reads the store afterwards where
 * the action may have changed it. It then starts the chosen version. The launcher returns 1 when
 * no complete version is left and 2 when starting the program throws; otherwise it returns 0
 * without waiting for the application.
 */
using System.Diagnostics;
using System.Text.Json;
using Boost.Deployment;

namespace Boost.Launcher;

/// <summary>
/// The root <c>Boost.exe</c> of a versioned install: picks the newest complete version under
/// <c>&lt;root&gt;/app/</c>, brings it up to date when the update service says so, and starts that
/// version's <c>Boost.exe</c>. The root is the launcher's own folder, or the folder given with
/// <c>--root</c>; every other argument is handed on to the application.
/// </summary>
public static class Program
{
    /// <summary>
    /// This code is sent to UpdateApiClient.CheckAsync with every check.
    /// </summary>
    private const string ApplicationCode = "BOOST";
    /// <summary>
    /// This timeout bounds only the update check, through its own CancellationTokenSource. The
    /// HttpClient's 10-minute Timeout also applies to each download request.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// WaitForDownloadThenLaunch polls the store once a second for up to this long, which is
    /// roughly 300 polls.
    /// </summary>
    private static readonly TimeSpan DownloadWait = TimeSpan.FromMinutes(5);

    public static async Task<int> Main(string[] args)
    {
        var passOn = args.ToList();
        var root = AppContext.BaseDirectory;
        // Only the first "--root" is taken. A "--root" given as the last argument has no value, so
        // it stays in passOn and reaches the application. For example, ["--root", "D:\Boost",
        // "-x"] sets root to D:\Boost and passes on ["-x"].
        var rootArg = passOn.IndexOf("--root");
        if (rootArg >= 0 && rootArg + 1 < passOn.Count)
        {
            root = Path.GetFullPath(passOn[rootArg + 1]);
            passOn.RemoveRange(rootArg, 2);
        }

        var log = new ConsoleDeployLog();
        var store = new VersionStore(root);
        var newest = store.NewestComplete();
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        var check = await CheckForUpdateAsync(root, newest, http, log);
        // Any .staging-* directory under the app folder counts as a download in progress, whether
        // or not a process is still writing to it. With no local version and no offer, such a
        // directory makes the launcher wait the full DownloadWait and then exit with 1.
        var inFlight = Directory.Exists(store.AppRoot) && Directory.GetDirectories(store.AppRoot, ".staging-*").Length > 0;
        var action = LaunchDecision.Decide(newest, check, inFlight);
        log.Info($"Launcher: {action} (newest local {newest?.Version.ToString() ?? "none"}, latest {check?.LatestVersion ?? "unknown"}).");

        switch (action)
        {
            // Re-reading the store picks up the version whether it was promoted here or by another
            // process. A false result keeps the earlier newest, and a null newest ends in the
            // error below.
            case LaunchAction.DownloadThenLaunch:
                // A failed download still starts the version already here, when there is one.
                if (await ReleaseDownloader.DownloadAndPromoteAsync(store, http, check!, log, log.Info))
                    newest = store.NewestComplete();
                break;

            case LaunchAction.WaitForDownloadThenLaunch:
                var until = DateTime.UtcNow + DownloadWait;
                // The loop stops as soon as a complete version appears; after five minutes newest
                // stays null.
                while ((newest = store.NewestComplete()) is null && DateTime.UtcNow < until)
                    await Task.Delay(TimeSpan.FromSeconds(1));
                break;

            case LaunchAction.RepairRuntimeThenLaunch:
                // Decide returns this action only with a local version and a check that carries a
                // parsable required runtime and a non-empty runtime manifest, which the two !
                // operators rely on. A failed repair is logged inside, and the existing version is
                // still started.
                await RepairRuntimeAsync(store, newest!.Value, check!, http, log);
                break;
        }

        if (action == LaunchAction.FailNoVersion || newest is not { } chosen)
        {
            log.Error($"Boost cannot start: no complete version was found under {store.AppRoot}. Run the setup again or contact support.");
            return 1;
        }

        var exe = Path.Combine(chosen.Path, "Boost.exe");
        try
        {
            // With UseShellExecute off, each entry of ArgumentList reaches the process as one
            // argument. The working directory is the version's folder.
            var start = new ProcessStartInfo(exe) { WorkingDirectory = chosen.Path, UseShellExecute = false };
            passOn.ForEach(start.ArgumentList.Add);
            Process.Start(start);
            log.Info($"Launcher: started {exe}.");
            return 0;
        }
        catch (Exception ex)
        {
            log.Error($"Boost cannot start {exe}: {ex.Message}");
            // Exit code 2 separates a failed start, such as a missing Boost.exe in the version
            // folder, from exit code 1, which means no version was found.
            return 2;
        }
    }

    /// <summary>
    /// Asks the update service about the newest local version, at the address the application reads
    /// from the root's <c>AppSettings.json</c>; null when updates are off or the check fails.
    /// </summary>
    private static async Task<UpdateCheckResult?> CheckForUpdateAsync(string root, StoreVersion? newest, HttpClient http, IDeployLog log)
    {
        string? checkUrl = null;
        try
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "AppSettings.json")),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // The default JsonElement has ValueKind Undefined, so both object tests below fail
            // when UpdateSettings is missing.
            var update = settings.RootElement.TryGetProperty("UpdateSettings", out var u) ? u : default;
            // Only a JSON false turns updates off. A missing Enabled or the string "false" leaves
            // them on.
            if (update.ValueKind == JsonValueKind.Object && update.TryGetProperty("Enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)
                return null;
            // A present CheckUrl that is null or empty ends the check below; the ApiBaseUrl
            // fallback is not tried in that case.
            if (update.ValueKind == JsonValueKind.Object && update.TryGetProperty("CheckUrl", out var url))
                checkUrl = url.GetString();
            else if (settings.RootElement.TryGetProperty("AuthSettings", out var auth) && auth.TryGetProperty("ApiBaseUrl", out var api)
                     && api.GetString()?.TrimEnd('/') is { Length: > 0 } apiBaseUrl)
                checkUrl = (apiBaseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? apiBaseUrl : apiBaseUrl + "/api") + "/applications.updates";
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            // An InvalidOperationException comes from GetString or TryGetProperty on an element of
            // the wrong kind. In every such case, checkUrl stays as it was when the exception was
            // thrown.
            log.Warn($"Launcher: no readable AppSettings.json in {root}: {ex.Message}");
        }
        // A null check makes Decide launch the local version or, when there is none, wait or fail.
        if (string.IsNullOrEmpty(checkUrl)) return null;

        var current = newest is { } local ? $"{local.Version.Major}.{local.Version.Minor}.{Math.Max(local.Version.Build, 0)}" : "0.0.0";
        using var cts = new CancellationTokenSource(CheckTimeout);
        return await new UpdateApiClient(http).CheckAsync(checkUrl, ApplicationCode, current, cts.Token);
    }

    /// <summary>Fetches and verifies the required runtime, copies it over the version's files and records it in the marker.</summary>
    private static async Task RepairRuntimeAsync(VersionStore store, StoreVersion version, UpdateCheckResult check, HttpClient http, IDeployLog log)
    {
        // The staging folder is deleted in the finally block on every path, including success.
        var staging = store.CreateStagingDirectory("runtime-" + check.RequiredRuntimeVersion);
        try
        {
            // DownloadAsync logs the failing file itself. Returning here leaves the version's
            // files and marker untouched.
            if (!await ReleaseDownloader.DownloadAsync(http, check.RuntimeDownloadBaseUrl ?? string.Empty, check.RuntimeManifest!, staging, log, log.Info))
                return;
            // Staged files overwrite the version's files at the same relative paths, and
            // TransientRetry wraps each copy.
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(version.Path, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                TransientRetry.Run(() => File.Copy(file, target, overwrite: true));
            }
            // The marker is rewritten only after every copy succeeded. The new marker holds the
            // required runtime version, so the next Decide finds own equal to required and skips
            // the repair.
            new CompleteMarker { RuntimeVersion = check.RequiredRuntimeVersion! }.Write(version.Path);
            log.Info($"Launcher: runtime {check.RequiredRuntimeVersion} repaired in {version.Path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Error($"Launcher: runtime repair of {version.Path} failed: {ex.Message}");
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>The launcher's log: the console it runs in.</summary>
    private sealed class ConsoleDeployLog : IDeployLog
    {
        public void Info(string message) => Console.WriteLine(message);
        public void Warn(string message) => Console.WriteLine("Warning: " + message);
        /// <summary>
        /// Only errors go to standard error; Warn writes to standard output with a "Warning: "
        /// prefix.
        /// </summary>
        public void Error(string message) => Console.Error.WriteLine(message);
    }
}
