/*
 * Stores Documentation-window geometry as JSON, by default under the local application data
 * folder, and checks whether saved bounds would still show on screen. Load returns null when the
 * file is missing or when reading or parsing throws one of the listed exception types. Save
 * creates the folder first, then writes. IsVisibleOn tests a fixed-height strip along the window's
 * top edge, and CenterIn gives a centred position.
 */
using System.Collections.Generic;
using System.Windows;
using System.Text.Json;

namespace Boost.App.Documentation.Views;

public static class DocsWindowPlacement
{
    private const double TitleAreaHeight = 50;
    private const double MinVisibleTitleWidth = 100;

    public static string DefaultFilePath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Boost", "docs_window.json");

    public static DocsWindowBounds? Load(string filePath)
    {
        try
        {
            return System.IO.File.Exists(filePath)
                ? JsonSerializer.Deserialize<DocsWindowBounds>(System.IO.File.ReadAllText(filePath))
                : null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or JsonException or System.NotSupportedException)
        {
            return null;
        }
    }

    public static void Save(string filePath, DocsWindowBounds bounds)
    {
        // A bare file name has no folder part, so CreateDirectory is skipped. Write failures reach
        // the caller.
        var folder = System.IO.Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(folder))
            System.IO.Directory.CreateDirectory(folder);
        System.IO.File.WriteAllText(filePath, JsonSerializer.Serialize(bounds));
    }

    /// <summary>
    /// A negative offset is clamped to zero. For an 800x600 window in a 1920x1080 area at the
    /// origin, this gives (560, 240). A larger window is placed at the area's corner.
    /// </summary>
    public static Point CenterIn(Rect area, double width, double height) => new(
        area.Left + System.Math.Max(0, (area.Width - width) / 2),
        area.Top + System.Math.Max(0, (area.Height - height) / 2));

    // Whether the title area of these bounds is meaningfully visible on
    // the given screen area.
    public static bool IsVisibleOn(DocsWindowBounds bounds, Rect virtualScreen)
    {
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top)
            || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
            || bounds.Width <= 0 || bounds.Height <= 0) return false;
        // The strip is 50 high, whatever the window's height.
        var title = new Rect(bounds.Left, bounds.Top, bounds.Width, TitleAreaHeight);
        title.Intersect(virtualScreen);
        // The strip must overlap at least 100 wide and its full height. A window whose left edge
        // is at 1870 on a screen 1920 wide leaves only 50 visible, so the check fails.
        return !title.IsEmpty && title.Width >= MinVisibleTitleWidth && title.Height >= TitleAreaHeight;
    }
}

/// <summary>Persisted Documentation-window geometry.</summary>
public sealed record DocsWindowBounds(
    double Left, double Top, double Width, double Height, bool Maximized,
    double? NavPaneWidth = null, double? OutlinePaneWidth = null,
    IReadOnlyList<string>? CollapsedModules = null);
