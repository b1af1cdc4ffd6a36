namespace Boost.Deployment;

/// <summary>
/// The transition decisions (spec §6.18), plus the no-op.
/// </summary>
public enum TransitionDecision
{
    /// <summary>Not the launcher running from the version directory its own exe lives in → no relaunch.</summary>
    None,

    /// <summary>The launcher, running from the version directory its own exe lives in; it resolves and launches the winner itself.</summary>
    RelaunchViaLauncher,

    /// <summary>No runtime in either location and a start is required → the launcher materializes the runtime in place and relaunches the same version.</summary>
    Transform,
}
