/*
 * Enums for the setup flow. They cover its three steps, readiness to start, each data check card's
 * state and badge kind, and each step marker on the rail.
 */
namespace Boost.App.Stocktake.Screens.Setup
{
    public enum SetupStep
    {
        Details,
        DataChecks,
        Start
    }

    public enum SetupReadinessState
    {
        Ready,
        ServiceCodeNotConfigured,
        OrgSettingsUnavailable,
        LoadFailed
    }

    public enum CheckCardState
    {
        NotRun,
        Running,
        Clean,
        NeedsAttention,
        Skipped,
        Failed
    }

    public enum CheckBadgeKind
    {
        Neutral,
        Success,
        Warning,
        Error
    }

    public enum SetupRailState
    {
        Upcoming,
        Current,
        Complete
    }
}
