namespace Boost.App.Stocktake.Components;

/// <summary>State of a single stage node.</summary>
public enum StageState
{
    /// <summary>Not yet reached.</summary>
    Future,

    /// <summary>The session's current stage.</summary>
    Current,

    /// <summary>Reached, passed, or done.</summary>
    Done,
}

/// <summary>One labelled, numbered node on the stage rail.</summary>
public sealed record StageRailStage(int Number, string Label, StageState State);

/// <summary>
/// Maps a stocktake session's status to the stage rail, with the current stage highlighted
/// and the earlier ones done.
/// </summary>
public static class StageRailState
{
    /// <summary>The aborted-Completed stage's rail / heading label.</summary>
    public const string AbortedCompletedLabel = "Completed (Aborted Stocktake)";

    /// <summary>
    /// Builds the stage list for a session: Setting Up, Counting, Reviewing, Resolution and
    /// Completed, with Reviewing left out when location enforcement is on (a Reviewing
    /// session then shows as Counting). Stages before the current one are Done and the
    /// current one is Current; unmatched status text leaves every stage Future. The
    /// Completed stage is renamed via <see cref="AbortedCompletedLabel"/> when the
    /// stocktake was aborted.
    /// </summary>
    public static IReadOnlyList<StageRailStage> From(string? sessionStatus, bool locationEnforcement, bool aborted = false)
    {
        // The aborted label is picked before the arrays and the status mapping, so the Completed
        // status matches the renamed stage by exact text.
        var completed = aborted ? AbortedCompletedLabel : "Completed";
        string[] labels =
            locationEnforcement
                ? ["Setting Up", "Counting", "Resolution", completed]
                : ["Setting Up", "Counting", "Reviewing", "Resolution", completed];
        // A Reviewing status maps to Counting when enforcement is on, since the four-stage list
        // has no Reviewing entry to match.
        var current = CurrentStageLabel(sessionStatus, locationEnforcement, completed);
        // IndexOf is -1 for a null label, which covers a null, empty or unknown status.
        var currentIndex = Array.IndexOf(labels, current);

        var stages = new List<StageRailStage>(labels.Length);
        for (var i = 0; i < labels.Length; i++)
        {
            // A negative index leaves every stage Future rather than marking the whole rail Done.
            var state = currentIndex < 0 ? StageState.Future
                : i < currentIndex ? StageState.Done
                : i == currentIndex ? StageState.Current
                : StageState.Future;
            // Numbers are 1-based and follow list position, so with enforcement on Resolution is
            // 3, not 4.
            stages.Add(new StageRailStage(i + 1, labels[i], state));
        }
        return stages;
    }

    private static string? CurrentStageLabel(string? sessionStatus, bool locationEnforcement, string completedLabel) =>
        Is(sessionStatus, "Draft") ? "Setting Up" :
        Is(sessionStatus, "Active") ? "Counting" :
        Is(sessionStatus, "Reviewing") ? (locationEnforcement ? "Counting" : "Reviewing") :
        Is(sessionStatus, "Resolving") ? "Resolution" :
        Is(sessionStatus, "Completed") ? completedLabel :
        null;

    /// <summary>
    /// Status text from the service is matched case-insensitively; a null status never matches.
    /// </summary>
    private static bool Is(string? status, string value) =>
        string.Equals(status, value, StringComparison.OrdinalIgnoreCase);
}
