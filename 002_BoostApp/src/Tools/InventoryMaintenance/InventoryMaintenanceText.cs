/*
 * Builds the user-facing text for inventory maintenance: fixed messages, status labels, a
 * completed run's summary and history lines. Summary breaks down only the applied roll and item
 * changes by fix rule, in a fixed rule order, and prints the totals held on the run itself. A
 * failed run's history line shows the busy message when its error number is classed as busy, and
 * the stored error message otherwise.
 */
namespace Boost.App.Tools.InventoryMaintenance;

public static class InventoryMaintenanceText
{
    public const string CouldNotConfirm = "Boost couldn't confirm that no stocktake is in progress. Try again.";

    public const string ZenlavoBusy = "ZENLAVO is busy updating inventory. Try again in a few minutes.";

    public const string StillNoPermission = "Boost still doesn't have permission to correct inventory figures. Contact your IT administrator.";

    public const string NoPermissionWizard = "You don't have permission to run inventory maintenance. Contact your administrator to check whether it should be run before this stocktake.";

    public const string DetailsUnavailable = "Inventory maintenance completed, but Boost couldn't load the list of changes. You can export the change log later from the run history on the Inventory Maintenance screen.";

    public const string Confirm = "Inventory maintenance will correct small rounding errors in ZENLAVO roll and item inventory figures. Every change is recorded so it can be reviewed and reversed if needed. Make sure no one is using ZENLAVO before beginning.\n\nRun inventory maintenance now?";

    public const string LostContact = "Boost lost contact with the database while inventory maintenance was running, so it can't tell whether the run finished. Check the run history on the Inventory Maintenance screen in a few minutes; if the run shows as Applied, you can export its change log there.";

    /// <summary>
    /// Only InProgress is reworded, to add a space; every other status shows its enum name.
    /// </summary>
    public static string StatusLabel(MaintenanceRunStatus status) => status == MaintenanceRunStatus.InProgress ? "In progress" : status.ToString();

    public static string UserDisplayName(string windowsUser)
    {
        var slash = windowsUser.LastIndexOf('\\');
        var name = windowsUser[(slash + 1)..];
        return name.Length > 0 ? name : windowsUser;
    }

    public static string? HistoryError(MaintenanceRunInfo run)
    {
        // Only failed runs get an error line; every other status returns null.
        if (run.Status != MaintenanceRunStatus.Failed) return null;
        return MaintenanceErrors.IsZenlavoBusy(run.ErrorNumber) ? ZenlavoBusy : run.ErrorMessage;
    }

    public static string Summary(MaintenanceRunDetail detail)
    {
        var run = detail.Run;
        // Only rows whose Outcome is "Applied" feed the per-rule breakdown, while the totals in
        // the message come from the run's own counters rather than from these rows.
        var roll = RuleBreakdown(detail.Rolls.Where(r => r.Outcome == "Applied").Select(r => r.FixRule));
        var item = RuleBreakdown(detail.Items.Where(i => i.Outcome == "Applied").Select(i => i.FixRule));

        return $"Rolls Corrected: {run.RollsChanged}{roll}.\n" +
               $"Items Corrected: {run.ItemsChanged}{item}.\n" +
               $"Left for Review: {run.ReviewCount}.\n" +
               $"Skipped because they changed during the run: {run.SkippedCount}.\n\n" +
               "Choose where to save the change log.";
    }

    private static readonly string[] RuleOrder = ["History", "Consumed", "Residue"];

    private static string RuleBreakdown(IEnumerable<string> rules)
    {
        // Groups identical rule names and orders the known rules History, Consumed, Residue,
        // followed by any others in ordinal order. For example, [Residue, X, History, Residue]
        // becomes "History 1, Residue 2, X 1".
        var counts = rules
            .GroupBy(r => r)
            .OrderBy(g => RuleRank(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Key} {g.Count()}")
            .ToList();
        // With no applied rows the breakdown is empty, so the line reads, for example, "Rolls
        // Corrected: 0.".
        return counts.Count > 0 ? " (" + string.Join(", ", counts) + ")" : string.Empty;
    }

    private static int RuleRank(string rule)
    {
        var index = Array.IndexOf(RuleOrder, rule);
        // Unknown rules all get rank 3, the array length, which places them after every known
        // rule.
        return index < 0 ? RuleOrder.Length : index;
    }

    /// <summary>
    /// Needs both a run and a CompletedAt; a run with no completion time reads as never run.
    /// </summary>
    public static string LastRun(MaintenanceRunInfo? run) =>
        run?.CompletedAt is { } completedAt
            ? $"Last run {completedAt.ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} by {UserDisplayName(run.WindowsUser)}"
            : "Inventory maintenance has never been run from Boost.";

    /// <summary>
    /// Joins every blocking stocktake's name with commas; an empty list yields empty parentheses.
    /// </summary>
    public static string BlockedByStocktakes(IReadOnlyList<Boost.App.Stocktake.InProgressStocktake> stocktakes) =>
        "Inventory maintenance can't run while a stocktake is in progress (" +
        string.Join(", ", stocktakes.Select(s => s.Name)) +
        "). Wait until it is completed or canceled.";

    /// <summary>
    /// A null, empty or whitespace message is dropped, so no trailing space is left.
    /// </summary>
    public static string Failed(string? message) =>
        string.IsNullOrWhiteSpace(message)
            ? "Inventory maintenance didn't complete, and no inventory figures were changed."
            : "Inventory maintenance didn't complete, and no inventory figures were changed. " + message;
}
