/*
 * Hosts a web chat page in a WebView2 control inside a branded window, with a spinner shown until
 * the first navigation finishes. On load it gets a browser environment for a fixed folder name and
 * seeds the signed-in session into the page's origin through PortalSessionSeeder. It then
 * navigates to a URL built from configuration, after wiring browser events and an
 * authentication-change subscription that forwards to the seeder on the UI thread. Messages from
 * the expected origin either end the session and return to login, or record a feature open. A
 * render crash gets one reload, while a second crash or a browser process exit shows a fixed error
 * and closes. Closing drops the subscription and browser handlers, and Closed clears the seeded
 * session before disposing the control.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Native window hosting the portal's AI chat (<c>/embed/chat</c>) in a WebView2.
    /// </summary>
    public partial class AiChatWindow : BrandWindow
    {
        private readonly IAuthenticationService _authService;
        private readonly IFeatureAccessRecorder _featureAccessRecorder;
        private readonly string _embedUrl;
        /// <summary>
        /// Scheme, host and port of the embed URL; incoming messages are checked against it, and it
        /// is handed to the seeder.
        /// </summary>
        private readonly string _expectedOrigin;

        /// <summary>
        /// Null means no spinner is running; StartLoadingAnimation returns early when it is set,
        /// and StopLoadingAnimation resets it.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard? _spinnerStoryboard;
        /// <summary>
        /// Created only after the core browser is ready. It is set back to null after a browser
        /// exit or on close, which turns ClearSessionAsync into a completed no-op.
        /// </summary>
        private PortalSessionSeeder? _seeder;
        /// <summary>
        /// Kept in a field so the exact lambda instance can be removed again with -=.
        /// </summary>
        private EventHandler<AuthenticationStateChangedEventArgs>? _authStateChangedHandler;
        /// <summary>
        /// Lets both the Closing path and the browser-exit path call UnsubscribeFromAuthChanges
        /// without removing the handler twice.
        /// </summary>
        private bool _authSubscriptionActive;
        /// <summary>
        /// Set on browser process exit; later failure callbacks and the detach step in Closing then
        /// skip the dead core.
        /// </summary>
        private bool _browserFailed;
        /// <summary>
        /// Never reset, so only one automatic reload is made per window, however long ago it
        /// happened.
        /// </summary>
        private bool _renderReloadAttempted;
        private bool _closing;
        /// <summary>
        /// The same key must be passed to GetAsync and Invalidate so both act on the same
        /// environment.
        /// </summary>
        private const string WebViewFolderName = "WebView2-AiChat";

        public AiChatWindow(IAuthenticationService authService, IFeatureAccessRecorder featureAccessRecorder, IConfiguration configuration)
        {
            _authService = authService;
            _featureAccessRecorder = featureAccessRecorder;
            var baseUrl = configuration["AiChat:PortalBaseUrl"] ?? "http://localhost:5173";
            var embedPath = configuration["AiChat:EmbedChatPath"] ?? "/embed/chat";
            _embedUrl = baseUrl.TrimEnd('/') + embedPath;
            _expectedOrigin = new Uri(_embedUrl).GetLeftPart(UriPartial.Authority);

            InitializeComponent();

            Loaded += OnLoaded;
            Closing += OnWindowClosing;
            Closed += OnWindowClosed;

            // Started after InitializeComponent so the named SpinnerRotation target exists. It
            // stops once navigation completes or on any failure path.
            StartLoadingAnimation();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Tint the brand title bar lighter than the theme default to match the
            // window body. Done here (rather than XAML) because BrandWindow's default
            // template already contains the TitleBarGrid panel.
            if (Template?.FindName("TitleBarGrid", this) is Panel titleBar)
            {
                titleBar.Background = (Brush)FindResource("Brand.Primary.Light.Brush");
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var environment = await WebView2EnvironmentProvider.GetAsync(WebViewFolderName);
                await ChatWebView.EnsureCoreWebView2Async(environment);

                // The seeder gets a getter rather than the core object, so it reads
                // ChatWebView.CoreWebView2 each time it runs.
                _seeder = new PortalSessionSeeder(_authService, () => ChatWebView.CoreWebView2, _expectedOrigin);
                // Seeding runs before the first navigation so the portal starts with the session
                // already in place; there is no current document to apply it to yet.
                await _seeder.SeedAsync(applyToCurrentDocument: false);

                ChatWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                ChatWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                ChatWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                ChatWebView.CoreWebView2.ProcessFailed += OnProcessFailed;

                // Invoke marshals the seeder call onto this window's UI thread, and the raiser
                // waits until it has run.
                _authStateChangedHandler = (_, e) => Dispatcher.Invoke(() => _seeder!.OnAuthenticationStateChanged(this, e));
                _authService.AuthenticationStateChanged += _authStateChangedHandler;
                _authSubscriptionActive = true;

                // Navigation is started last so all handlers are attached before any browser event
                // can fire.
                ChatWebView.CoreWebView2.Navigate(_embedUrl);
            }
            catch (Exception ex)
            {
                // Any failure from environment creation through starting navigation lands here.
                // The overlay is hidden, the error is shown modally, and the window closes.
                StopLoadingAnimation();
                LoadingOverlay.Visibility = Visibility.Collapsed;
                BoostMessageBox.Show(
                    $"Failed to load AI Assistant: {ex.Message}",
                    "AI Assistant Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    this);
                Close();
            }
        }

        /// <summary>
        /// Clears the portal session seeded into the embedded browser, if any.
        /// </summary>
        public Task ClearSessionAsync() => _seeder?.ClearAsync() ?? Task.CompletedTask;

        /// <summary>
        /// Clears the Portal session and closes the window.
        /// </summary>
        public async Task ClearAndCloseAsync()
        {
            // The clear is awaited while the window and browser are still open, and only then is
            // Close requested.
            await ClearSessionAsync();
            Close();
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // This runs for every completed navigation, including reloads and failed loads,
            // because e.IsSuccess is not checked. Repeating the stop is harmless once the
            // storyboard is null.
            Dispatcher.Invoke(() =>
            {
                StopLoadingAnimation();
                ChatWebView.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            });
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A crafted portal page has no business opening features or forcing a logout.
            if (!PortalWebMessages.IsFromOrigin(e.Source, _expectedOrigin))
                return;

            var raw = e.TryGetWebMessageAsString();

            if (raw == PortalWebMessages.AuthExpired)
            {
                Dispatcher.Invoke(() =>
                {
                    // Close runs first, so the Closing and Closed handlers detach and clear the
                    // seeded session before the login flow starts.
                    Close();
                    ((App)Application.Current).ReturnToLoginAsync("Your session has expired.");
                });
                return;
            }

            // A message that is neither the expiry notice nor a feature-open message is ignored.
            if (PortalWebMessages.TryParseFeatureOpen(raw, out var featureCode, out var subFeature))
                _featureAccessRecorder.RecordOpen(featureCode, subFeature);
        }

        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // 'e' must not outlive this call, so record what the handler needs now.
            var kind = e.ProcessFailedKind;

            // BeginInvoke queues the work and returns at once, so the browser's event callback is
            // not held up by the modal dialog below.
            Dispatcher.BeginInvoke(() =>
            {
                // Does nothing if the window is already closing or the browser is already gone.
                if (_closing || _browserFailed)
                    return;

                if (kind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    if (_renderReloadAttempted)
                    {
                        AppLog.Error("AI Assistant page crashed again after an automatic reload");
                        ShowStoppedMessageAndClose();
                        return;
                    }

                    // The flag is set before Reload, so a crash while reloading is treated as the
                    // second crash.
                    _renderReloadAttempted = true;
                    AppLog.Warn("AI Assistant page crashed; reloading");
                    try
                    {
                        ChatWebView.CoreWebView2.Reload();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Failed to reload the AI Assistant after its page crashed", ex);
                    }
                    // A failed reload is only logged, and the window stays open.
                    return;
                }

                // Failure kinds other than render exit and browser exit are ignored.
                if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    return;

                _browserFailed = true;
                WebView2EnvironmentProvider.Invalidate(WebViewFolderName);
                UnsubscribeFromAuthChanges();
                // With the seeder cleared, OnWindowClosed makes no ClearAsync call against the
                // exited browser.
                _seeder = null;
                AppLog.Error("AI Assistant WebView2 browser process exited unexpectedly");
                ShowStoppedMessageAndClose();
            });
        }

        /// <summary>
        /// A blocking modal dialog owned by this window, then close. The message is a fixed
        /// string, so nothing from the browser is ever formatted into the dialog.
        /// </summary>
        private void ShowStoppedMessageAndClose()
        {
            StopLoadingAnimation();
            LoadingOverlay.Visibility = Visibility.Collapsed;
            BoostMessageBox.Show(
                "The AI Assistant stopped unexpectedly. Reopen it to continue.",
                "AI Assistant Error",
                BoostMessageBoxType.Error,
                BoostMessageBoxButtons.OK,
                this);
            Close();
        }

        private void UnsubscribeFromAuthChanges()
        {
            if (_authSubscriptionActive && _authStateChangedHandler != null)
            {
                _authService.AuthenticationStateChanged -= _authStateChangedHandler;
                _authSubscriptionActive = false;
            }
        }

        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // Set first so any ProcessFailed work still queued returns early.
            _closing = true;
            StopLoadingAnimation();
            UnsubscribeFromAuthChanges();

            // After a browser exit the core is not touched, and its handlers are left as they are.
            if (_browserFailed)
                return;

            // Detach the event handlers so no event from the browser being torn down is
            // handled. Disposing the hosting control itself is deferred to the Closed handler.
            try
            {
                // CoreWebView2 is null if initialization never completed, and the pattern skips
                // that case.
                if (ChatWebView.CoreWebView2 is { } core)
                {
                    core.NavigationCompleted -= OnNavigationCompleted;
                    core.WebMessageReceived -= OnWebMessageReceived;
                    core.ProcessFailed -= OnProcessFailed;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to detach from the AI Assistant WebView2 on close", ex);
            }
        }

        private async void OnWindowClosed(object? sender, EventArgs e)
        {
            // Only reached once WPF has committed to closing this window, so no window
            // is left seeded with a user whose session is already gone.
            try
            {
                // The seeder is null if loading failed before it was created, or after a browser
                // exit. The clear is awaited before Dispose so it runs against a live control.
                if (_seeder != null)
                    await _seeder.ClearAsync();
            }
            catch (Exception)
            {
                // The browser may already be unavailable.
            }
            finally
            {
                _seeder = null;
                // Runs whether or not the clear succeeded, so the control is always disposed on
                // close.
                ChatWebView.Dispose();
            }
        }

        private void StartLoadingAnimation()
        {
            if (_spinnerStoryboard != null)
                return;

            // Turns 0 to 360 degrees once per second and repeats until it is stopped.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };

            _spinnerStoryboard = new System.Windows.Media.Animation.Storyboard();
            _spinnerStoryboard.Children.Add(animation);
            // The target is resolved by name when Begin(this) runs, so the XAML must define a
            // RotateTransform named SpinnerRotation.
            System.Windows.Media.Animation.Storyboard.SetTargetName(animation, "SpinnerRotation");
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                animation,
                new PropertyPath(RotateTransform.AngleProperty));

            _spinnerStoryboard.Begin(this);
        }

        private void StopLoadingAnimation()
        {
            // Stop uses the same containing object that was passed to Begin, so it affects the
            // running storyboard.
            _spinnerStoryboard?.Stop(this);
            _spinnerStoryboard = null;
        }
    }
}
