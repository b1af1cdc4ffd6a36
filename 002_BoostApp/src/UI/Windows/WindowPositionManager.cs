using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Keeps Boost's windows on the monitor it was launched on (the one under the mouse at start),
    /// and remembers the monitor the main window was last closed on.
    /// </summary>
    public static class WindowPositionManager
    {
        private const string SettingsName = "MainWindowPosition";
        private static readonly Lazy<UserSettingsManager> Settings = new(() => new UserSettingsManager());
        private static Rect? _launchWorkArea;

        /// <summary>Records the work area of the monitor under the mouse pointer.</summary>
        public static void CaptureLaunchMonitor()
        {
            _launchWorkArea = GetCursorPos(out var point) ? WorkAreaOf(MonitorFromPoint(point, MonitorDefaultToNearest)) : null;
        }

        /// <summary>The launch monitor's centre in the window's device-independent units.</summary>
        public static Point GetLaunchMonitorCenter(Window window) => Center(_launchWorkArea, VisualTreeHelper.GetDpi(window));

        /// <summary>The launch monitor's centre in device-independent units at the system DPI.</summary>
        public static Point GetMonitorCenter() =>
            Center(_launchWorkArea, Application.Current?.MainWindow is { } main ? VisualTreeHelper.GetDpi(main) : new DpiScale(1, 1));

        /// <summary>Centres the window on the launch monitor once its size is known, before it is drawn.</summary>
        public static void CenterOnLaunchMonitor(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            void Place(object sender, RoutedEventArgs e)
            {
                window.Loaded -= Place;
                var center = GetLaunchMonitorCenter(window);
                window.Left = center.X - window.ActualWidth / 2;
                window.Top = center.Y - window.ActualHeight / 2;
            }
            window.Loaded += Place;
        }

        /// <summary>Saves the work area of the monitor the window is on.</summary>
        public static void SaveCurrentMonitor(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero || WorkAreaOf(MonitorFromWindow(handle, MonitorDefaultToNearest)) is not { } area) return;
            Settings.Value.SaveWindowSettings(SettingsName, new Dictionary<string, object?>
            {
                ["Left"] = area.Left, ["Top"] = area.Top, ["Width"] = area.Width, ["Height"] = area.Height,
            });
            Settings.Value.SaveImmediately();
        }

        /// <summary>
        /// Maximises the window on the monitor it was last closed on, when that monitor is still
        /// there; false when nothing was saved or the monitor is gone.
        /// </summary>
        public static bool RestoreWindowPosition(Window window)
        {
            var saved = Settings.Value.LoadWindowSettings(SettingsName);
            if (saved.Count == 0) return false;
            var area = new Rect(
                UserSettingsManager.GetValue(saved, "Left", 0.0), UserSettingsManager.GetValue(saved, "Top", 0.0),
                UserSettingsManager.GetValue(saved, "Width", 0.0), UserSettingsManager.GetValue(saved, "Height", 0.0));
            var centerPoint = new NativePoint { X = (int)(area.Left + area.Width / 2), Y = (int)(area.Top + area.Height / 2) };
            if (area.Width <= 0 || WorkAreaOf(MonitorFromPoint(centerPoint, MonitorDefaultToNull)) != area) return false;

            var center = Center(area, VisualTreeHelper.GetDpi(window));
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = center.X - window.Width / 2;
            window.Top = center.Y - window.Height / 2;
            window.WindowState = WindowState.Maximized;
            return true;
        }

        private static Point Center(Rect? deviceArea, DpiScale dpi)
        {
            var area = deviceArea ?? new Rect(SystemParameters.WorkArea.Left * dpi.DpiScaleX, SystemParameters.WorkArea.Top * dpi.DpiScaleY,
                SystemParameters.WorkArea.Width * dpi.DpiScaleX, SystemParameters.WorkArea.Height * dpi.DpiScaleY);
            return new Point((area.Left + area.Width / 2) / dpi.DpiScaleX, (area.Top + area.Height / 2) / dpi.DpiScaleY);
        }

        private static Rect? WorkAreaOf(IntPtr monitor)
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return null;
            var work = info.Work;
            return new Rect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top);
        }

        private const uint MonitorDefaultToNull = 0;
        private const uint MonitorDefaultToNearest = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    }
}
