namespace Boost.Deployment;

/// <summary>
/// The launcher's only branch-logic decision: what to do with the newest COMPLETE
/// local version and a freshly (or not) fetched <see cref="UpdateCheckResult"/>
/// (spec §7.3). Keeping this a pure decision here lets the launcher
/// stay a thin integration that just executes the returned action.
/// </summary>
public enum LaunchAction
{
    /// <summary>Launch the newest complete local version.</summary>
    LaunchExisting,

    /// <summary>Block on download, verify, promote, then launch.</summary>
    DownloadThenLaunch,

    /// <summary>No local complete version at all: wait for any in-flight download, then launch the newest complete version.</summary>
    WaitForDownloadThenLaunch,

    /// <summary>The required runtime is newer than the newest complete local version's runtime: fetch and verify the runtime, repair it in place, then launch that same existing version.</summary>
    RepairRuntimeThenLaunch,

    /// <summary>Fail: no version can be launched.</summary>
    FailNoVersion,
}
