using System;

namespace Boost.App.Documentation.Views;

/// <summary>PURE pane sizing with a content-floor cascade. Two panes
/// share the available width; when they do not fit, they are shrunk
/// down to their minimums.</summary>
public static class DocsPaneLayout
{
    /// <summary>Fit <paramref name="nav"/>+<paramref name="outline"/>
    /// into <paramref name="room"/>: outline first shrinks only down to
    /// its floor, then nav down to ITS floor, never below either.</summary>
    public static (double Nav, double Outline) Fit(double nav, double outline, double navMin, double outlineMin, double room)
    {
        // Example: nav 300 and outline 250 in room 450 gives over 100; with outline floor 200,
        // outline gives 50, then nav gives the remaining 50.
        var over = nav + outline - room;
        if (over <= 0) return (nav, outline);
        var takeOut = Math.Min(over, Math.Max(0, outline - outlineMin));
        // If both panes reach their floors, the sum can still exceed room; the result is never
        // pushed below either minimum.
        var takeNav = Math.Min(over - takeOut, Math.Max(0, nav - navMin));
        return (nav - takeNav, outline - takeOut);
    }
}
