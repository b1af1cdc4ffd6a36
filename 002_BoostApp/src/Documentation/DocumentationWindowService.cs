/*
 * Keeps at most one documentation window. The first Open creates the window. Later calls bring the
 * existing window forward, switch it to the given help key and refresh it in the background. The
 * Closed handler clears the field, so the next Open builds a new window. The extension wraps Open
 * so that any failure reaches the user as an error box rather than an exception.
 */
using System.Windows;
using Boost.App.Documentation.ViewModels;
using Boost.App.Documentation.Views;
using Boost.App.UI.Windows;

namespace Boost.App.Documentation;

/// <summary>The one documentation window of the process: opened on demand, reused for every help key, closed at logout.</summary>
public sealed class DocumentationWindowService : IDocumentationWindowService
{
    private readonly DocsSessionCheck _sessionCheck;
    private DocumentationWindow? _window;

    public DocumentationWindowService(DocsSessionCheck sessionCheck) => _sessionCheck = sessionCheck;

    public void Open(string? helpKey = null)
    {
        if (_window is { } window)
        {
            if (helpKey is not null) window.OpenHelpKey(helpKey);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            window.RefreshInBackground();
            return;
        }

        _window = new DocumentationWindow(new DocumentationViewModel(_sessionCheck), helpKey);
        // Without clearing the field on close, a later Open would try to reuse a window that is
        // already closed.
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    public void Close() => _window?.Close();
}

public static class DocumentationWindowServiceExtensions
{
    /// <summary>Opens the documentation, telling the user when it cannot be opened.</summary>
    public static void OpenOrShowError(this IDocumentationWindowService service, string? helpKey = null)
    {
        try
        {
            service.Open(helpKey);
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"The documentation could not be opened: {ex.Message}", "Documentation",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, exception: ex);
        }
    }
}
