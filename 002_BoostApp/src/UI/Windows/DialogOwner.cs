using System.Windows;

namespace Boost.App.UI.Windows
{
    /// <summary>The window a dialog opened from anywhere should belong to.</summary>
    public static class DialogOwner
    {
        /// <summary>The application's active window, else its visible main window, else null.</summary>
        public static Window? Resolve()
        {
            var app = Application.Current;
            if (app is null) return null;
            return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                   ?? (app.MainWindow is { IsVisible: true } main ? main : null);
        }
    }
}
