namespace Boost.App.Core.Interfaces;

/// <summary>
/// Records feature opens for usage analytics. Opens are buffered and flushed in a
/// single batch so that a burst of opens (e.g. setup opening one view per store)
/// produces one database write rather than one per open.
/// </summary>
public interface IFeatureAccessRecorder
{
    /// <summary>
    /// Records that a top-level feature was opened by the current user
    /// (summarised per session in autofeatureaction).
    /// </summary>
    void RecordOpen(string code);

    /// <summary>
    /// Records that a sub-feature was opened by the current user (breakdown
    /// rows in autofeatureactionsub linked to the feature's session row).
    /// </summary>
    void RecordOpen(string featureCode, string subFeatureCode);

    /// <summary>
    /// Notifies the recorder that a feature window is closing. The recorder
    /// counts down any sub-features still active so that sub-feature duration
    /// reflects the feature window's lifetime.
    /// </summary>
    void MarkClosed();

    /// <summary>
    /// Flushes any buffered usage data to the server.
    /// </summary>
    Task FlushAsync();

    /// <summary>
    /// Clears all buffered data without flushing (e.g. on logout).
    /// </summary>
    void Clear();

    /// <summary>
    /// Number of buffered usage rows waiting to be flushed (sessions + sub-features).
    /// Used by the performance log to record queue depth at flush time.
    /// </summary>
    int PendingCount { get; }
}
