/*
 * Covers the deployment side: choosing a layout transition and a launch action, promoting a
 * verified download into the version store, cleaning up after a failed download, and the in-use
 * lock file. Offer builds an update whose one-file manifest hashes the given content, so a test
 * either serves matching bytes from the handler or overrides the hash to force a mismatch. NoLog
 * discards every message.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Boost.Deployment;

namespace Boost.Tests.Deployment;

public class LayoutAndLaunchTests
{
    private sealed class NoLog : IDeployLog
    {
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
    }

    private static UpdateCheckResult Offer(string version, string content, string? sha256 = null) => new()
    {
        UpdateAvailable = true,
        LatestVersion = version,
        RequiredRuntimeVersion = "10.0.2",
        DownloadBaseUrl = "http://localhost/releases/" + version,
        Manifest = [new ManifestEntry
        {
            // Size is the string length, which equals the UTF-8 byte count only for ASCII content
            // such as these payloads.
            Path = "bin/Boost.dll", Size = content.Length,
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))),
        }],
    };

    [Fact]
    public void Decide_OneCasePerDecision()
    {
        var offer = Offer("2.0.0", "x");
        // Each assertion changes one input from the Transform case, (false, false, true, offer),
        // to show which input redirects or blocks it.
        Assert.Equal(TransitionDecision.RelaunchViaLauncher, LayoutTransition.Decide(true, false, true, offer));
        Assert.Equal(TransitionDecision.Transform, LayoutTransition.Decide(false, false, true, offer));
        Assert.Equal(TransitionDecision.None, LayoutTransition.Decide(false, false, true, null));
        Assert.Equal(TransitionDecision.None, LayoutTransition.Decide(false, false, false, offer));
        Assert.Equal(TransitionDecision.None, LayoutTransition.Decide(false, true, true, offer));
    }

    [Fact]
    public async Task TryExecute_PromotesTheVerifiedVersion_AndRefusesABadHash()
    {
        using var temp = new TempDir();
        var launcher = Path.Combine(temp.Path, "source", "BoostLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        File.WriteAllText(launcher, "launcher");
        File.WriteAllText(Path.Combine(temp.Path, "Boost.exe"), "old app");
        var api = new FakeHttpHandler(HttpStatusCode.OK, "payload");
        var transition = new LayoutTransition(temp.Path, new HttpClient(api), new NoLog());

        // The overridden hash does not match the payload, so the transition fails, leaving no
        // version, no folder under AppRoot and no marker file.
        Assert.False(await transition.TryExecute(Offer("2.0.0", "payload", sha256: new string('0', 64)), launcher));
        Assert.Empty(new VersionStore(temp.Path).ListCompleteVersions());
        Assert.Empty(Directory.GetDirectories(new VersionStore(temp.Path).AppRoot));
        Assert.False(File.Exists(Path.Combine(temp.Path, LayoutTransition.MarkerFileName)));

        var progress = new List<string>();
        // The file is fetched from the download base URL plus its manifest path, and the version
        // is promoted with the offer's runtime. The launcher then replaces Boost.exe at the root,
        // and the marker file is written.
        Assert.True(await transition.TryExecute(Offer("2.0.0", "payload"), launcher, progress.Add));
        Assert.Equal("http://localhost/releases/2.0.0/bin/Boost.dll", api.Requests[^1].Request.RequestUri!.ToString());
        var promoted = Assert.Single(new VersionStore(temp.Path).ListCompleteVersions());
        Assert.Equal(("2.0.0", "10.0.2"), (promoted.Version.ToString(), promoted.RuntimeVersion));
        Assert.Equal("payload", File.ReadAllText(Path.Combine(promoted.Path, "bin", "Boost.dll")));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(temp.Path, "Boost.exe")));
        Assert.True(File.Exists(Path.Combine(temp.Path, LayoutTransition.MarkerFileName)));
        Assert.NotEmpty(progress);
    }

    [Fact]
    public void LaunchDecision_OneCasePerAction()
    {
        // The local version is 1.0.0 on runtime 10.0.1. A matching offer launches it as is, a
        // newer version downloads first, and a newer runtime with a runtime manifest is repaired
        // first.
        var local = new StoreVersion(new Version(1, 0, 0), "/store/app/1.0.0", "10.0.1");
        var current = new UpdateCheckResult { LatestVersion = "1.0.0", RequiredRuntimeVersion = "10.0.1" };
        var runtime = new UpdateCheckResult
        {
            LatestVersion = "1.0.0", RequiredRuntimeVersion = "10.0.3",
            RuntimeManifest = [new ManifestEntry { Path = "runtime.zip" }],
        };

        Assert.Equal(LaunchAction.LaunchExisting, LaunchDecision.Decide(local, null, false));
        Assert.Equal(LaunchAction.LaunchExisting, LaunchDecision.Decide(local, current, false));
        Assert.Equal(LaunchAction.DownloadThenLaunch, LaunchDecision.Decide(local, Offer("1.1.0", "x"), false));
        Assert.Equal(LaunchAction.DownloadThenLaunch, LaunchDecision.Decide(null, Offer("1.1.0", "x"), false));
        // With nothing installed and no offer, the third argument decides between waiting for a
        // download and failing.
        Assert.Equal(LaunchAction.WaitForDownloadThenLaunch, LaunchDecision.Decide(null, null, true));
        Assert.Equal(LaunchAction.RepairRuntimeThenLaunch, LaunchDecision.Decide(local, runtime, false));
        Assert.Equal(LaunchAction.FailNoVersion, LaunchDecision.Decide(null, null, false));
    }

    [Fact]
    public async Task FailedDownload_LeavesNoStaging_AndTheInstalledVersionStarts()
    {
        using var temp = new TempDir();
        var store = new VersionStore(temp.Path);
        Directory.CreateDirectory(store.AppRoot);
        // Version 1.0.0 is promoted first, so a complete version exists before the download fails.
        store.TryPromote(store.CreateStagingDirectory("1.0.0"), "1.0.0", "10.0.2");
        var offer = Offer("2.0.0", "x");
        var http = new HttpClient(new FakeHttpHandler((_, _) => throw new TaskCanceledException("The download timed out.")));

        Assert.False(await ReleaseDownloader.DownloadAndPromoteAsync(store, http, offer, new NoLog()));
        // No staging folder survives, the offer still calls for a download, and 1.0.0 remains the
        // newest complete version.
        Assert.Empty(Directory.GetDirectories(store.AppRoot, ".staging-*"));
        Assert.Equal(LaunchAction.DownloadThenLaunch, LaunchDecision.Decide(store.NewestComplete(), offer, false));
        Assert.Equal("1.0.0", store.NewestComplete()!.Value.Version.ToString());
    }

    [Fact]
    public void InUseLock_IsHeldUntilDisposed()
    {
        using var temp = new TempDir();
        var held = InUseLock.TryAcquire(temp.Path);
        Assert.NotNull(held);
        // The lock is a file named after the current process id in the given folder. It exists
        // while the lock is held and is removed by Dispose.
        var lockFile = Path.Combine(temp.Path, $".inuse-{Environment.ProcessId}");
        Assert.True(File.Exists(lockFile));
        held.Dispose();
        Assert.False(File.Exists(lockFile));
        // A folder that does not exist gives null rather than a lock.
        Assert.Null(InUseLock.TryAcquire(Path.Combine(temp.Path, "missing")));
    }
}
