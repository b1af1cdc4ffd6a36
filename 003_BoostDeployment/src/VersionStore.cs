using System.Security.Cryptography;

namespace Boost.Deployment;

/// <summary>One complete app version on disk: its <c>vX.Y.Z/</c> directory (holding the launcher +
/// <c>.complete</c>, both apps' files, and — during the transition — the runtime engine) plus its
/// <c>RuntimeOwn</c> version ("" = script transition applies).</summary>
public readonly record struct StoreVersion(Version Version, string Path, string RuntimeVersion);

/// <summary>
/// Local scan/promote mechanics for the <c>{AppRoot}/vX.Y.Z/</c> store, promote rename, and restore
/// from <c>Archive/</c> (spec §6.10, §6.15). <b>No <c>current.json</c> and no pointer file</b>: the
/// launcher picks the highest complete version itself (<see cref="NewestComplete"/>).
/// </summary>
public sealed class VersionStore
{
    public VersionStore(string rootPath)
    {
        AppRoot = DeployPaths.AppDir(rootPath);
    }

    /// <summary>
    /// The application's store directory under the root path. It is not created implicitly; a missing
    /// directory reads as an empty store.
    /// </summary>
    public string AppRoot { get; }

    /// <summary>Every <c>vX.Y.Z/</c> carrying <c>.complete</c>, oldest first.</summary>
    public IReadOnlyList<StoreVersion> ListCompleteVersions()
    {
        if (!Directory.Exists(AppRoot)) return Array.Empty<StoreVersion>();
        var versions = new List<StoreVersion>();
        foreach (var dir in Directory.GetDirectories(AppRoot))
        {
            var name = System.IO.Path.GetFileName(dir);
            // Dot-prefixed names are staging directories, and anything that is not a parseable
            // version is ignored rather than failing the scan.
            if (name.StartsWith('.') || !Version.TryParse(name, out var v)) continue;
            var marker = CompleteMarker.TryRead(dir);
            // A directory without a readable marker is an unfinished or interrupted promote and
            // must never be launched.
            if (marker is null) continue;
            versions.Add(new StoreVersion(v, dir, marker.RuntimeVersion));
        }
        versions.Sort((a, b) => a.Version.CompareTo(b.Version));
        return versions;
    }

    /// <summary>The highest complete version, if any (optionally at or above a minimum).</summary>
    public StoreVersion? NewestComplete(Version? minimum = null)
    {
        var versions = ListCompleteVersions();
        // The list is sorted ascending, so walking backwards returns the highest version that
        // meets the minimum.
        for (var i = versions.Count - 1; i >= 0; i--)
            if (minimum is null || versions[i].Version >= minimum) return versions[i];
        return null;
    }

    /// <summary>Creates a hidden <c>.staging-{version}-{8hex}/</c> directory to extract into.</summary>
    public string CreateStagingDirectory(string version)
    {
        // Four random bytes give an eight-character hex suffix, so concurrent extractions of the
        // same version get separate directories.
        var suffix = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
        var dir = System.IO.Path.Combine(AppRoot, ".staging-" + version + "-" + suffix);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes <c>.complete</c>, then renames staging → <c>vX.Y.Z/</c>. Lost race (target already
    /// exists) → deletes the staging dir and returns <c>false</c>, NEVER overwrites the winner. A
    /// commit-window <c>IOException</c> (file share) is retried via <see cref="TransientRetry"/>.
    /// </summary>
    public bool TryPromote(string stagingDir, string version, string runtimeVersion)
    {
        var target = System.IO.Path.Combine(AppRoot, version);
        // The marker is written before the rename so the version directory never appears without
        // it; if writing fails, the staging directory is removed and the error rethrown.
        try { new CompleteMarker { RuntimeVersion = runtimeVersion }.Write(stagingDir); }
        catch { TryDeleteStaging(stagingDir); throw; }

        try
        {
            // Once the target exists, another process has won the race, so retrying stops at once
            // and the failure is reported as a lost race.
            TransientRetry.Run(
                () => Directory.Move(stagingDir, target),
                giveUp: () => Directory.Exists(target));
        }
        catch (System.IO.IOException)
        {
            TryDeleteStaging(stagingDir);
            return false;
        }
        return true;
    }

    private static void TryDeleteStaging(string stagingDir)
    {
        try { Directory.Delete(stagingDir, recursive: true); }
        // Expected, non-fatal race: something else already holds/removed the staging dir.
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
