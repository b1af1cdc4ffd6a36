using System.Collections.ObjectModel;
using System.Diagnostics;
using Boost.App.Core.Logging;
using Boost.App.Stocktake.Reporting;
using Boost.App.Stocktake.Services;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Boost.App.Stocktake.Screens.Home;

/// <summary>
/// The Home screen: resumable sessions discovered by the coordinator, draft
/// stocktakes in progress, and the start actions. Home's draft options only
/// continue or delete the saved setup record.
/// </summary>
public sealed partial class HomeScreenViewModel : ScreenViewModelBase
{
    private readonly SessionCoordinator _coordinator;
    private readonly IStocktakeService _service;
    private readonly StocktakeReportPackageService _reportPackageService;
    private readonly IStocktakeNavigator _navigator;
    private readonly IStocktakeDialogs _dialogs;
    private readonly Func<string, string?> _pickFolder;
    private readonly Action<string> _openFolder;
    private readonly Func<CloudStocktakeSession, Task> _openSession;
    private readonly Func<TimeSpan, CancellationToken, Task> _refreshDelay;

    /// <summary>The single in-flight refresh loop, when there is one.</summary>
    private CancellationTokenSource? _refreshCts;

    /// <summary>The clock the cards measure their 24 hour window against.</summary>
    private readonly TimeProvider _clock;

    /// <remarks>Constructed by DI; <paramref name="pickFolder"/> opens the native
    /// folder picker and <paramref name="openFolder"/> opens Windows Explorer
    /// there (defaults; injectable for tests).</remarks>
    public HomeScreenViewModel(
        SessionCoordinator coordinator,
        IStocktakeService service,
        StocktakeReportPackageService reportPackageService,
        IStocktakeNavigator navigator,
        Func<string, string?>? pickFolder = null,
        Action<string>? openFolder = null,
        IStocktakeDialogs? dialogs = null,
        Func<CloudStocktakeSession, Task>? openSession = null,
        Func<TimeSpan, CancellationToken, Task>? refreshDelay = null,
        TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _coordinator = coordinator;
        _service = service;
        _reportPackageService = reportPackageService;
        _navigator = navigator;
        _pickFolder = pickFolder ?? DefaultPickFolder;
        _openFolder = openFolder ?? DefaultOpenFolder;
        _dialogs = dialogs ?? new StocktakeDialogService();
        _openSession = openSession ?? coordinator.OpenSessionAsync;
        _refreshDelay = refreshDelay ?? Task.Delay;
    }

    public ObservableCollection<SessionCardViewModel> OpenSessions { get; } = new();

    public ObservableCollection<SessionCardViewModel> DraftSessions { get; } = new();

    public ObservableCollection<SessionCardViewModel> PastSessions { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// True while an action that navigates away may be running; <see cref="CanNavigate"/>
    /// turns false then, disabling every control that could start a second navigation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNavigate))]
    private bool _isBusy;

    /// <summary>True while a report download or regeneration is running. It blocks
    /// further report actions but, unlike <see cref="IsBusy"/>, never disables
    /// navigation – the work continues while the screen is usable.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunReportAction))]
    private bool _isReportActionRunning;

    /// <summary>What the in-flight report action says on its visible status line –
    /// "Generating reports…" while the local engine works, then "Downloading reports…"
    /// or "Uploading reports…". Never a modal; null when no line should show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReportActionStatus))]
    private string? _reportActionStatus;

    /// <summary>The visible status line, bound to the screen's status slot; hidden
    /// when there is nothing to say.</summary>
    public bool ShowReportActionStatus => ReportActionStatus != null;

    /// <summary>True when a report action may start: none is running.</summary>
    public bool CanRunReportAction => !IsReportActionRunning;

    /// <summary>The status line for generating reports.</summary>
    internal const string GeneratingReportsStatus = "Generating reports...";

    /// <summary>The status line while a stored package is being located, checked and
    /// copied to the chosen folder.</summary>
    internal const string DownloadingReportsStatus = "Downloading reports...";

    /// <summary>The status line while a report package is being stored online.</summary>
    internal const string UploadingReportsStatus = "Uploading reports...";

    /// <summary>The fixed in-progress message shared by report actions and stocktake opening.</summary>
    internal const string CompletionInProgressMessage =
        "This stocktake is still being completed. Try again once it has finished.";

    /// <summary>The attachment refresh's cadence. While any card still has unfinished
    /// uploads the view refreshes every 5 seconds.</summary>
    internal static readonly TimeSpan AttachmentRefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// False once session discovery has positively failed to reach the server – then no
    /// "No stocktake in progress." claim is made; the outage message stands instead.
    /// </summary>
    [ObservableProperty]
    private bool _discoveryFailed;

    /// <summary>
    /// The explanation shown when <see cref="DiscoveryFailed"/> is set. Always plain
    /// wording – never a raw exception. Null when discovery has not failed.
    /// </summary>
    [ObservableProperty]
    private string? _discoveryMessage;

    /// <summary>
    /// True when an optional load (store names or past history) failed while the rest
    /// of the screen loaded fine. The screen stays usable either way – the affected
    /// part simply shows less (plain only-loads-what-it-can handling).
    /// </summary>
    [ObservableProperty]
    private bool _hasLoadWarning;

    /// <summary>Explains a partial load, with Retry; null when there is no warning.</summary>
    [ObservableProperty]
    private string? _loadWarningMessage;

    //Readiness gate: whether the server has a starting service code for this org.
    //Starting is blocked until it does.

    /// <summary>
    /// True when a start action (fresh or copy) must be blocked: the server positively
    /// reported no starting service code, or discovery itself failed. The server
    /// refuses either way. Derived (recomputed on each change of its inputs) so
    /// <see cref="RefreshListFlags"/> does not re-notify it on each load.
    /// </summary>
    public bool StartBlocked => StartBlockedByReadiness || DiscoveryFailed;

    /// <summary>
    /// True when the server reports that no starting service code is configured – the
    /// setup gate (see the block comment above), distinct from a transport failure.
    /// </summary>
    [ObservableProperty]
    private bool _startBlockedByReadiness;

    /// <summary>
    /// The setup-gate wording shown in the start area; null when no block applies.
    /// Always plain wording – never a raw exception.
    /// </summary>
    [ObservableProperty]
    private string? _startBlockedMessage;

    /// <summary>
    /// True when the store-set probe could not be reached (a transport failure or a
    /// non-success status). Distinct from a positive no-service-code answer: its own
    /// wording, with a connection hint and Retry.
    /// </summary>
    [ObservableProperty]
    private bool _startReadinessUnavailable;

    [ObservableProperty]
    private string? _startReadinessUnavailableMessage;

    /// <summary>
    /// True while the copy options are shown. They stay hidden by default so Home
    /// shows one obvious action: start fresh.
    /// </summary>
    [ObservableProperty]
    private bool _showStartOptions;

    /// <summary>The past session chosen to copy a new stocktake's settings from.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartFromCopyCommand))]
    private SessionCardViewModel? _selectedCopySource;

    /// <summary>
    /// StartBlocked has no backing field, so each change to one of its inputs has to raise its own
    /// notification.
    /// </summary>
    partial void OnDiscoveryFailedChanged(bool value) => OnPropertyChanged(nameof(StartBlocked));

    partial void OnStartBlockedByReadinessChanged(bool value) => OnPropertyChanged(nameof(StartBlocked));

    /// <summary>
    /// True when the lists have loaded and there is no open or draft stocktake.
    /// </summary>
    public bool HasNoOpenWork =>
        !IsLoading && !DiscoveryFailed && OpenSessions.Count == 0 && DraftSessions.Count == 0;

    public bool ShowOpenHeading => OpenSessions.Count > 0 || HasNoOpenWork;

    /// <summary>The drafts list shows only when there is at least one draft.</summary>
    public bool HasDraftSessions => DraftSessions.Count > 0;

    /// <summary>The sorted past list shows only when there is at least one past session.</summary>
    public bool HasPastSessions => PastSessions.Count > 0;

    /// <summary>
    /// Whether a user action that navigates away may start. False while another action
    /// is running.
    /// </summary>
    public bool CanNavigate => !IsBusy;

    /// <summary>
    /// Reasserts the settled-state flags after the lists settle, and clears a stale
    /// copy selection when there is nothing to copy from –
    /// <see cref="PastSessions"/>.Clear() fires only CollectionChanged.
    /// </summary>
    private void RefreshListFlags()
    {
        OnPropertyChanged(nameof(HasNoOpenWork));
        OnPropertyChanged(nameof(ShowOpenHeading));
        OnPropertyChanged(nameof(HasDraftSessions));
        OnPropertyChanged(nameof(HasPastSessions));
        if (PastSessions.Count == 0)
        {
            SelectedCopySource = null;
            ShowStartOptions = false;
        }
    }

    /// <remarks>Invoked by the navigation service each time Home is shown.</remarks>
    public override Task OnNavigatedToAsync()
    {
        _isShown = true;
        return LoadAsync();
    }

    /// <remarks>
    /// Relinquishes the refresh loop: returning home shows a fresh discovery from
    /// the server.
    /// </remarks>
    public override Task OnNavigatedFromAsync()
    {
        _isShown = false;
        StopAttachmentRefresh();
        return Task.CompletedTask;
    }

    /// <summary>Permanent: the shell disposes the navigators of screens it has shown
    /// (see <see cref="ScreenViewModelBase.Dispose"/>).</summary>
    public override void Dispose()
    {
        _isShown = false;
        StopAttachmentRefresh();
    }

    /// <summary>True when any past card still has unfinished uploads.</summary>
    private bool AnyPosting => PastSessions.Any(card => card.IsPostingAttachments);

    /// <summary>Cancels and releases the refresh loop without disposing it from
    /// under its owner: <see cref="RefreshWhilePostingAsync"/> checks its own
    /// cancellation right after the delay each pass and disposes its CTS as
    /// it exits, so one token source is never disposed from two places.</summary>
    private void StopAttachmentRefresh()
    {
        // The field is cleared before cancelling, so a continuation that runs during Cancel sees
        // no loop held and can start a new one.
        CancellationTokenSource? refreshCts = _refreshCts;
        _refreshCts = null;
        refreshCts?.Cancel();
    }

    /// <summary>
    /// Starts the loop only while the screen shows and something is posting –
    /// otherwise no timer is running.
    /// </summary>
    private void StartAttachmentRefreshIfNeeded()
    {
        // At most one loop runs: it starts only while the screen is in view, when no loop is
        // already held, and when at least one past card is still posting.
        if (!_isShown || _refreshCts is not null || !AnyPosting)
        {
            return;
        }
        CancellationTokenSource cts = new();
        // The loop receives this same instance, so its finally block can tell whether it still
        // owns the field before clearing it.
        _refreshCts = cts;
        _ = RefreshWhilePostingAsync(cts);
    }

    /// <summary>
    /// While any card still posts: every interval, re-reads the saved sessions
    /// from the server and updates each card's attachment line in place from its
    /// own current entry. Navigating away or a newer reload cancels it. A failed
    /// fetch is logged and retried on the next pass.
    /// </summary>
    private async Task RefreshWhilePostingAsync(CancellationTokenSource cts)
    {
        try
        {
            // Re-evaluated each pass, so the loop ends once no card reports unfinished uploads,
            // without waiting for a stop.
            while (AnyPosting)
            {
                await _refreshDelay(AttachmentRefreshInterval, cts.Token);
                // The delay may complete without throwing, because an injected delay need not
                // observe the token, so cancellation and visibility are checked again before the
                // server is called.
                if (cts.IsCancellationRequested || !_isShown)
                {
                    return;
                }
                try
                {
                    List<CloudStocktakeSession> history =
                        await _service.GetSessionHistoryFromCloudAsync();
                    // A stop that arrived while the fetch was running discards the fetched
                    // history, so cards are not updated after navigating away or after a newer
                    // reload.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }
                    // The fetched history only updates cards that already exist, matched by
                    // session id regardless of case; sessions without a card are ignored, and no
                    // card is added or removed here.
                    foreach (CloudStocktakeSession session in history)
                    {
                        PastSessions
                            .FirstOrDefault(c => string.Equals(
                                c.Session.SessionId, session.SessionId,
                                StringComparison.OrdinalIgnoreCase))
                            ?.UpdateAttachments(session.ZenlavoAttachments);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppLog.Error("Stocktake home: attachment progress refresh failed", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            //Navigated away or a newer reload: settle quietly.
        }
        finally
        {
            // A newer loop may already have replaced the field after this one was cancelled;
            // clearing only when it still holds this instance keeps that newer loop reachable for
            // the next stop.
            if (ReferenceEquals(_refreshCts, cts))
            {
                _refreshCts = null;
            }
            // Disposed only here, by the loop that owns it; StopAttachmentRefresh only cancels, so
            // the token source is never disposed twice.
            cts.Dispose();
        }
    }

    [RelayCommand]
    private Task RetryAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // A second run while one is in flight (button re-press, or a re-entrant
        // navigate-to) would rebuild both lists concurrently and double every card.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            SessionDiscoveryResult discovery;
            try
            {
                discovery = await _coordinator.DiscoverAsync();
            }
            catch (Exception ex)
            {
                //Discovery couldn't reach the server. Say that honestly – never
                //"No stocktake in progress." when a nonzero answer is in doubt.
                AppLog.Error("Stocktake home: session discovery could not reach the server", ex);
                ShowOutage("Couldn't reach the server: " + ex.Message);
                return;
            }

            if (!discovery.Success)
            {
                ShowOutage(discovery.UserMessage
                    ?? "Couldn't reach the server. Check your connection and try again.");
                return;
            }

            DiscoveryFailed = false;
            DiscoveryMessage = null;

            //The card lines name stores by code (A1, A2) – the display codes
            //are resolved once and shared by every card. Draft/history are
            //optional loads; a failure downgrades that part only, never the
            //actions that do work.
            List<string> warnings = new();
            Dictionary<int, string> codes;
            try
            {
                codes = await _service.GetStoreDisplayCodesAsync();
            }
            catch (Exception)
            {
                // Without display codes the cards are still built, just from an empty code map,
                // and the screen records a load warning.
                codes = new Dictionary<int, string>();
                warnings.Add("store display codes");
            }

            // Open cards are cleared only after discovery has succeeded; on an outage, ShowOutage
            // clears every list instead.
            OpenSessions.Clear();
            foreach (CloudStocktakeSession session in discovery.Sessions)
            {
                OpenSessions.Add(new SessionCardViewModel(session, codes, _clock));
            }

            try
            {
                List<CloudStocktakeSession> drafts = await _service.GetDraftSessionsFromCloudAsync();
                // Each list is cleared only after its own fetch succeeds, so a failed fetch leaves
                // the earlier cards in place and adds a warning instead.
                DraftSessions.Clear();
                // Repopulated from the server on every load.
                foreach (CloudStocktakeSession session in drafts)
                {
                    DraftSessions.Add(new SessionCardViewModel(session, codes, _clock));
                }
            }
            catch (Exception)
            {
                warnings.Add("draft stocktakes");   //never silently non-empty-looking
            }

            try
            {
                List<CloudStocktakeSession> history = await _service.GetSessionHistoryFromCloudAsync();
                PastSessions.Clear();
                foreach (CloudStocktakeSession session in history)
                {
                    PastSessions.Add(new SessionCardViewModel(session, codes, _clock));
                }
            }
            catch (Exception)
            {
                warnings.Add("past stocktakes");
            }

            try
            {
                // Any exception from the readiness check is treated like a failed probe: readiness
                // is shown as unavailable, and the no-service-code gate is never claimed.
                ApplyReadiness(await _service.GetStartReadinessAsync());
            }
            catch (Exception)
            {
                StartReadinessUnavailable = true;
                StartReadinessUnavailableMessage =
                    "Couldn't check whether a stocktake can be started right now. "
                    + "Check your connection and try again.";
                StartBlockedByReadiness = false;
                StartBlockedMessage = null;
            }

            //Every reload (post-completion, delete, cancel) refreshes from the
            //server first, so it re-arms the loop AFTER settling – a loop armed
            //before could fire mid-load and race this very read against itself.
            StopAttachmentRefresh();
            StartAttachmentRefreshIfNeeded();

            // Example: if drafts and history both fail, the message reads "Some information could
            // not be loaded (draft stocktakes, past stocktakes). Retry to reload it."
            HasLoadWarning = warnings.Count > 0;
            LoadWarningMessage = HasLoadWarning
                ? "Some information could not be loaded ("
                    + string.Join(", ", warnings) + "). Retry to reload it."
                : null;
        }
        catch (Exception ex)
        {
            //Anything else that failed while reaching the server is a connection
            //outage, not an empty screen.
            AppLog.Error("Stocktake home: refresh could not reach the server", ex);
            ShowOutage("Couldn't reach the server: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
            //HasNoOpenWork and the list flags exist only for this settled
            //state – reassert them once the lists have settled.
            RefreshListFlags();
        }
    }

    /// <summary>
    /// Applies the server's starting-readiness answer. Plain wording only – never a
    /// raw exception.
    /// </summary>
    private void ApplyReadiness(StocktakeStartReadiness readiness)
    {
        if (readiness.ProbeFailed)
        {
            // The store-set probe could not be reached on any route (transport failure
            // or non-success status) - this deliberately does NOT set
            // StartBlockedByReadiness, which is reserved for a positive no-code answer.
            StartReadinessUnavailable = true;
            StartReadinessUnavailableMessage = readiness.Reason
                ?? "Couldn't check whether a stocktake can be started right now. "
                + "Check your connection and try again.";
            // ProbeFailed and a missing service code are mutually exclusive states here; setting
            // one always clears the other's flag and message.
            StartBlockedByReadiness = false;
            StartBlockedMessage = null;
            return;
        }

        StartReadinessUnavailable = false;
        StartReadinessUnavailableMessage = null;
        // StartBlocked is recomputed from this flag and DiscoveryFailed through their change
        // hooks, so setting the flag is enough to update the start area.
        StartBlockedByReadiness = !readiness.ServiceCodeConfigured;
        StartBlockedMessage = StartBlockedByReadiness
            ? readiness.Reason
                ?? "A starting service code has not been configured for your organization yet. "
                + "Stocktake needs it before a new stocktake can be created."
            : null;
    }

    /// <summary>Shows an honest outage message and clears any stale lists.</summary>
    private void ShowOutage(string message)
    {
        // The loop is stopped before the lists are cleared, so it cannot update cards that have
        // been removed.
        StopAttachmentRefresh();
        DiscoveryFailed = true;
        DiscoveryMessage = message;
        OpenSessions.Clear();
        DraftSessions.Clear();
        PastSessions.Clear();
        //Readiness is unknown during an outage - never claim the service-code
        //gate was checked (the server refuses to create regardless).
        StartBlockedByReadiness = false;
        StartBlockedMessage = null;
        StartReadinessUnavailable = false;
        StartReadinessUnavailableMessage = null;
        HasLoadWarning = false;
        LoadWarningMessage = null;
    }

    [RelayCommand]
    private async Task ContinueSessionAsync(SessionCardViewModel? card)
    {
        // Continue has its own IsBusy guard instead of NavigateBusyAsync because it awaits the
        // session opener, not the navigator's completion.
        if (card is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _openSession(card.Session);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(
                "This stocktake could not be opened.",
                "Continue Stocktake",
                BoostMessageBoxType.Error,
                ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Draft options are deliberately plain: Continue returns to the exact setup
    /// record, while delete removes the same incomplete stocktake immediately.
    /// </summary>
    [RelayCommand]
    private Task ContinueDraftAsync(SessionCardViewModel? card)
    {
        if (card is not null)
        {
            return NavigateBusyAsync(() => _navigator.ShowSetup(card.Session, copy: false));
        }
        return Task.CompletedTask;
    }

    /// <summary>Runs a navigation action with the same busy-state semantics as the
    /// original Home buttons, then waits for the shell swap to finish.</summary>
    private async Task NavigateBusyAsync(Action show)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            show();
            // IsBusy stays set until the shell has finished swapping screens, so a second click
            // during the transition is ignored.
            await _navigator.NavigationCompletion;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(SessionCardViewModel? card)
    {
        // This flag only guards deletes and is separate from IsBusy, so deleting a draft does not
        // disable navigation.
        if (card is null || _isDeletingDraft)
        {
            return;
        }
        _isDeletingDraft = true;
        try
        {
            if (!_dialogs.Confirm(
                $"Delete the draft \"{card.Name}\"? This cannot be undone.",
                "Delete Draft",
                BoostMessageBoxType.Question))
            {
                return;
            }

            // A false result means the server refused the delete; the lists are then left as they
            // are and are not reloaded.
            if (!await _service.CancelDraftSessionAsync(card.Session.SessionId))
            {
                _dialogs.ShowMessage(
                    "The draft could not be deleted. Try again.",
                    "Delete Draft",
                    BoostMessageBoxType.Warning);
                return;
            }
            // The reload runs while the delete flag is still set, so a second delete cannot start
            // until the refreshed lists have arrived.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(
                "The draft could not be deleted.",
                "Delete Draft",
                BoostMessageBoxType.Error,
                ex);
        }
        finally
        {
            _isDeletingDraft = false;
        }
    }

    private bool _isDeletingDraft;
    private bool _isShown;       //true while this screen is in view (navigation hooks)

    [RelayCommand]
    private void ToggleStartOptions()
    {
        ShowStartOptions = !ShowStartOptions;
    }

    /// <summary>Starts a brand-new stocktake with blank settings.</summary>
    [RelayCommand]
    private Task StartFreshAsync()
    {
        return NavigateBusyAsync(() => _navigator.ShowSetup(null, false));
    }

    /// <summary>
    /// True when a past session is chosen to copy from
    /// (<see cref="SelectedCopySource"/>); readiness is enforced by the server.
    /// </summary>
    private bool CanStartFromCopy() => SelectedCopySource is not null;

    /// <summary>
    /// Duplicates a past session's settings: fresh campaign, nothing counted,
    /// every option carried. Disabled until a session is chosen
    /// (<see cref="CanStartFromCopy"/>).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartFromCopy))]
    private Task StartFromCopyAsync()
    {
        // The selection is read once here, so a change made after the click cannot change which
        // session is copied.
        SessionCardViewModel? source = SelectedCopySource;
        if (source is null)
        {
            return Task.CompletedTask;
        }
        return NavigateBusyAsync(() => _navigator.ShowSetup(source.Session, copy: true));
    }

    /// <summary>Opens the stocktake settings screen.</summary>
    [RelayCommand]
    private Task OpenSettingsAsync()
    {
        return NavigateBusyAsync(_navigator.ShowSettings);
    }

    /// <summary>True, after saying so, when the card's stocktake is still being
    /// completed by the coordinator.</summary>
    private bool RefusedWhileCompleting(SessionCardViewModel card, string title)
    {
        // Refuses only when completion is running for this same session, matching ids regardless
        // of case; other cards' report actions go ahead.
        if (!_coordinator.IsCompletionInProgress
            || !string.Equals(
                _coordinator.CurrentSession?.SessionId, card.Session.SessionId,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        _dialogs.ShowMessage(
            CompletionInProgressMessage, title, BoostMessageBoxType.Warning);
        return true;
    }

    /// <summary>Runs one report action with its status line shown and cleared
    /// in a single place, around whatever slow work the caller passes in.</summary>
    private async Task<T> WithReportStatusAsync<T>(string status, Func<Task<T>> call)
    {
        // The status is cleared in finally, so the line never stays on screen after a failure.
        ReportActionStatus = status;
        try
        {
            return await call();
        }
        finally
        {
            ReportActionStatus = null;
        }
    }

    /// <summary>
    /// Downloads the stored report package for a saved stocktake into a chosen folder
    /// and opens it. Distinguishes "nothing stored" (offer regeneration, which
    /// completes with a fresh upload), "folder could not be opened" (reported
    /// distinctly, the copy having succeeded) and "stored but unreadable" (surfaced,
    /// never regenerated silently).
    /// </summary>
    [RelayCommand]
    private async Task DownloadReportsAsync(SessionCardViewModel? card)
    {
        if (card is null || IsReportActionRunning)
        {
            return;
        }
        if (RefusedWhileCompleting(card, "Download Reports"))
        {
            return;
        }
        // The folder is chosen before IsReportActionRunning is set, so cancelling the picker
        // leaves no running state behind.
        string? folder = _pickFolder("Choose where to save the reports");
        if (folder is null)
        {
            return; //user cancelled the folder picker
        }

        IsReportActionRunning = true;
        try
        {
            PackageDownloadResult result = await WithReportStatusAsync(
                DownloadingReportsStatus,
                () => _reportPackageService.DownloadPackageAsync(card.Session, folder));

            if (result.Success)
            {
                // On success FolderPath is taken to be set; a failure to open it is reported
                // separately, because the copy has already succeeded.
                OpenFolderReportingFailureDistinctly(result.FolderPath!);
                return;
            }
            if (result.NotFound)
            {
                if (_dialogs.Confirm(
                    "No stored report package exists for this stocktake. Stocktakes completed before "
                    + "online report storage was introduced have none.\n\nGenerate the reports now?",
                    "No Stored Reports",
                    BoostMessageBoxType.Question))
                {
                    // This runs inside the download's try block while IsReportActionRunning is
                    // still set, so RegenerateCoreAsync needs no guard of its own.
                    await RegenerateCoreAsync(card);   //assumes the engaged guard above
                }
                return;
            }
            _dialogs.ShowMessage(
                "The reports could not be downloaded:\n" + (result.UserMessage ?? "Unknown error."),
                "Download Failed",
                BoostMessageBoxType.Warning);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("The reports could not be downloaded.", "Download Failed", BoostMessageBoxType.Error, ex);
        }
        finally
        {
            IsReportActionRunning = false;
        }
    }

    /// <summary>
    /// Regenerates a saved stocktake's report package from its saved data and stores it.
    /// Gated by <see cref="IsReportActionRunning"/> (a second report action is ignored
    /// while one runs) but never by navigation; ends with the screen's own dialogs –
    /// never a page navigation – and shows <see cref="ReportActionStatus"/> while it
    /// works.
    /// </summary>
    [RelayCommand]
    private async Task RegenerateReportsAsync(SessionCardViewModel? card)
    {
        if (card is null || IsReportActionRunning)
        {
            return;
        }
        if (RefusedWhileCompleting(card, "Regenerate Reports"))
        {
            return;
        }
        // Confirmation comes before IsReportActionRunning is set, so declining never blocks other
        // report actions.
        if (!_dialogs.Confirm(
            $"Rebuild and replace the stored reports for \"{card.Name}\"?",
            "Regenerate Reports",
            BoostMessageBoxType.Question))
        {
            return;
        }

        IsReportActionRunning = true;
        try
        {
            await RegenerateCoreAsync(card);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("The reports could not be generated.", "Reports Not Generated", BoostMessageBoxType.Error, ex);
        }
        finally
        {
            IsReportActionRunning = false;
        }
    }

    /// <summary>
    /// Generates the stored package, then stores it. A generation failure says so and
    /// stores nothing; an upload failure keeps the local copy and offers a retry of the
    /// upload only. The "generated but unsigned" trade-off is surfaced afterwards, never
    /// as a failure. Caller holds the guard and supplies the busy state; surfaces its
    /// own exceptions. The download flow reuses this after its own engaged-state check.
    /// </summary>
    private async Task RegenerateCoreAsync(SessionCardViewModel card)
    {
        ReportPackageGenerationResult generation = await WithReportStatusAsync(
            GeneratingReportsStatus,
            () => _reportPackageService.GenerateAsync(card.Session));
        // A failed generation stops here, before any upload, so nothing is stored online.
        if (!generation.Success)
        {
            _dialogs.ShowMessage(
                "The reports could not be generated:\n" + (generation.ErrorMessage ?? "Unknown error."),
                "Reports Not Generated",
                BoostMessageBoxType.Warning);
            return;
        }

        // The local package IS generated from here on – only storing it can
        // still fail.
        bool uploaded = await WithReportStatusAsync(
            UploadingReportsStatus,
            () => _reportPackageService.UploadPackageAsync(card.Session.SessionId, generation.FolderPath!));
        // Each retry uploads the same generated folder again; generation is never repeated, and
        // Cancel leaves the local package in place.
        while (!uploaded)
        {
            if (_dialogs.Show(
                "The reports were generated but could not be stored online. Retry the upload?",
                "Upload Failed",
                BoostMessageBoxType.Warning,
                BoostMessageBoxButtons.RetryCancel) != BoostMessageBoxResult.Retry)
            {
                return;
            }
            uploaded = await WithReportStatusAsync(
                UploadingReportsStatus,
                () => _reportPackageService.UploadPackageAsync(card.Session.SessionId, generation.FolderPath!));
        }

        // A generation warning is shown only after a successful upload and takes the place of the
        // success message.
        if (generation.Warning is not null)
        {
            _dialogs.ShowMessage(generation.Warning, "Reports Regenerated", BoostMessageBoxType.Warning);
        }
        else
        {
            _dialogs.ShowMessage("The report package was regenerated and stored online.", "Reports Regenerated", BoostMessageBoxType.Success);
        }
    }

    //Copying succeeded on every invocation path, so "could not open" is reported
    //separately from "reports were not downloaded".
    private void OpenFolderReportingFailureDistinctly(string folder)
    {
        try
        {
            _openFolder(folder);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(
                $"The reports were saved to:\n{folder}\n\nWindows Explorer could not be opened automatically.",
                "Reports Saved",
                BoostMessageBoxType.Information,
                ex);
        }
    }

    private static string? DefaultPickFolder(string title)
    {
        OpenFolderDialog dialog = new() { Title = title };
        // ShowDialog returns a nullable bool, so null and false both count as a cancelled picker
        // and give null.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    private static void DefaultOpenFolder(string folder)
    {
        // UseShellExecute hands the folder path to the Windows shell, which opens it in Explorer;
        // without it, starting a folder path fails.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }
}
