using Boost.Deployment;

namespace Boost.Tests.Deployment;

public class VersionStoreTests
{
    /// <summary>
    /// Stages and promotes an empty version and returns its final folder under AppRoot.
    /// </summary>
    private static string AddVersion(VersionStore store, string version, string runtime = "10.0.0")
    {
        var staging = store.CreateStagingDirectory(version);
        Assert.True(store.TryPromote(staging, version, runtime));
        return Path.Combine(store.AppRoot, version);
    }

    [Fact]
    public void List_SkipsStagingNonVersionAndUnmarkedDirectories()
    {
        using var temp = new TempDir();
        var store = new VersionStore(temp.Path);
        Assert.Empty(store.ListCompleteVersions());

        AddVersion(store, "1.10.0", "10.0.2");
        AddVersion(store, "1.2.0");
        // Each of the next entries must be skipped: a staging folder, a folder with no marker, a
        // name that is not a version, and a marker that is not valid JSON.
        store.CreateStagingDirectory("1.11.0");
        Directory.CreateDirectory(Path.Combine(store.AppRoot, "1.12.0"));
        Directory.CreateDirectory(Path.Combine(store.AppRoot, "v1.13.0"));
        var broken = Directory.CreateDirectory(Path.Combine(store.AppRoot, "1.14.0")).FullName;
        File.WriteAllText(Path.Combine(broken, CompleteMarker.FileName), "{not json");

        var versions = store.ListCompleteVersions();
        // Versions sort numerically, so 1.2.0 comes before 1.10.0.
        Assert.Equal(["1.2.0", "1.10.0"], versions.Select(v => v.Version.ToString()));
        Assert.Equal("10.0.2", versions[1].RuntimeVersion);
        // Versions live in an app folder under the given root.
        Assert.Equal(Path.Combine(temp.Path, "app"), store.AppRoot);
    }

    [Fact]
    public void NewestComplete_HonoursTheMinimum()
    {
        using var temp = new TempDir();
        var store = new VersionStore(temp.Path);
        AddVersion(store, "1.0.0");
        AddVersion(store, "1.5.0");

        Assert.Equal(new Version(1, 5, 0), store.NewestComplete()!.Value.Version);
        // A minimum below the newest still returns the newest; a minimum above every installed
        // version gives null.
        Assert.Equal(new Version(1, 5, 0), store.NewestComplete(new Version(1, 2))!.Value.Version);
        Assert.Null(store.NewestComplete(new Version(2, 0)));
    }

    [Fact]
    public void TryPromote_WritesMarkerAndRenames()
    {
        using var temp = new TempDir();
        var store = new VersionStore(temp.Path);
        var staging = store.CreateStagingDirectory("2.0.0");
        // Staging names start with .staging-, the version and a dash, which keeps them out of the
        // version listing.
        Assert.StartsWith(".staging-2.0.0-", Path.GetFileName(staging));
        File.WriteAllText(Path.Combine(staging, "Boost.dll"), "x");

        Assert.True(store.TryPromote(staging, "2.0.0", "10.0.5"));

        var target = Path.Combine(store.AppRoot, "2.0.0");
        Assert.False(Directory.Exists(staging));
        Assert.True(File.Exists(Path.Combine(target, "Boost.dll")));
        Assert.Equal("10.0.5", CompleteMarker.TryRead(target)!.RuntimeVersion);
    }

    [Fact]
    public void TryPromote_LostRace_ReturnsFalseAndRemovesStaging()
    {
        using var temp = new TempDir();
        var store = new VersionStore(temp.Path);
        var winner = AddVersion(store, "3.0.0", "10.0.1");
        File.WriteAllText(Path.Combine(winner, "winner.txt"), "w");

        var staging = store.CreateStagingDirectory("3.0.0");
        File.WriteAllText(Path.Combine(staging, "loser.txt"), "l");
        // Promoting onto an existing version fails and deletes the losing staging folder. The
        // winner's files and marker stay untouched.
        Assert.False(store.TryPromote(staging, "3.0.0", "10.0.9"));

        Assert.False(Directory.Exists(staging));
        Assert.True(File.Exists(Path.Combine(winner, "winner.txt")));
        Assert.Equal("10.0.1", CompleteMarker.TryRead(winner)!.RuntimeVersion);
    }
}
