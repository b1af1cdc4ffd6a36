namespace Boost.Deployment;

/// <summary>The launcher's pure decision (see <see cref="LaunchAction"/>).</summary>
public static class LaunchDecision
{
    /// <param name="newest">The newest complete local version, if any.</param>
    /// <param name="check">The update check's answer, or null when it failed or was not made.</param>
    /// <param name="downloadInFlight">Whether another process is staging a version right now.</param>
    public static LaunchAction Decide(StoreVersion? newest, UpdateCheckResult? check, bool downloadInFlight)
    {
        Version? latest = check is { Manifest.Count: > 0 } && Version.TryParse(check.LatestVersion, out var parsed) ? parsed : null;
        bool offersVersion = latest is not null;
        if (newest is not { } local)
        {
            if (offersVersion) return LaunchAction.DownloadThenLaunch;
            return downloadInFlight ? LaunchAction.WaitForDownloadThenLaunch : LaunchAction.FailNoVersion;
        }
        if (check is null) return LaunchAction.LaunchExisting;

        // A newer release, or a minimum the local version falls below, is fetched before the start.
        bool belowMinimum = Version.TryParse(check.MinimumVersion, out var minimum) && local.Version < minimum;
        if (offersVersion && (check.UpdateAvailable || belowMinimum) && latest > local.Version)
            return LaunchAction.DownloadThenLaunch;

        // An empty local runtime version reads as older than any required one.
        if (Version.TryParse(check.RequiredRuntimeVersion, out var required) && check.RuntimeManifest is { Count: > 0 }
            && (!Version.TryParse(local.RuntimeVersion, out var own) || own < required))
            return LaunchAction.RepairRuntimeThenLaunch;

        return LaunchAction.LaunchExisting;
    }
}
