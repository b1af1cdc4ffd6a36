using Boost.App.Core.Services;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using TextDataFormat = System.Windows.TextDataFormat;

namespace Boost.App.UI.Windows
{
    public partial class SplashScreen : Window
    {
        #region Private Fields ///////////////////////////////////////////////////////////////

        private const double FadeOutDuration = 0.5;
        private readonly DispatcherTimer _fadeOutTimer;

        #endregion Private Fields ///////////////////////////////////////////////////////////////

        #region Public Constructors ///////////////////////////////////////////////////////////////

        public SplashScreen()
        {
            InitializeComponent();

            // Initialize fade-out timer
            _fadeOutTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(10)
            };
            _fadeOutTimer.Tick += FadeOutTimer_Tick;

            // Ensure the SplashScreen stays on top of other windows
            Topmost = true;

            // Position is set manually on the launch monitor
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        #endregion Public Constructors ///////////////////////////////////////////////////////////////

        #region Protected Methods ///////////////////////////////////////////////////////////////

        // Prevent closing if still visible
        protected override void OnClosing(CancelEventArgs e)
        {
            // While a fade is running and the window is still visible, close requests are
            // cancelled so the fade can finish; the tick itself calls Close once opacity reaches
            // zero, which then passes this check.
            if (Opacity > 0.01 && _fadeOutTimer.IsEnabled)
                e.Cancel = true;
            base.OnClosing(e);
        }

        #endregion Protected Methods ///////////////////////////////////////////////////////////////

        #region Private Methods ///////////////////////////////////////////////////////////////

        // Handle fade-out animation
        private void FadeOutTimer_Tick(object sender, EventArgs e)
        {
            // Dropping 0.02 every 10 ms takes about 50 ticks, roughly 0.5 s from full opacity, so
            // the fade length comes from these two numbers and FadeOutDuration does not drive it.
            Opacity -= 0.02;

            if (Opacity <= 0)
            {
                _fadeOutTimer.Stop();
                // Opacity is already at or below zero here, so OnClosing lets this close through.
                Close();
            }
        }

        public void UpdateLoadingMessage(string message)
        {
            // Empty or whitespace messages leave the previous text showing.
            if (string.IsNullOrWhiteSpace(message)) return;

            // Simply invoke on UI thread - let WPF handle the rendering
            if (Dispatcher.CheckAccess())
            {
                LoadingText.Text = message;
            }
            else
            {
                // Calls from other threads are queued rather than waited on, so the caller never
                // blocks on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingText.Text = message;
                }), DispatcherPriority.Normal);
            }
        }

        // Start fade-out when closing
        public void CloseSplashScreen()
        {
            _fadeOutTimer.Start();
        }

        // Force close without animation
        public void ForceClose()
        {
            // The timer is stopped first so OnClosing sees no running fade and cannot cancel the
            // close.
            _fadeOutTimer.Stop();
            Close();
        }

        // Shows the splash screen and performs a guaranteed layout pass.
        private static SplashScreen ShowSplashScreen()
        {
            var splash = new SplashScreen();

            // Show and force full layout so ActualWidth/ActualHeight are accurate
            splash.Show();
            // The window must be shown and measured before centering, because ActualWidth and
            // ActualHeight are zero until a layout pass has run.
            splash.UpdateLayout();

            // Get the center of the launch monitor
            Point monitorCenter = WindowPositionManager.GetLaunchMonitorCenter(splash);

            // Position using accurate sizes
            splash.Left = (monitorCenter.X) - ((splash.ActualWidth) / 2);
            // Centering on a monitor with center (960, 540) and a 400x300 window puts the top-left
            // corner at (760, 390).
            splash.Top = (monitorCenter.Y) - ((splash.ActualHeight) / 2);

            // second update layout to ensure we go to the correct monitor
            splash.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            return splash;
        }

        public static SplashScreen ShowSplashScreen(string initialMessage)
        {
            var splash = ShowSplashScreen();
            // The initial message is set after positioning, so it does not affect the size used
            // for centering.
            splash.UpdateLoadingMessage(initialMessage);
            return splash;
        }

        #endregion Private Methods ///////////////////////////////////////////////////////////////
    }
}
