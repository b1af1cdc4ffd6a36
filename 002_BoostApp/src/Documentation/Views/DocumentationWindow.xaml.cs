/*
 * Hosts the offline documentation in a WebView2 control. Once the window loads, it builds the
 * browser environment, locks down the browser settings, hooks the browser events and asks the view
 * model to initialize; after that, the view model's NavigationRequested events drive the browser.
 * Requests to the docs origin are intercepted: the root and .md paths are rendered to HTML per
 * request from the view model's library, and other paths are resolved to bundle files that are
 * read on a worker thread under a deferral. Navigation handlers keep top-level pages on the docs
 * origin, allow frames only from the privacy-enhanced YouTube embed origin, cancel downloads and
 * send user-initiated outside links to the system browser. The _webViewReady, _browserFailed and
 * _closing flags gate every entry point, and closing saves the placement before the events are
 * detached and the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Boost.App.Core.Logging;
using Boost.App.Documentation.Content;
using Boost.App.Documentation.ViewModels;
using Boost.App.UI.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Boost.App.Documentation.Views;

/// <summary>
/// Documentation window: the offline bundle is served over the https://docs.boost.example/ origin by intercepting
/// WebResourceRequested, privacy-enhanced YouTube embeds may load in frames, downloads are blocked and user-initiated
/// navigations outside the bundle go to the system browser.
/// </summary>
public partial class DocumentationWindow : BrandWindow
{
    /// <summary>
    /// Key passed to the environment provider; the same key is used to invalidate the shared
    /// environment after a browser crash, so both uses must stay in step.
    /// </summary>
    private const string WebViewFolderName = "WebView2-Docs";
    /// <summary>
    /// Used with a trailing wildcard as the request filter, so every request under this origin
    /// reaches OnWebResourceRequested; IsDocsUri checks the host on its own instead of using this
    /// text.
    /// </summary>
    private const string DocsOrigin = "https://docs.boost.example/";
    /// <summary>
    /// Matched as a case-insensitive prefix that includes the trailing slash, so a host that merely
    /// begins with the same text does not match.
    /// </summary>
    private const string YouTubeEmbedOrigin = "https://www.youtube-nocookie.com/";

    /// <summary>
    /// Sent with every response, including rendered pages and 404s: no scripts, images only from
    /// the docs origin or data URIs, inline styles only, and frames only from the embed origin.
    /// </summary>
    private const string BundleContentSecurityPolicy =
        "default-src 'none'; img-src https://docs.boost.example data:; style-src 'unsafe-inline'; " +
        "frame-src https://www.youtube-nocookie.com; script-src 'none'; base-uri 'none'; form-action 'none'";

    /// <summary>
    /// Navigations that reach DOMContentLoaded within this delay never show the progress bar.
    /// </summary>
    private static readonly TimeSpan LoadingBarDelay = TimeSpan.FromMilliseconds(150);

    private readonly DocumentationViewModel _vm;
    /// <summary>
    /// Restarted for each docs navigation and stopped by the matching load events or by closing.
    /// </summary>
    private readonly DispatcherTimer _loadingBarDelay = new() { Interval = LoadingBarDelay };
    /// <summary>
    /// Holds the latest help key until the browser is ready; it is handed to InitializeAsync and
    /// then cleared.
    /// </summary>
    private string? _pendingHelpKey;
    /// <summary>
    /// WPF can raise Loaded more than once, and initialization must run only once.
    /// </summary>
    private bool _initStarted;
    /// <summary>
    /// True only after all browser events are wired; it is cleared on close so in-flight work sees
    /// IsWebViewGone.
    /// </summary>
    private bool _webViewReady;
    private bool _browserFailed;
    /// <summary>
    /// Allows a single automatic reload after a render crash; a second crash closes the window.
    /// </summary>
    private bool _renderReloadAttempted;
    private bool _closing;
    /// <summary>
    /// Remembers whether a minimized window will restore maximized, so a placement saved while
    /// minimized keeps the maximized flag.
    /// </summary>
    private bool _restoresToMaximized;
    /// <summary>
    /// Id of the latest docs navigation; only that navigation's load events hide the progress bar.
    /// </summary>
    private ulong _loadingNavigationId;
    /// <summary>
    /// Set when the loaded bundle path changes, so the next navigation to the page already shown
    /// reloads it instead of navigating.
    /// </summary>
    private bool _bundleChangedSinceNavigation;

    public DocumentationWindow(DocumentationViewModel vm, string? helpKey)
    {
        _vm = vm;
        _pendingHelpKey = helpKey;
        InitializeComponent();
        DataContext = vm;
        // Runs after InitializeComponent because it sets the XAML-named columns.
        ApplySavedPlacement();

        // Window events are wired here; the browser events are wired later, in OnLoaded, once the
        // core exists.
        _loadingBarDelay.Tick += OnLoadingBarDelayElapsed;
        StateChanged += OnWindowStateChanged;
        Loaded += OnLoaded;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
    }

    /// <summary>Navigates to a contextual help key. Keys received while the WebView is still initializing are queued.</summary>
    public void OpenHelpKey(string helpKey)
    {
        // Before readiness a newer key replaces any queued one, so only the last request is
        // opened.
        if (!_webViewReady)
        {
            _pendingHelpKey = helpKey;
            return;
        }
        _vm.OpenHelpKey(helpKey);
    }

    /// <summary>Notifies the open, not closing, documentation window that the bundle on disk changed.</summary>
    public async void RefreshInBackground()
    {
        // Ignored before readiness, after a browser crash or while closing. As an async void
        // method, it catches and logs every failure so none reaches the dispatcher.
        if (!_webViewReady || _browserFailed || _closing) return;
        try
        {
            await _vm.RefreshIfStaleAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Background documentation refresh failed", ex);
        }
    }

    private void ApplySavedPlacement()
    {
        // A null result leaves the XAML defaults in place.
        var bounds = DocsWindowPlacement.Load(DocsWindowPlacement.DefaultFilePath);
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (bounds == null) return;
        // Pane widths and collapsed modules are restored even when the saved rectangle is
        // off-screen; only position and size are skipped in that case.
        ApplyPaneWidth(NavColumn, bounds.NavPaneWidth);
        ApplyPaneWidth(OutlineColumn, bounds.OutlinePaneWidth);
        _vm.RestoreCollapsedModules(bounds.CollapsedModules ?? Array.Empty<string>());
        // When IsVisibleOn rejects the saved rectangle on the current virtual screen, the window
        // keeps its default startup location.
        if (!DocsWindowPlacement.IsVisibleOn(bounds, virtualScreen)) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        // Left, Top, Width and Height are set first, so they become the restore bounds of the
        // maximized window.
        if (bounds.Maximized)
        {
            WindowState = WindowState.Maximized;
            _restoresToMaximized = true;
        }
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimized is skipped so the flag keeps the state from before minimizing: maximized then
        // minimized stays true, normal then minimized stays false.
        if (WindowState != WindowState.Minimized) _restoresToMaximized = WindowState == WindowState.Maximized;
    }

    private void OnWindowContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        // Columns 1 and 3 hold the widths that are not panes; these are subtracted along with the
        // article's minimum.
        double freeColumnsWidth = ContentGrid.ColumnDefinitions[1].ActualWidth + ContentGrid.ColumnDefinitions[3].ActualWidth;
        // Example: content 1200 wide, article minimum 400, other columns 10 in total, leaves 790
        // for the two panes.
        double availablePanesWidth = WindowContent.ActualWidth - ArticleColumn.MinWidth - freeColumnsWidth;
        (double navWidth, double outlineWidth) = DocsPaneLayout.Fit(NavColumn.Width.Value, OutlineColumn.Width.Value,
            NavColumn.MinWidth, OutlineColumn.MinWidth, availablePanesWidth);
        // Panes are only ever shrunk here, never widened, so a larger window keeps the user's
        // chosen widths.
        if (navWidth < NavColumn.Width.Value) NavColumn.Width = new GridLength(navWidth);
        if (outlineWidth < OutlineColumn.Width.Value) OutlineColumn.Width = new GridLength(outlineWidth);
    }

    private static void ApplyPaneWidth(ColumnDefinition column, double? width)
    {
        // Null, NaN, infinite, zero and negative values are ignored, so a bad saved file cannot
        // collapse a pane.
        if (width is double value && double.IsFinite(value) && value > 0) column.Width = new GridLength(value);
    }

    private void SavePlacement()
    {
        try
        {
            // Left, Top, Width and Height do not describe the normal size while maximized or
            // minimized, so RestoreBounds is used instead.
            Rect bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            // An empty rectangle has no usable bounds and is not saved.
            if (bounds.IsEmpty) return;
            bool maximized = WindowState == WindowState.Maximized ||
                             (WindowState == WindowState.Minimized && _restoresToMaximized);
            // Saves the actual pane widths, including any shrinking done on resize.
            DocsWindowPlacement.Save(DocsWindowPlacement.DefaultFilePath,
                new DocsWindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height, maximized,
                    NavColumn.ActualWidth, OutlineColumn.ActualWidth, _vm.GetCollapsedModuleFolders()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Failed to save the documentation window placement: " + ex.Message);
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initStarted) return;
        _initStarted = true;
        // With _webViewReady still false, this shows the loading overlay while the browser starts.
        UpdateOverlays();
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where the WebView2
            // control and its core must be used.
            CoreWebView2Environment environment = await
                WebView2EnvironmentProvider.GetAsync(WebViewFolderName).ConfigureAwait(true);
            await DocsWebView.EnsureCoreWebView2Async(environment);
            // A window closed during the async setup stops here, before events are attached to a
            // control that is being disposed.
            if (_closing) return;

            CoreWebView2 core = DocsWebView.CoreWebView2;
            CoreWebView2Settings settings = core.Settings;
            // Dev tools, the status bar, web messages and host objects are off; default context
            // menus stay on but are trimmed in OnContextMenuRequested.
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.IsZoomControlEnabled = true;
            settings.IsWebMessageEnabled = false;
            settings.AreHostObjectsAllowed = false;
            // All resource contexts are filtered, so pages, images, styles and frames on the docs
            // origin are all served by this window.
            core.AddWebResourceRequestedFilter(DocsOrigin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.DOMContentLoaded += OnDomContentLoaded;
            core.NavigationCompleted += OnNavigationCompleted;
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ContextMenuRequested += OnContextMenuRequested;
            core.SourceChanged += OnSourceChanged;
            core.HistoryChanged += OnHistoryChanged;
            core.ProcessFailed += OnProcessFailed;
            core.DownloadStarting += OnDownloadStarting;

            // View model events are attached only after the browser is wired, so navigation
            // requests arrive only when they can be carried out.
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.NavigationRequested += OnNavigationRequested;
            // Set before InitializeAsync so navigations requested during initialization are
            // carried out, and later OpenHelpKey calls go straight to the view model.
            _webViewReady = true;
            UpdateOverlays();
            await _vm.InitializeAsync(_pendingHelpKey);
            // Cleared so the initial key is not reused.
            _pendingHelpKey = null;
        }
        catch (Exception ex)
        {
            // Failures caused by closing during setup end silently; other failures hide the
            // spinner, show the error and close the window.
            if (_closing) return;
            AppLog.Error("Failed to initialize the documentation window", ex);
            LoadingOverlay.Visibility = Visibility.Collapsed;
            BoostMessageBox.Show("Failed to load the documentation: " + ex.Message, "Documentation Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
            Close();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DocumentationViewModel.LoadedBundlePath):
                // Only flagged here; the flag is consumed by the next OnNavigationRequested.
                _bundleChangedSinceNavigation = true;
                break;
            case nameof(DocumentationViewModel.IsLoading):
            case nameof(DocumentationViewModel.IsUnavailable):
                UpdateOverlays();
                break;
        }
    }

    private void UpdateOverlays()
    {
        bool unavailable = _vm.IsUnavailable;
        // Unavailable takes precedence. Loading covers both browser startup and view model
        // loading: not ready and available shows the loading overlay, while unavailable shows only
        // the unavailable overlay.
        bool loading = !unavailable && (!_webViewReady || _vm.IsLoading);
        LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        UnavailableOverlay.Visibility = unavailable ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the control's layout slot while an overlay covers it.
        DocsWebView.Visibility = loading || unavailable ? Visibility.Hidden : Visibility.Visible;
    }

    private void OnNavigationRequested(object? sender, Uri uri)
    {
        if (!_webViewReady || _browserFailed) return;
        CoreWebView2 core = DocsWebView.CoreWebView2;
        // After the bundle changed, the page already shown is reloaded so it picks up the new files.
        bool sameUri = string.Equals(core.Source, uri.AbsoluteUri, StringComparison.Ordinal);
        // Source and target are compared ordinally as absolute URIs.
        bool bundleChanged = _bundleChangedSinceNavigation && sameUri;
        // Cleared on every navigation, so only the first navigation after a bundle change can
        // trigger a reload.
        _bundleChangedSinceNavigation = false;
        if (bundleChanged)
            core.Reload();
        else
            core.Navigate(uri.AbsoluteUri);
    }

    // ----- Offline bundle delivery -----
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Runs on the UI thread; the environment builds every response, including the 404s.
        CoreWebView2Environment environment = DocsWebView.CoreWebView2.Environment;
        try
        {
            // Unparsable URIs are answered with 404.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? requestUri))
            {
                e.Response = NotFoundResponse(environment);
                return;
            }
            // The unescaped path routes rendered pages, while the raw AbsolutePath goes to the
            // file resolver.
            string requestPath = Uri.UnescapeDataString(requestUri.AbsolutePath);
            // Example: "/" renders the home page, and "/guide/intro.md" or ".MD" renders the
            // article that FindArticle returns for that path.
            if (requestPath == "/" || requestPath.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                // The home page and the articles are rendered per request from the current library.
                e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(RenderPage(requestPath))), 200, "OK",
                    Headers("text/html; charset=utf-8", "no-store"));
                return;
            }
            // All other requests are files of the loaded bundle.
            string? bundleRoot = _vm.LoadedBundlePath;
            // Answers 404 when no bundle is loaded or when the resolver rejects the path.
            if (bundleRoot == null || !DocsResourceResolver.TryResolveFile(bundleRoot, requestUri.AbsolutePath, out string? fullPath))
            {
                e.Response = NotFoundResponse(environment);
                return;
            }
            // The file is read on a worker thread while the request is deferred.
            CoreWebView2Deferral deferral = e.GetDeferral();
            // The task is discarded because it handles and logs its own failures.
            _ = ServeBundleFileAsync(e, deferral, environment, bundleRoot, fullPath);
        }
        catch (Exception ex)
        {
            // Covers synchronous failures before any deferral is taken.
            AppLog.Error("Failed to serve documentation request " + e.Request.Uri, ex);
            e.Response = NotFoundResponse(environment);
        }
    }

    private async Task ServeBundleFileAsync(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Deferral deferral,
        CoreWebView2Environment environment, string bundleRoot, string fullPath)
    {
        try
        {
            MemoryStream? content = null;
            Exception? readError = null;
            try
            {
                // The file is read off the UI thread, and ConfigureAwait(true) returns to the UI
                // thread to set the response. Read errors are kept, not thrown, so the close state
                // is checked first.
                content = await Task.Run(() => ReadBundleFileAsync(fullPath)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                readError = ex;
            }
            // The window may have closed or the browser may have exited while the file was read.
            if (IsWebViewGone) return;
            // While closing, a read error is not logged and the request gets a 404.
            if (_closing)
            {
                TrySetNotFound(e, environment);
                return;
            }
            if (readError != null)
            {
                LogReadError(bundleRoot, fullPath, readError);
                e.Response = NotFoundResponse(environment);
                return;
            }
            // The content is non-null here because the read succeeded. Bundle files use no-cache,
            // while rendered pages use no-store.
            e.Response = environment.CreateWebResourceResponse(content, 200, "OK",
                Headers(DocsResourceResolver.GetContentType(fullPath), "no-cache"));
        }
        catch (Exception ex)
        {
            // Failures after the browser is gone are dropped, and failures while closing are
            // answered without logging.
            if (IsWebViewGone) return;
            if (!_closing) AppLog.Error("Failed to serve documentation file " + RelativeBundlePath(bundleRoot, fullPath), ex);
            TrySetNotFound(e, environment);
        }
        finally
        {
            try
            {
                // Reached after every early return, so each deferred request is completed exactly
                // here.
                deferral.Complete();
            }
            catch (Exception ex) when (IsWebViewGone || _closing)
            {
                AppLog.Warn("Documentation request was not completed after the window closed: " + ex.GetType().Name);
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to complete a documentation request", ex);
            }
        }
    }

    /// <summary>True once the WebView2 can no longer be used, after the window closed or the browser process exited.</summary>
    private bool IsWebViewGone => !_webViewReady || _browserFailed;

    /// <summary>Answers a request with 404, logging instead of throwing when that fails.</summary>
    private void TrySetNotFound(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Environment environment)
    {
        // Used from error paths, so a failure here is logged rather than thrown.
        try
        {
            e.Response = NotFoundResponse(environment);
        }
        catch (Exception ex)
        {
            if (_closing || IsWebViewGone)
                AppLog.Warn("Documentation request could not be answered while the window closed: " + ex.GetType().Name);
            else
                AppLog.Error("Failed to answer a documentation request after an error", ex);
        }
    }

    /// <summary>
    /// A missing file or folder is a warning without a stack trace; any other read failure is an
    /// error.
    /// </summary>
    private static void LogReadError(string bundleRoot, string fullPath, Exception error)
    {
        string relativePath = RelativeBundlePath(bundleRoot, fullPath);
        if (error is FileNotFoundException or DirectoryNotFoundException)
            AppLog.Warn("Documentation file " + relativePath + " was not found: " + error.GetType().Name);
        else
            AppLog.Error("Failed to read documentation file " + relativePath, error);
    }

    /// <summary>
    /// Example: root "b" and file "b\img\a.png" give "img/a.png" in the logs.
    /// </summary>
    private static string RelativeBundlePath(string bundleRoot, string fullPath)
        => Path.GetRelativePath(bundleRoot, fullPath).Replace('\\', '/');

    private static async Task<MemoryStream> ReadBundleFileAsync(string fullPath)
    {
        // The whole file is buffered in memory, so the file handle is released before the response
        // is handed to the browser.
        var content = new MemoryStream();
        // Shared read, write and delete let the bundle be replaced or removed while a file is
        // being read.
        await using var file = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await file.CopyToAsync(content).ConfigureAwait(false);
        // Rewound so the browser reads the stream from its start.
        content.Position = 0;
        return content;
    }

    /// <summary>
    /// Headers are joined with CRLF as one block, with no trailing separator after the last header.
    /// </summary>
    private static string Headers(string contentType, string cacheControl)
        => $"Content-Type: {contentType}\r\n" +
           $"Cache-Control: {cacheControl}\r\n" +
           $"Content-Security-Policy: {BundleContentSecurityPolicy}\r\n" +
           "X-Content-Type-Options: nosniff";

    private string RenderPage(string path)
    {
        // Today's date in the current culture's short date format is passed to every renderer.
        string timestamp = DateTime.Now.ToString("d", CultureInfo.CurrentCulture);
        DocsLibrary? library = _vm.Library;
        // With no library loaded, every path, including "/", renders the not-found page.
        if (library is null) return DocsRenderer.RenderNotFound(path, timestamp);
        if (path == "/") return DocsRenderer.RenderHome(library, timestamp);
        DocsArticle? article = library.FindArticle(path);
        return article is not null ? DocsRenderer.RenderArticle(article, timestamp) : DocsRenderer.RenderNotFound(path, timestamp);
    }

    private static CoreWebView2WebResourceResponse NotFoundResponse(CoreWebView2Environment environment)
        => environment.CreateWebResourceResponse(
            new MemoryStream(Encoding.UTF8.GetBytes("Not found")), 404, "Not Found",
            Headers("text/plain; charset=utf-8", "no-store"));

    // ----- Navigation policy, popups, services -----
    private static bool IsDocsUri(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed)
           && parsed.Scheme == Uri.UriSchemeHttps && parsed.IsDefaultPort
           && string.Equals(parsed.Host, "docs.boost.example", StringComparison.OrdinalIgnoreCase);

    private static bool IsYouTubeEmbedUri(string uri) => uri.StartsWith(YouTubeEmbedOrigin, StringComparison.OrdinalIgnoreCase);

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Docs navigations record their id and restart the delay, so the bar appears only if this
        // navigation is slow.
        if (IsDocsUri(e.Uri))
        {
            _loadingNavigationId = e.NavigationId;
            _loadingBarDelay.Stop();
            _loadingBarDelay.Start();
            return;
        }
        // Every other top-level navigation is cancelled; only user-initiated ones are opened
        // externally, and the rest are dropped.
        e.Cancel = true;
        if (e.IsUserInitiated) OpenInBrowser(e.Uri);
    }

    private void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only privacy-enhanced YouTube embeds may load in frames; user-initiated frame navigations elsewhere go to the
        // system browser.
        if (IsYouTubeEmbedUri(e.Uri)) return;
        e.Cancel = true;
        if (e.IsUserInitiated) OpenInBrowser(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking it handled means no popup window is ever created; docs links open in this view
        // instead.
        e.Handled = true;
        if (IsDocsUri(e.Uri))
            DocsWebView.CoreWebView2.Navigate(e.Uri);
        else if (e.IsUserInitiated)
            OpenInBrowser(e.Uri);
    }

    private static void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // Only the copy command is kept; no menu is shown when nothing remains.
        IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
        // Iterates backwards so RemoveAt does not skip the item that shifts into the removed slot.
        for (int i = items.Count - 1; i >= 0; i--)
            if (items[i].Name != "copy") items.RemoveAt(i);
        if (items.Count == 0) e.Handled = true;
    }

    private static void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Cancel stops the download and Handled suppresses the browser's download UI.
        e.Cancel = true;
        e.Handled = true;
    }

    private static void OpenInBrowser(string uri)
    {
        // The link is launched only when TryGetLaunchTarget accepts it and returns a target.
        if (!DocsExternalLink.TryGetLaunchTarget(uri, out string target)) return;
        try
        {
            // UseShellExecute lets the operating system open the target with its default handler.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to open a documentation link outside Boost", ex);
        }
    }

    /// <summary>
    /// Source and history changes both report the current page, so back, forward and in-page moves
    /// reach the view model.
    /// </summary>
    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e) => ReportNavigation();

    private void OnHistoryChanged(object? sender, object e) => ReportNavigation();

    /// <summary>Reports the page currently shown to the view model.</summary>
    private void ReportNavigation()
    {
        // A Source that does not parse as an absolute URI is not reported.
        if (Uri.TryCreate(DocsWebView.CoreWebView2.Source, UriKind.Absolute, out Uri? current)) _vm.OnNavigated(current);
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // The failure kind is copied before the event returns, for use in the deferred handler.
        CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
        // Handled later on the dispatcher rather than inside the WebView2 event.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            // Ignored while closing or after the browser has already failed, so the window is
            // closed only once.
            if (_closing || _browserFailed) return;
            if (kind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                if (_renderReloadAttempted)
                {
                    AppLog.Error("Documentation page crashed again after an automatic reload");
                    ShowStoppedMessageAndClose();
                    return;
                }
                _renderReloadAttempted = true;
                AppLog.Warn("Documentation page crashed; reloading");
                try
                {
                    // A failed reload is only logged; the flag stays set, so the next render crash
                    // closes the window.
                    DocsWebView.CoreWebView2.Reload();
                }
                catch (Exception ex)
                {
                    AppLog.Error("Failed to reload the documentation after its page crashed", ex);
                }
                return;
            }
            // Only render and browser process exits are handled; every other failure kind is
            // ignored.
            if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
            // Set before the message box so every other entry point stops using the core.
            _browserFailed = true;
            // The next documentation window creates a fresh environment instead of reusing this one.
            WebView2EnvironmentProvider.Invalidate(WebViewFolderName);
            AppLog.Error("Documentation WebView2 browser process exited unexpectedly");
            ShowStoppedMessageAndClose();
        }));
    }

    private void ShowStoppedMessageAndClose()
    {
        BoostMessageBox.Show("The documentation viewer stopped unexpectedly. Reopen it to continue.", "Documentation Error",
            BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
        Close();
    }

    // ----- Toolbar -----
    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        // Back and forward act only when the history allows them.
        if (DocsWebView.CanGoBack) DocsWebView.GoBack();
    }

    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        // Printing needs a live browser and the view model's CanPrint.
        if (!_webViewReady || _browserFailed || !_vm.CanPrint) return;
        try
        {
            DocsWebView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // The browser process may be gone between the check and the call; printing is unavailable in that state.
        }
    }

    private void OnForwardClicked(object sender, RoutedEventArgs e)
    {
        if (DocsWebView.CanGoForward) DocsWebView.GoForward();
    }

    // ----- Navigation pane -----
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || string.IsNullOrEmpty(_vm.SearchQuery)) return;
        // Escape clears the current search.
        _vm.SearchQuery = string.Empty;
        e.Handled = true;
    }

    private void OnNavItemClicked(object sender, MouseButtonEventArgs e) => ActivateNavItem(sender);

    private void OnNavItemKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Space activate an item the same way a mouse click does.
        if (e.Key is Key.Return or Key.Space)
        {
            ActivateNavItem(sender);
            e.Handled = true;
        }
    }

    private void ActivateNavItem(object sender)
    {
        // The item's DataContext picks the action; items that are neither articles nor search
        // results are ignored.
        object? item = (sender as ListBoxItem)?.DataContext;
        if (item is DocsArticle article)
            _vm.OpenArticle(article);
        else if (item is DocsSearchResult result)
            _vm.OpenSearchResult(result);
    }

    private void OnHeadingClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DocsHeading heading) _vm.OpenHeading(heading);
    }

    // ----- Loading indication -----
    /// <summary>Quick topics stay clean; only slow documents show the progress bar after <see cref="LoadingBarDelay"/>.</summary>
    private void OnLoadingBarDelayElapsed(object? sender, EventArgs e)
    {
        // Stopped so the timer fires once per navigation.
        _loadingBarDelay.Stop();
        PageLoadingBar.Visibility = Visibility.Visible;
    }

    private void OnDomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e) => HideLoadingBar(e.NavigationId);

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => HideLoadingBar(e.NavigationId);

    private void HideLoadingBar(ulong navigationId)
    {
        // Events from a superseded navigation are ignored: if navigation 5 has started, completion
        // of navigation 4 leaves the bar alone.
        if (navigationId != _loadingNavigationId) return;
        _loadingBarDelay.Stop();
        PageLoadingBar.Visibility = Visibility.Hidden;
    }

    // ----- Close -----
    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Set first so in-flight file reads and queued process-failure handlers see the close.
        _closing = true;
        _loadingBarDelay.Stop();
        // Saved during Closing, while the window state and bounds still describe the window.
        SavePlacement();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // View model events are detached first, so no further navigation reaches a control that is
        // about to be disposed.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm.NavigationRequested -= OnNavigationRequested;
        // After a browser failure the core is not touched.
        if (_webViewReady && !_browserFailed)
        {
            // Detach from the WebView2 events before the control is disposed.
            try
            {
                CoreWebView2 core = DocsWebView.CoreWebView2;
                core.WebResourceRequested -= OnWebResourceRequested;
                core.NavigationStarting -= OnNavigationStarting;
                core.DOMContentLoaded -= OnDomContentLoaded;
                core.NavigationCompleted -= OnNavigationCompleted;
                core.FrameNavigationStarting -= OnFrameNavigationStarting;
                core.NewWindowRequested -= OnNewWindowRequested;
                core.ContextMenuRequested -= OnContextMenuRequested;
                core.SourceChanged -= OnSourceChanged;
                core.HistoryChanged -= OnHistoryChanged;
                core.ProcessFailed -= OnProcessFailed;
                core.DownloadStarting -= OnDownloadStarting;
            }
            catch (Exception ex)
            {
                AppLog.Error("Failed to detach from the documentation WebView2 on close", ex);
            }
        }
        // Cleared before disposal so pending file requests see IsWebViewGone and do not set a
        // response.
        _webViewReady = false;
        DocsWebView.Dispose();
    }
}
