/*
 * Hosts a web page in a WebView2 control inside the main window. On the first Loaded event it gets
 * the shared browser environment for the descriptor's VirtualHost folder. It then creates a
 * PortalSessionSeeder, seeds the session, subscribes to page messages, process failures and
 * authentication changes, and only then navigates to the descriptor's Url. Page messages count
 * only from the Url's origin: an auth-expired message returns the app to login, and a feature-open
 * message is recorded. A first render crash is reloaded; a later render crash or a browser exit
 * marks NeedsReload and drops the cached environment and the seeder.
 */
using System.Windows;
using System.Windows.Controls;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Boost.App.UI.Windows
{
    /// <summary>One of our web pages hosted in the main window: its key, address, title and browser folder.</summary>
    public sealed record EmbeddedPortalDescriptor(string TargetKey, string Url, string Title, string VirtualHost);

    /// <summary>
    /// Hosts one of our web pages in the main window on the desktop's login, the way the AI
    /// Assistant window does: the session is seeded into the page before it loads, feature opens the
    /// page reports are recorded, and a crashed page is reloaded once. A browser process that dies
    /// leaves the control needing a reload.
    /// </summary>
    public sealed class EmbeddedPortalControl : UserControl, IDisposable
    {
        private readonly IAuthenticationService _authService;
        private readonly IFeatureAccessRecorder _featureAccessRecorder;
        private readonly EmbeddedPortalDescriptor _descriptor;
        private readonly string _expectedOrigin;
        private readonly WebView2 _webView = new();
        private PortalSessionSeeder? _seeder;
        private bool _renderReloadAttempted;
        private bool _disposed;

        public EmbeddedPortalControl(IAuthenticationService authService, IFeatureAccessRecorder featureAccessRecorder, EmbeddedPortalDescriptor descriptor)
        {
            _authService = authService;
            _featureAccessRecorder = featureAccessRecorder;
            _descriptor = descriptor;
            // Scheme, host and port of the page address with no path. It is used both to filter
            // incoming web messages and by the seeder.
            _expectedOrigin = new Uri(descriptor.Url).GetLeftPart(UriPartial.Authority);
            Content = _webView;
            Loaded += OnLoaded;
        }

        public string TargetKey => _descriptor.TargetKey;

        /// <summary>True once the page's browser process has died: showing the target again builds a new control.</summary>
        public bool NeedsReload { get; private set; }

        /// <summary>
        /// Before the page has finished setting up there is no seeder, so this completes at once
        /// with nothing cleared.
        /// </summary>
        public Task ClearSessionAsync() => _seeder?.ClearAsync() ?? Task.CompletedTask;

        public void Dispose()
        {
            // Makes Dispose safe to call more than once.
            if (_disposed) return;
            _disposed = true;
            // Removing a handler that OnLoaded never added has no effect, so this holds even when
            // setup failed or never ran.
            _authService.AuthenticationStateChanged -= OnAuthenticationStateChanged;
            _webView.Dispose();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed first so a later Loaded, e.g. after the control is re-added to the
            // tree, does not set up the browser a second time.
            Loaded -= OnLoaded;
            try
            {
                var environment = await WebView2EnvironmentProvider.GetAsync(_descriptor.VirtualHost);
                await _webView.EnsureCoreWebView2Async(environment);
                // The control may have been disposed during the awaits above; stopping here avoids
                // subscribing a disposed control to anything.
                if (_disposed) return;

                // The seeder reads CoreWebView2 through a delegate each time it needs it, rather
                // than holding the object.
                _seeder = new PortalSessionSeeder(_authService, () => _webView.CoreWebView2, _expectedOrigin);
                // Seeding comes before Navigate so the session is in place as the page starts. No
                // document is loaded yet, so there is none to apply it to.
                await _seeder.SeedAsync(applyToCurrentDocument: false);

                var core = _webView.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false;
                core.WebMessageReceived += OnWebMessageReceived;
                core.ProcessFailed += OnProcessFailed;
                // Subscribed only after setup succeeds, matching the unsubscribe in Dispose.
                _authService.AuthenticationStateChanged += OnAuthenticationStateChanged;
                core.Navigate(_descriptor.Url);
            }
            catch (Exception ex)
            {
                // Any setup failure leaves the control marked so that showing the target again
                // builds a new one.
                NeedsReload = true;
                AppLog.Error($"Failed to load {_descriptor.Title}", ex);
                BoostMessageBox.Show($"Failed to load {_descriptor.Title}: {ex.Message}", _descriptor.Title,
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Authentication events may arrive off the UI thread, so the seeder is driven through the
        /// dispatcher. The event is ignored until the seeder exists.
        /// </summary>
        private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e) =>
            Dispatcher.Invoke(() => _seeder?.OnAuthenticationStateChanged(this, e));

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages whose source is not the page's own origin are dropped unread.
            if (!PortalWebMessages.IsFromOrigin(e.Source, _expectedOrigin))
                return;
            var raw = e.TryGetWebMessageAsString();
            if (raw == PortalWebMessages.AuthExpired)
            {
                // Runs on the UI thread. The returned task is not awaited here.
                Dispatcher.Invoke(() => ((App)Application.Current).ReturnToLoginAsync("Your session has expired."));
                return;
            }
            // A string that is neither auth-expired nor a parsable feature open is ignored.
            if (PortalWebMessages.TryParseFeatureOpen(raw, out var featureCode, out var subFeature))
                _featureAccessRecorder.RecordOpen(featureCode, subFeature);
        }

        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // The kind is read now so the queued work does not depend on the event args later.
            var kind = e.ProcessFailedKind;
            Dispatcher.BeginInvoke(() =>
            {
                // Once the control is marked for rebuild, further failures are ignored, so the
                // user sees one message.
                if (_disposed || NeedsReload) return;
                // The first render crash triggers one reload. A second render crash skips this
                // branch and falls through to the rebuild path below.
                if (kind == CoreWebView2ProcessFailedKind.RenderProcessExited && !_renderReloadAttempted)
                {
                    _renderReloadAttempted = true;
                    AppLog.Warn($"{_descriptor.Title} page crashed; reloading");
                    _webView.CoreWebView2.Reload();
                    return;
                }
                // Failure kinds other than render or browser exit leave the control as it is.
                if (kind is not (CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.BrowserProcessExited))
                    return;

                NeedsReload = true;
                // Drops the cached environment for this folder, so the next control for the same
                // host gets a new one.
                WebView2EnvironmentProvider.Invalidate(_descriptor.VirtualHost);
                // The seeder refers to the dead browser. Without it, ClearSessionAsync completes
                // with nothing to do.
                _seeder = null;
                AppLog.Error($"{_descriptor.Title} browser process exited unexpectedly");
                BoostMessageBox.Show($"{_descriptor.Title} stopped unexpectedly. Open it again to continue.", _descriptor.Title,
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, Window.GetWindow(this));
            });
        }
    }
}
