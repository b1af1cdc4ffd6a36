/*
 * Hosts the main shell window: a navigation menu on the left and one content slot that shows
 * either a welcome panel, a report control resolved from the service provider, or an embedded web
 * page. Navigation events from the navigation service flow through a feature-access check and the
 * trial notice, then into LoadContent, which confirms leaving, disposes the old content and builds
 * the new one. The field _currentContent is the single piece of state most methods share: busy
 * guards, session clearing, margin layout and closing all inspect it. Logout, session loss and
 * window closing each release server-side feature use counts and hosted web sessions before
 * leaving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Boost.App.Core;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Documentation;
using Boost.App.Reports;
using Boost.App.Stocktake.Views;
using Boost.App.Tools;
using Boost.App.UI;
using Boost.App.UI.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Boost.App.UI.Windows
{
    public partial class MainWindowContainer : BrandWindow
    {
        private readonly IAccessControlService _accessControlService;
        private readonly IAuthenticationService _authService;
        private readonly IConfiguration _configuration;
        private readonly IFeatureUsageService _featureUsageService;
        private readonly IFeatureAccessRecorder _featureAccessRecorder;

        // Feature code the trial notice is scoped to; null shows a summary of all trials
        private string? _trialNoticeCode;

        private readonly NavigationService _navigationService;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// At most one chat window exists at a time; the field is nulled from its Closed handler so
        /// a later request creates a fresh window.
        /// </summary>
        private AiChatWindow? _aiChatWindow;
        /// <summary>
        /// The control currently shown in MainContent, owned by this window: whenever it is
        /// replaced or cleared it is disposed first if it implements IDisposable. Null means the
        /// welcome panel is showing.
        /// </summary>
        private object? _currentContent;

        /// <summary>
        /// When true, OnClosing skips the busy checks and exit prompt and stops before shutting the
        /// application down, so the window can close quietly on the way back to login.
        /// </summary>
        internal bool IsReturningToLogin { get; set; } = false;
        /// <summary>
        /// Trial codes the user has dismissed, compared case-insensitively; it is never cleared, so
        /// a dismissed trial stays hidden for the life of this window even across home navigation.
        /// </summary>
        private readonly HashSet<string> _dismissedTrialCodes = new(StringComparer.OrdinalIgnoreCase);

        public MainWindowContainer(IServiceProvider serviceProvider, IConfiguration configuration)
        {
            InitializeComponent();
            Title = $"Boost - {DeploymentIdentity.Name} (beta)";
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _authService = _serviceProvider.GetRequiredService<IAuthenticationService>();
            _accessControlService = _serviceProvider.GetRequiredService<IAccessControlService>();
            _featureUsageService = _serviceProvider.GetRequiredService<IFeatureUsageService>();
            _featureAccessRecorder = _serviceProvider.GetRequiredService<IFeatureAccessRecorder>();

            // Enforcement data comes back with each validation result - keep it current
            _featureUsageService.UpdateEnforcement(_authService.FeatureEnforcement.ToList());

            GlobalLoadingService = new LoadingService();
            var userSettingsManager = _serviceProvider.GetRequiredService<UserSettingsManager>();
            _navigationService = new NavigationService(userSettingsManager, _accessControlService, _authService);
            NavMenu.NavigationService = _navigationService;
            // The navigation service calls back into CanNavigateTo before changing selection,
            // which lets a busy report veto the move.
            _navigationService.CanNavigateTo = CanNavigateTo;
            _navigationService.OnNavigationChanged += NavigationService_OnNavigationChanged;
            _navigationService.SessionValidationFailed += OnSessionValidationFailed;
            _authService.SessionTerminated += OnSessionTerminated;
            _authService.AuthenticationStateChanged += OnAuthenticationStateChangedForTrials;

            // An anonymous object is enough for XAML bindings to reach LoadingService by property
            // path.
            DataContext = new { LoadingService = GlobalLoadingService };
            // Queued rather than awaited so the status line and trial notice are filled after
            // construction finishes and the window's elements exist on the dispatcher thread.
            Dispatcher.InvokeAsync(InitializeAsync);
        }
        private ILoadingService GlobalLoadingService { get; }

        private void OnAuthenticationStateChangedForTrials(
            object? sender,
            AuthenticationStateChangedEventArgs e)
        {
            // RefreshTrialNotice writes to UI elements, so it is run synchronously on the
            // dispatcher thread whichever thread raised the event.
            Dispatcher.Invoke(RefreshTrialNotice);
        }

        private void ShowTrialNoticeFor(NavigationItem item)
        {
            // Hosted web pages and the AiAssistant target get a non-null empty code rather than
            // their feature, so RefreshTrialNotice takes the scoped branch instead of the
            // all-trials summary; for other items the required feature is used, and a null feature
            // drops back to the summary.
            _trialNoticeCode =
                BoostFeatures.IsHostedPortalFeature(item.RequiredFeature)
                || item.TargetContent == "AiAssistant"
                    ? string.Empty
                    : item.RequiredFeature
                
                ;

            RefreshTrialNotice();
        }

        /// <summary>
        /// Recomputes the notice from the authentication service's current trial lists each time
        /// rather than caching them, so a login change or page change is reflected immediately.
        /// </summary>
        private void RefreshTrialNotice()
        {
            var trialFeatures = _authService.TrialFeatures;
            var trialSubFeatures = _authService.TrialSubFeatures;

            // Null scope gives a summary across every trial; otherwise only trials matching the
            // scope code are turned into text.
            string? message = _trialNoticeCode == null
                ? TrialNotices.Summary(trialFeatures, trialSubFeatures)
                : TrialNotices.Text(
                    TrialNotices.For(_trialNoticeCode, trialFeatures, trialSubFeatures));

            // The soonest-ending trial is picked from the same set the message was built from; its
            // code is what dismissal is keyed on.
            var soonest = _trialNoticeCode != null
                ? TrialNotices.Soonest(TrialNotices.For(_trialNoticeCode, trialFeatures, trialSubFeatures))
                : TrialNotices.Soonest(trialFeatures.Concat(trialSubFeatures).ToList());

            // The bar is hidden when there is nothing to say, when no trial can be identified, or
            // when the soonest trial was already dismissed, even if later trials in the same scope
            // remain.
            if (message == null
                || soonest == null
                || _dismissedTrialCodes.Contains(soonest.Code))
            {
                TrialNoticeBar.Visibility = Visibility.Collapsed;
                return;
            }

            TrialNoticeText.Text = message;
            TrialNoticeBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Repeats RefreshTrialNotice's scoping so the code added to the dismissed set is the one
        /// the visible notice is keyed on.
        /// </summary>
        private void TrialNoticeDismiss_Click(object sender, RoutedEventArgs e)
        {
            // Dismiss the trial that will end soonest, so changing page then
            // shows the next one rather than reopening the same prompt
            var soonest = TrialNotices.Soonest(
                _trialNoticeCode != null
                    ? TrialNotices.For(
                        _trialNoticeCode,
                        _authService.TrialFeatures,
                        _authService.TrialSubFeatures)
                    : _authService.TrialFeatures
                        .Concat(_authService.TrialSubFeatures)
                        .ToList());

            if (soonest != null)
            {
                _dismissedTrialCodes.Add(soonest.Code);
            }

            TrialNoticeBar.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Fills the status line under the menu from configuration and the signed-in session; it
        /// does all its work synchronously and returns a completed task so it fits
        /// Dispatcher.InvokeAsync.
        /// </summary>
        private Task InitializeAsync()
        {
            // Get version information
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            
            // Read configuration values directly from configuration object
            var serverName = _configuration["BoostConfig:ServerName"];
            var boostDbName = _configuration["BoostConfig:BoostDb"];
            var zenlavoDbName = _configuration["BoostConfig:ZenlavoDb"];
            var companyName = _configuration["BoostConfig:CompanyName"];
            // Read without a null check, so a current organization must already exist when the
            // window is created.
            var orgCountry = _authService.CurrentOrganization.Country;

            // Get current user
            var currentUser = _authService.IsAuthenticated ? $" • User: {_accessControlService.CurrentUserName}" : "";

            CompanyDatabase.Inlines.Clear();
            CompanyDatabase.Inlines.Add(new Run(companyName ?? "") { FontWeight = FontWeights.Bold });
            CompanyDatabase.Inlines.Add(new Run($" • SQL Server: {serverName} • ZENLAVO Database: {zenlavoDbName} • Boost Database: {boostDbName} • Boost Version: {version?.ToString(3)} • Country: {orgCountry}{currentUser}"));
            RefreshTrialNotice();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raised by the navigation service when a session check fails; the network case leaves the
        /// user where they are, any other status sends them back to login.
        /// </summary>
        private static async void OnSessionValidationFailed(object? sender, SessionValidationResult result)
        {
            try
            {
                // Show appropriate message based on validation status
                if (result.Status == SessionValidationStatus.NetworkUnavailable)
                {
                    BoostMessageBox.Show("Unable to verify your session right now - the server is unreachable or temporarily unavailable.\n\nPlease try again in a moment.", "Server Unavailable", BoostMessageBoxType.Warning);
                    return;
                }

                // Return to login with message about why
                var message = result.Status == SessionValidationStatus.SessionTerminated
                    ? "Your session has been terminated.\n\nThis may happen if you logged in from another device or an administrator ended your session."
                    : result.Message;

                await ((App)Application.Current).ReturnToLoginAsync(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The return to login is marshalled onto the dispatcher because the event can be raised
        /// outside the UI thread.
        /// </summary>
        private async void OnSessionTerminated(object? sender, SessionValidationResult result)
        {
            // Periodic background check detected terminated session - return to login immediately
            try
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    await ((App)Application.Current).ReturnToLoginAsync("Your session has ended.");
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The order of checks matters: home and action items bypass feature checks, hosted web
        /// pages skip the use-count call and the open recording here, and every other item must
        /// pass EnterFeatureAsync before the AI window opens or content loads.
        /// </summary>
        private async void NavigationService_OnNavigationChanged(object? sender, NavigationChangedEventArgs e)
        {
            try
            {
                // If navigating home (NavigationItem is null), navigate
                if (e.NavigationItem == null)
                {
                    await NavigateHomeAsync();
                    return;
                }

                // Handle Action items
                if (e.NavigationItem.Type == NavigationItemType.Action)
                {
                    // Actions are one-shot commands, so the item is deselected straight away to
                    // keep the menu from showing it as the current page.
                    HandleActionItem(e.NavigationItem.TargetContent);
                    // Reset button state after action
                    e.NavigationItem.IsSelected = false;
                    return;
                }

                // An item using our own pages

                if (BoostFeatures.IsHostedPortalFeature(e.NavigationItem.RequiredFeature)
                    && e.NavigationItem.TargetContent != null)
                {
                    ShowTrialNoticeFor(e.NavigationItem);
                    LoadContent(e.NavigationItem.TargetContent);
                    return;
                }

                // Check feature access if required
                if (!string.IsNullOrEmpty(e.NavigationItem.RequiredFeature))
                {
                    // A server-side use count is taken here; it is released by NavigateHomeAsync,
                    // by the chat window's Closed handler, or on closing.
                    var result = await _featureUsageService.EnterFeatureAsync(e.NavigationItem.RequiredFeature);
                    if (!result.Allowed)
                    {
                        ShowFeatureDeniedMessage(result);
                        return;
                    }
                }

                // Special handling for AiAssistant - opens in a separate non-modal window
                if (e.NavigationItem.TargetContent == "AiAssistant")
                {
                    // The AI window is opened after the access check so a denied feature never
                    // shows it, and it is not recorded as a data-entry screen.
                    OpenOrFocusAiChat();
                    return;
                }
                
                // Record the data-entry screen being opened
                if (!string.IsNullOrEmpty(e.NavigationItem.RequiredFeature))
                {
                    _featureAccessRecorder.RecordOpen(e.NavigationItem.RequiredFeature);
                }

                // Load content if we have a target
                if (!string.IsNullOrEmpty(e.NavigationItem.TargetContent))
                {
                    ShowTrialNoticeFor(e.NavigationItem);
                    LoadContent(e.NavigationItem.TargetContent);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows a message explaining why a feature could not be opened.
        /// </summary>
        private void ShowFeatureDeniedMessage(FeatureEnterResult result)
        {
            string message;
            if (result.IsNetworkError)
            {
                message = "Unable to verify feature access. Please check your internet connection and try again.";
            }
            else if (result.MaxUsers > 0)
            {
                message =
                    $"This feature has reached its maximum number of concurrent users " +
                    $"({result.CurrentUsers}/{result.MaxUsers}). Please try again later.";
            }
            else
            {
                message = result.ErrorMessage;
            }

            BoostMessageBox.Show(message, "Feature Access", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, this);
        }

        /// <summary>
        /// Returns to the welcome panel without asking; callers that need confirmation, such as
        /// NavigateBack and the reset-views path, ask before calling it.
        /// </summary>
        private async Task NavigateHomeAsync()
        {
            // Release the server-side use-count for anything that was open
            await _featureUsageService.ExitAllFeaturesAsync();

            // Record that the data-entry screen closed
            _featureAccessRecorder.MarkClosed();

            // Dispose the current content before removing it
            if (_currentContent is IDisposable disposableContent)
            {
                disposableContent.Dispose();
            }

            _currentContent = null;
            MainContent.Content = null;
            WelcomeContent.Visibility = Visibility.Visible;
            // Clearing the scope makes the following refresh show the all-trials summary on the
            // home page.
            _trialNoticeCode = null;
            RefreshTrialNotice();

            // Expand menu if collapsed
            NavMenu?.ExpandMenuPublic();
        }

        /// <summary>
        /// Maps an action item's target string to a command; strings not listed are ignored.
        /// </summary>
        private async void HandleActionItem(string actionContent)
        {
            try
            {
                switch (actionContent)
                {
                    case "ResetDataGrids":
                        // Reuses the button handler so the menu action and the button go through
                        // the same confirmation and reset steps.
                        ResetViewsButton_Click(this, new RoutedEventArgs());
                        break;
                    case "RegionalSettings":
                        ShowRegionalSettingsDialog();
                        break;
                    case "ChangePassword":
                        ShowSelfServicePasswordChangeDialog();
                        break;
                    case "Logout":
                        await HandleLogoutAsync();
                        break;
                }
            }
            catch (Exception) { }
        }

        private void ShowRegionalSettingsDialog()
        {
            var authService = _serviceProvider.GetRequiredService<IAuthenticationService>();
            var contextFactory = _serviceProvider.GetRequiredService<IBoostDbContextFactory>();
            // Shown modally and owned by this window so it stays above it and blocks the shell
            // until closed.
            var dialog = new RegionalSettingsDialog(authService, contextFactory)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void ShowSelfServicePasswordChangeDialog()
        {
            var authService = _serviceProvider.GetRequiredService<IAuthenticationService>();
            var dialog = new SelfServicePasswordChangeDialog(authService)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Steps run in a fixed order: busy check, confirmation, hosted sessions, usage flush,
        /// server logout, documentation window, then application shutdown. An exception at any step
        /// shows an error and leaves the application running.
        /// </summary>
        private async Task HandleLogoutAsync()
        {
            try
            {
                // Don't even ask about leaving while something is still running
                if (RefuseLeavingWhileBusy())
                {
                    return;
                }

                var result = BoostMessageBox.Show(
                    "Are you sure you want to logout?\n\nYou will need to login again to continue using Boost.",
                    "Confirm Logout",
                    BoostMessageBoxType.Question,
                    BoostMessageBoxButtons.YesNo,
                    this);

                if (result != BoostMessageBoxResult.Yes)
                    return;

                // Clear the sessions of the hosted web pages
                await ClearHostedSessionsAsync();

                // Send anything time was recorded for before the session goes away.
                // Done before the logout call, which clears the token the upload needs.
                await _featureAccessRecorder.FlushAsync();
                // Cleared after flushing so nothing recorded in this session carries over.
                _featureAccessRecorder.Clear();

                // Logout from session
                await _authService.LogoutAsync();

                // Ensure documentation window is closed on logout
                var docWindowService = App.GetService<IDocumentationWindowService>();
                docWindowService.Close();

                BoostMessageBox.Show(
                    "You have been logged out successfully.\n\nThe application will now close.",
                    "Logged Out",
                    BoostMessageBoxType.Information,
                    BoostMessageBoxButtons.OK,
                    this);

                // Close the application after logout
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"An error occurred during logout: {ex.Message}",
                    "Logout Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    this);
            }
        }

        /// <summary>
        /// Clears the sessions held by the embedded web page and the AI Assistant window.
        /// </summary>
        public async Task ClearHostedSessionsAsync()
        {
            if (_currentContent is EmbeddedPortalControl portal)
            {
                try
                {
                    await portal.ClearSessionAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Error("Failed to clear the embedded portal session", ex);
                }
            }

            // IsLoaded filters out a window that was created but never shown or has already
            // closed.
            if (_aiChatWindow is { IsLoaded: true })
            {
                try
                {
                    await _aiChatWindow.ClearSessionAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Error("Failed to clear the AI Assistant session", ex);
                }
            }
        }

        /// <summary>
        /// Puts up the standard "wait until it finishes" message instead of navigating.
        /// </summary>
        /// <returns>True if there was a busy control to refuse on behalf of.</returns>
        private bool RefuseLeavingWhileBusy()
        {
            var busyReason = ReportControlLeaveGuard.BlockedReason(_currentContent);
            if (busyReason is null)
            {
                return false;
            }

            BoostMessageBox.Show(
                busyReason,
                "Operation in Progress",
                BoostMessageBoxType.Warning,
                BoostMessageBoxButtons.OK,
                this);
            return true;
        }

        /// <summary>
        /// Callback handed to the navigation service. When the leave guard sees no conflict the
        /// move is allowed; otherwise it falls back to the busy check, which shows the message and
        /// refuses only if the current content really is busy.
        /// </summary>
        private bool CanNavigateTo(NavigationItem item)
        {
            // Tells the guard whether the user is reselecting the page already showing.
            var targetIsOpen = item.TargetContent != null && IsShowingContent(item.TargetContent);

            var blockedReason = ReportControlLeaveGuard.NavigationBlockedReason(
                _currentContent,
                item.Type,
                item.TargetContent,
                targetIsOpen);

            if (blockedReason is null)
            {
                return true;
            }

            return !RefuseLeavingWhileBusy();
        }

        /// <summary>
        /// Report targets match by control type; any other name, including unknown ones, is treated
        /// as a web page target and must match the shared embedded control's TargetKey.
        /// </summary>
        private bool IsShowingContent(string contentName)
        {
            // An embedded page is one control shared by every target, so the
            // visible one is the one to ask - targetKey is part of its identity
            if (!ReportControlTypes.TryGetValue(contentName, out var expected))
            {
                // A page that needs reloading counts as not showing, so LoadContent builds a fresh
                // one instead of returning early.
                return _currentContent is EmbeddedPortalControl portal
                    && !portal.NeedsReload
                    && portal.TargetKey == contentName;
            }

            return expected.IsInstanceOfType(_currentContent);
        }

        /// <summary>
        /// Returns true when the current content may be replaced. The order matters: the busy
        /// refusal is checked before the report prompt.
        /// </summary>
        private bool ConfirmNavigationAway()
        {
            // Busy trumps an ordinary "please confirm" prompt - don't ask
            // whether they'd like to throw away a report they can't touch anyway
            if (RefuseLeavingWhileBusy())
            {
                return false;
            }

            // Only prompt when leaving a report - other content (welcome, settings) can be freely navigated
            if (_currentContent is not IReportControl)
            {
                return true;
            }

            var result = BoostMessageBox.Show(
                "Are you sure you want to navigate away from the current report?\n\nThe report will be reset if you leave.",
                "Confirm Navigation",
                BoostMessageBoxType.Question,
                BoostMessageBoxButtons.ContinueReturn,
                this);

            // With the Continue/Return buttons, OK is the Continue choice.
            return result == BoostMessageBoxResult.OK;
        }

        /// <summary>
        /// Builds and shows the control for a navigation target. The factory is chosen first so an
        /// unknown name returns without disturbing the current page, and reselecting the page
        /// already showing returns before any prompt.
        /// </summary>
        private void LoadContent(string contentName)
        {
            // One of our embedded reports, or one of the web pages we host
            Func<object> create;

            if (ReportControlTypes.TryGetValue(contentName, out var reportType))
            {
                create = () => CreateReportControl(reportType);
            }
            else if (PortalTargets.ContainsKey(contentName))
            {
                // Each web page target gets a new embedded control built from its configured
                // descriptor.
                create = () => new EmbeddedPortalControl(
                    _authService,
                    _featureAccessRecorder,
                    BuildPortalDescriptor(contentName));
            }
            else
            {
                return;
            }

            // Check if target is already loaded
            if (IsShowingContent(contentName)) return;

            // Confirm navigation away from current report if one is loaded
            if (!ConfirmNavigationAway()) return;

            // Reset both in the catch, before the error box is shown, and in finally for the
            // success path.
            Mouse.OverrideCursor = Cursors.Wait;
            
            try
            {
                // Show welcome content while the new content is created
                MainContent.Content = null;
                WelcomeContent.Visibility = Visibility.Visible;
                
                // The old content is disposed before the new one is created, so if creation fails
                // the window is left on the welcome panel rather than the previous page.
                ClearCurrentContent();

                var newContent = create();

                MainContent.Content = newContent;
                WelcomeContent.Visibility = Visibility.Collapsed;
                // Set only after creation succeeds, so _currentContent never refers to a
                // half-built control.
                _currentContent = newContent;

                if (newContent is IReportControl control)
                {
                    // Started without awaiting; its own errors are reported by
                    // InitializeReportControl, after the content is already visible.
                    InitializeReportControl(control);
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                BoostMessageBox.Show(
                    $"An error occurred while loading content: {ex.Message}\n\n" +
                    $"Details: {ex.InnerException?.Message ?? "No additional details available"}",
                    "Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    this);

                // Reset to welcome content on error
                _currentContent = null;
                MainContent.Content = null;
                WelcomeContent.Visibility = Visibility.Visible;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private IReportControl CreateReportControl(Type controlType)
        {
            // The type must be registered with the service provider; an unregistered type throws
            // here and is reported by LoadContent's catch.
            var control = (IReportControl)_serviceProvider.GetRequiredService(controlType);
            // Sharing the window's loading service lets OnClosing see through IsLoading that a
            // report operation is still running.
            control.SetGlobalLoadingService(GlobalLoadingService);
            return control;
        }

        /// <summary>
        /// Builds the descriptor for one of our web pages from the configuration
        /// section named after its target key, falling back to the
        /// developer's local server when one isn't given.
        /// </summary>
        private EmbeddedPortalDescriptor BuildPortalDescriptor(string targetKey)
        {
            // Throws for a key not in PortalTargets; LoadContent checks ContainsKey before
            // calling.
            var (title, embedPath) = PortalTargets[targetKey];

            // The configuration section is the target key itself, e.g. "AutoAp:PortalBaseUrl"; a
            // fixed local address is used when the key is missing.
            var portalBaseUrl = _configuration[$"{targetKey}:PortalBaseUrl"]
                               ?? "http://localhost:5173";

            // Each page has its own path - falling back to the built-in one
            var path = _configuration[$"{targetKey}:EmbedPath"]
                       ?? embedPath;

            // Trimming avoids a double slash, e.g. a base ending in "/" followed by
            // "/embed/autoap" yields a single "/" between them.
            var url = portalBaseUrl.TrimEnd('/') + path;

            // Each page gets its own virtual host name
            var virtualHost = "WebView2-" + targetKey;
            return new EmbeddedPortalDescriptor(targetKey, url, title, virtualHost);
        }

        /// <summary>
        /// Runs as fire-and-forget from LoadContent; any failure is shown to the user and the
        /// control stays on screen.
        /// </summary>
        private async void InitializeReportControl(IReportControl control)
        {
            try
            {
                await control.InitializeControlAsync();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show($"Error initializing control: {ex.Message}", "Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
            }
        }

        /// <summary>
        /// Same disposal rule as NavigateHomeAsync, but without releasing use counts or showing the
        /// welcome panel.
        /// </summary>
        private void ClearCurrentContent()
        {
            if (_currentContent is IDisposable disposableContent)
            {
                disposableContent.Dispose();
            }
            _currentContent = null;
            MainContent.Content = null;
        }

        /// <summary>
        /// Goes home through the navigation service instead of clearing content here; callers that
        /// have already confirmed pass skipConfirmation so the prompt is not shown twice.
        /// </summary>
        public void NavigateBack(bool skipConfirmation = false)
        {
            // Confirm navigation away from current report unless already confirmed by caller
            if (!skipConfirmation && !ConfirmNavigationAway())
            {
                return;
            }
            _navigationService.NavigateHome();
        }

        /// <summary>
        /// Opens the AI Chat window, or focuses it if already open.
        /// </summary>
        private void OpenOrFocusAiChat()
        {
            // Reuses an open window so repeated menu clicks focus it instead of opening
            // duplicates.
            if (_aiChatWindow is { IsLoaded: true })
            {
                _aiChatWindow.Activate();
                return;
            }

            _aiChatWindow = new AiChatWindow(_authService, _featureAccessRecorder, _configuration)
            {
                Owner = this
            };

            // Releasing the fixed AI feature code here balances the EnterFeatureAsync call made
            // before the window was opened.
            _aiChatWindow.Closed += async (_, _) =>
            {
                _aiChatWindow = null;
                await _featureUsageService.ExitFeatureAsync("BOOST.AI");
            };

            _aiChatWindow.Show();
        }

        /// <summary>
        /// Must be called before the window is first shown. Restores the saved placement if there
        /// is one, otherwise centers on the current monitor and maximizes.
        /// </summary>
        public void PositionWindow()
        {
            // 1. Force window handle creation
            new WindowInteropHelper(this).EnsureHandle();

            // 2. Try to restore saved position
            var positionRestored = WindowPositionManager.RestoreWindowPosition(this);

            // 3. Fallback if no saved position or restore failed
            if (!positionRestored)
            {
                // Example: a center of (960, 540) with a 1200×800 window gives Left 360 and Top
                // 140, which become the restore bounds once the window is maximized.
                var monitorCenter = WindowPositionManager.GetMonitorCenter();

                // Center on the current monitor
                Left = monitorCenter.X - (Width / 2);
                Top = monitorCenter.Y - (Height / 2);

                // Maximize the window
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// The overlay shows whenever the sub-menu panel is open, so a click outside the panel can
        /// close it.
        /// </summary>
        private void NavMenu_SubMenuPanelVisibilityChanged(object? sender, bool isVisible)
        {
            SubMenuOverlay.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            // Embedded web pages require an extra layout pass when the sub-menu overlay becomes visible
            // because WebView2 does not reliably trigger a re-layout on its own when its parent becomes visible.
            if (isVisible && _currentContent is EmbeddedPortalControl)
            {
                // Deferred to Loaded priority so the margin change is applied after the pending
                // layout pass the embedded page needs.
                Dispatcher.InvokeAsync(UpdateContentAreaMargin, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                UpdateContentAreaMargin();
            }
        }

        private void NavMenu_RailWidthChanged(object? sender, EventArgs e)
        {
            UpdateContentAreaMargin();
        }

        /// <summary>
        /// Only embedded pages are pushed right past the open sub-menu panel; other content keeps
        /// the rail margin and the panel lies over it. Example: rail 64 plus panel 240 gives a left
        /// margin of 304.
        /// </summary>
        private void UpdateContentAreaMargin()
        {
            // Calculate the right edge of the visible rail (including sub-menu panel if open)
            var railWidth = NavMenu.RailWidth;
            
            if (SubMenuOverlay.Visibility == Visibility.Visible && _currentContent is EmbeddedPortalControl)
            {
                railWidth += NavMenu.SubMenuPanelWidth;
            }
            
            ContentArea.Margin = new Thickness(railWidth, 0, 0, 0);
        }

        private void SubMenuOverlay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavMenu?.CloseSubMenuPanel();
            // Marking the click handled stops it from reaching the content under the overlay.
            e.Handled = true;
        }

        /// <summary>
        /// Clears the saved column layout of every data grid for the current Windows user. When a
        /// page is open it first goes home, because the open page's grids hold their own settings.
        /// </summary>
        private async void ResetViewsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentContent != null)
                {
                    // Leaving the current content is required first
                    if (RefuseLeavingWhileBusy())
                    {
                        return;
                    }

                    var confirmLeave = BoostMessageBox.Show(
                        "You will first be navigated to the home page.\n\nThen the column visibility, order, and width settings for all data grids will be reset.\n\nOnly the current user will be affected.",
                        "Confirm Views Reset",
                        BoostMessageBoxType.Question,
                        BoostMessageBoxButtons.ContinueReturn,
                        this);

                    if (confirmLeave != BoostMessageBoxResult.OK)
                        return;

                    // Saving after going home writes any pending in-memory settings to the file
                    // before the grid entries are stripped from it.
                    await NavigateHomeAsync();
                    UserSettingsManager.SaveAllInstances();
                }
                else
                {
                    var confirmReset = BoostMessageBox.Show(
                        "Are you sure you want to reset your data-grid views?\n\nThis will reset column visibility, order, and width settings.\n\nOnly the current user will be affected.",
                        "Confirm Views Reset",
                        BoostMessageBoxType.Question,
                        BoostMessageBoxButtons.YesNo,
                        this);

                    if (confirmReset != BoostMessageBoxResult.Yes)
                        return;
                }

                // Settings file is named after the Windows user
                var userName = WindowsIdentity.GetCurrent().Name.Split('\\').LastOrDefault() ?? "default";
                userName = Path.GetInvalidFileNameChars()
                    .Aggregate(userName, (current, invalidChar) => current.Replace(invalidChar, '_'));

                var settingsPath = Path.Combine(
                    SharedDirectoryProvider.GetSharedDirectoryPath("UserSettings"),
                    userName + ".json");

                if (!File.Exists(settingsPath))
                {
                    BoostMessageBox.Show(
                        $"No settings file found at {settingsPath}",
                        "Settings Not Found",
                        BoostMessageBoxType.Information,
                        BoostMessageBoxButtons.OK,
                        this);
                    return;
                }

                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        WriteIndented = true
                    };

                    // The file must map each key to a JSON object; any other shape makes
                    // deserialization throw, which the inner catch reports.
                    var settings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(json, options);
                    if (settings != null)
                    {
                        // Only keys with the "DataGridSettings/" prefix are removed; all other
                        // user settings are written back unchanged.
                        var gridKeys = settings.Keys
                            .Where(key => key.StartsWith("DataGridSettings/"))
                            .ToList();

                        var removedAny = false;
                        foreach (var key in gridKeys)
                        {
                            settings.Remove(key);
                            removedAny = true;
                        }

                        if (removedAny)
                        {
                            // Keep a backup before rewriting the file
                            File.Copy(settingsPath, settingsPath + ".bak", true);
                            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, options));
                        }
                    }

                    // Shown whether or not any grid entries were found.
                    BoostMessageBox.Show(
                        "Data grid-views have been reset successfully.\n\nChanges will take effect when you next open each report.",
                        "Reset Complete",
                        BoostMessageBoxType.Information,
                        BoostMessageBoxButtons.OK,
                        this);
                }
                catch (Exception ex)
                {
                    BoostMessageBox.Show(
                        $"Error processing settings file: {ex.Message}",
                        "Settings Error",
                        BoostMessageBoxType.Error,
                        BoostMessageBoxButtons.OK,
                        this);
                }
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"An error occurred while resetting data-grid views: {ex.Message}\n\n" +
                    $"Details: {ex.InnerException?.Message ?? "No additional details available"}",
                    "Reset Error",
                    BoostMessageBoxType.Error,
                    BoostMessageBoxButtons.OK,
                    this);
            }
        }

        /// <summary>
        /// All cancellation checks happen before the first await, because e.Cancel is only honoured
        /// while this override is still running synchronously.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Returning to login skips both busy checks and the exit prompt, so the window
                // always closes in that case.
                if (!IsReturningToLogin)
                {
                    if (GlobalLoadingService.IsLoading)
                    {
                        BoostMessageBox.Show(
                            "An operation is currently in process and cannot be interrupted.\n\nPlease wait for the current operation to complete before closing the application.",
                            "Operation in Progress",
                            BoostMessageBoxType.Warning,
                            BoostMessageBoxButtons.OK,
                            this);
                        e.Cancel = true;
                        return;
                    }

                    if (RefuseLeavingWhileBusy())
                    {
                        e.Cancel = true;
                        return;
                    }

                    // With the Exit/Return buttons, Cancel is the Return ("Never Mind") choice,
                    // which keeps the window open.
                    var result = BoostMessageBox.Show(
                        "Are you sure you want to completely exit Boost?\n\nTo use another Boost function, click \"Never Mind\" and then use the navigation menu on the left to select a different option.",
                        "Confirm Exit",
                        BoostMessageBoxType.Question,
                        BoostMessageBoxButtons.ExitReturn,
                        this);

                    if (result == BoostMessageBoxResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                await _featureUsageService.ExitAllFeaturesAsync();
                await ClearHostedSessionsAsync();

                WindowPositionManager.SaveCurrentMonitor(this);
                UserSettingsManager.SaveAllInstances();

                // Unsubscribed so the authentication and navigation services stop calling into
                // this window after it closes.
                _navigationService.SessionValidationFailed -= OnSessionValidationFailed;
                _authService.SessionTerminated -= OnSessionTerminated;
                _authService.AuthenticationStateChanged -= OnAuthenticationStateChangedForTrials;

                ClearCurrentContent();
                App.GetService<IDocumentationWindowService>().Close();

                base.OnClosing(e);

                // On the way back to login the chat window and application shutdown are left
                // alone.
                if (IsReturningToLogin)
                {
                    return;
                }

                if (_aiChatWindow is { IsLoaded: true })
                {
                    try
                    {
                        await _aiChatWindow.ClearAndCloseAsync();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Failed to clear and close the AI Assistant window during shutdown", ex);
                    }
                }

                // The flag is set before shutdown starts so the shutdown manager knows the main
                // window is already closing.
                ApplicationShutdownManager.MainWindowIsClosing = true;
                await ApplicationShutdownManager.InitiateShutdownAsync(null);
            }
            catch
            {
                // Any failure during closing ends the process with exit code 1 rather than leaving
                // it half shut down.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Maps report navigation targets to control types, resolved from the service provider by
        /// LoadContent and matched by type in IsShowingContent. Keys are case-sensitive; a key also
        /// listed in PortalTargets would load as a report, since reports are checked first.
        /// </summary>
        private static readonly Dictionary<string, Type> ReportControlTypes = new()
        {
            { "RescheduledJobs", typeof(RescheduledJobsControl) },
            { "GPcomparison", typeof(GpComparisonControl) },
            { "QuoteConversion", typeof(QuoteConversionControl) },
            { "SuppliersReport", typeof(SupplierSummaryControl) },
            { "HRdeductions", typeof(HrDeductControl) },
            { "EnterpriseManager", typeof(EnterpriseManagerControl) },
            { "MarginReview", typeof(MarginReviewControl) },
            { "MonthEndInventoryBalance", typeof(MonthEndInventoryBalanceControl) },
            { "Stocktake", typeof(StocktakeControl) },
            { "AdjustmentsReport", typeof(AdjustmentsReportControl) },
            { "CwFpPurchases", typeof(CwFpPurchasesControl) },
            { "CwFpPurchasesPriv", typeof(CwFpPurchasesPrivControl) },
            { "UpdateCosts", typeof(UpdateCostsByPercentControl) },
            { "InventoryMaintenance", typeof(InventoryMaintenanceControl) }
        };

        // Web pages we host, keyed by the navigation target: the page title
        // and the default path the web app serves it from.
        private static readonly Dictionary<string, (string Title, string EmbedPath)> PortalTargets = new()
        {
            { "AutoAp", ("Auto-AP", "/embed/autoap") },
            { "Samples", ("Samples", "/embed/samples") },
            { "EomReports", ("Web Reports", "/embed/reports") },
        };
    }
}
