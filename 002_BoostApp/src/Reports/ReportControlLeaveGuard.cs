using Boost.App.Core.Models;

namespace Boost.App.Reports;

/// <summary>
/// Pure guard rules for shell/control leave-protection and navigation replacement.
/// Kept independent so the behaviour is testable without a WPF shell host.
/// </summary>
public static class ReportControlLeaveGuard
{
    /// <summary>Returns a non-null reason when the current control content vetoes leaving.</summary>
    public static string? BlockedReason(object? content)
        => (content as IReportControl)?.LeaveBlockedReason;

    /// <summary>
    /// True when activating the navigation item would replace the main content region
    /// (Action/system-tool commands do not replace content, so they are never guarded).
    /// </summary>
    public static bool ReplacesContent(NavigationItemType type, string? targetContent, bool isAlreadyShowing)
        => type != NavigationItemType.Action
           && !string.IsNullOrEmpty(targetContent)
           && targetContent != "AiAssistant"   // AI assistant is a dialog, not a main-content replacement
           && !isAlreadyShowing;

    /// <summary>
    /// The reason to veto ordinary navigation, or null when navigation is allowed.
    /// Only content-replacing navigation is ever vetoed.
    /// </summary>
    public static string? NavigationBlockedReason(
        object? currentContent, NavigationItemType type, string? targetContent, bool isAlreadyShowing)
    {
        // Check the navigation kind before asking the screen, so commands, empty targets, the
        // assistant dialog and an already shown page pass even while the current screen refuses to
        // be left.
        if (!ReplacesContent(type, targetContent, isAlreadyShowing))
        {
            return null;
        }

        // A null result means leaving is allowed, including when the current content is null or
        // not an IReportControl.
        return BlockedReason(currentContent);
    }
}
