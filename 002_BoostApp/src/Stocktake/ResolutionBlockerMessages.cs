using System.Linq;
using System.Text;

namespace Boost.App.Stocktake;

/// <summary>
/// The words for being refused cancel of a stocktake in Resolution, so the
/// page, the service and the data layer say the same thing when the answer is
/// no.
/// </summary>
public static class ResolutionBlockerMessages
{
    /// <summary>How many rows are listed before the rest are counted away.</summary>
    private const int MaxListed = 15;

    /// <summary>
    /// Raised inside <c>CancelFromResolutionAsync</c> when the computer holding
    /// the resolution lock does not also hold the cancel lock.
    /// </summary>
    public static string LockRequired(string? holderName)
    {
        if (!string.IsNullOrWhiteSpace(holderName))
        {
            return $"Only the computer holding the resolution lock can cancel this stocktake, and {holderName!.Trim()} has it now. Wait for them to finish, select Try Again on the Resolution screen, then cancel again.";
        }

        return "Only the computer holding the resolution lock can cancel this stocktake, and this computer does not have it. Select Try Again on the Resolution screen to take the lock, then cancel again.";
    }

    /// <summary>
    /// Said on this computer's cancel control when another computer is the one
    /// resolving and cancel is offered here anyway, which happens where one
    /// person works on a second computer.
    /// </summary>
    public static string LockRequiredOnOtherComputer(string? machineName)
        => "Only the computer holding the resolution lock can cancel this stocktake, and you are resolving it on "
           + (string.IsNullOrWhiteSpace(machineName) ? "another computer" : machineName!.Trim())
           + ". Close the Resolution screen on that computer, select Try Again here, then cancel again.";

    /// <summary>
    /// The prompt returned when rows can't be cancelled because one of their
    /// ZENLAVO records is in an unknown state: cancelling then would complete the
    /// stocktake and stop resolution, so the person resolving them could not go
    /// back to look in ZENLAVO, and the change would have no record.
    /// </summary>
    public static string AbortBlocked(IReadOnlyList<ResolutionBlocker> blockers)
    {
        // The list is capped at 15 lines, with a count of the rest, so a long list of blockers
        // doesn't produce an unreadable prompt.
        var sb = new StringBuilder();

        sb.AppendLine("This stocktake can't be canceled yet. These resolutions may already have changed ZENLAVO, and canceling now would leave that change without a record:");
        sb.AppendLine();
        AppendLines(sb, blockers, DescribeBlocker);
        sb.AppendLine();
        sb.Append("Check each item in ZENLAVO, then process the row, or process it as Manual Adjustment, and cancel the stocktake again.");
        return sb.ToString();
    }

    /// <summary>
    /// The item for one blocked row, for the page to say on its own line: its
    /// roll number, style description and colour, which is how the people in
    /// here know it, with its location after.
    /// </summary>
    public static string DescribeItem(ResolutionBlocker blocker)
    {
        // Blank parts are dropped so that no doubled spaces appear. When all three are blank, the
        // item id is used so the line still names something.
        var item = string.Join(" ", new[] { blocker.RollItemNum, blocker.StyleDesc, blocker.Color }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim()));
        if (item.Length == 0)
        {
            item = "Item " + blocker.ItemId;
        }

        // The location is added only when present, so no dangling "at" is shown.
        return string.IsNullOrWhiteSpace(blocker.Location) ? item : item + " at " + blocker.Location!.Trim();
    }

    /// <summary>What is wrong with the row, read from the reason it was blocked.</summary>
    public static string DescribeReason(string reason)
        => reason switch
        {
            "OutcomeUnknown" => "Boost sent this change to ZENLAVO but never heard back.",
            "Processing" => "This row is being processed right now.",
            "PurchaseOrderSaved" => "This row has a purchase order saved in ZENLAVO that has not been received.",
            "ZenlavoLockHeld" => "This row has an ZENLAVO record lock that has not been released.",
            _ => "This row needs attention."
        };

    private static string DescribeBlocker(ResolutionBlocker blocker)
        => "- " + DescribeItem(blocker) + ": " + DescribeReason(blocker.Reason);

    private static void AppendLines(StringBuilder sb, IReadOnlyList<ResolutionBlocker> rows, Func<ResolutionBlocker, string> describe)
    {
        foreach (var blocker in rows.Take(MaxListed))
        {
            sb.AppendLine(describe(blocker));
        }

        if (rows.Count > MaxListed)
        {
            // Example: 20 blockers list 15 rows and then "... and 5 more".
            sb.AppendLine($"... and {rows.Count - MaxListed} more");
        }
    }
}
