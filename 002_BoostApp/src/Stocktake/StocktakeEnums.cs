namespace Boost.App.Stocktake;

/// <summary>
/// Status conditions that a count can have (for filtering)
/// </summary>
public enum CountStatusType
{
    /// <summary>
    /// A count can meet several of these conditions at once, which is why they are used as filters.
    /// </summary>
    Pending,
    InProgress,
    Counted,
    Recount,
    MatchesExpectedQty,
    Variance,
    RequiresAdmin,
    Reconciled
}

/// <summary>
/// Date rule for bulk processing adjustments during reconciliation.
/// </summary>
public enum AdjustmentDateRule
{
    /// <summary>Use the current date (order/journal date).</summary>
    CurrentDate = 0,
    /// <summary>Use the last day of the previous month — for retroactive leftover stock.</summary>
    EndOfPreviousMonth = 1
}

/// <summary>
/// Tracks the cloud connection status for the GUI Lock Flow.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>Cloud-first mode not enabled — no connection needed</summary>
    Disconnected,

    /// <summary>Connected to cloud API and actively polling for updates</summary>
    Connected,

    /// <summary>Connection error occurred — data may be stale or changes may not persist</summary>
    Error,

    /// <summary>Parked — keeping window open without cloud connection (manual sync only)</summary>
    Polling,

    /// <summary>Session not found on cloud — window is read-only</summary>
    SessionNotFound
}
