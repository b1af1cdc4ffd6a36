using Boost.App.Core.Logging;
using Boost.App.Stocktake.Api;
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Shell;

public sealed partial class SessionCoordinator : ObservableObject, IDisposable
{
    private readonly IStocktakeService _service;
    private readonly IStocktakeCloudApiClient _apiClient;
    private readonly IStocktakePollingClient _pollingClient;
    private readonly StocktakeCompletionService _completionService;
    private readonly IStocktakeNavigator _navigator;
    private bool _openInProgress;
    private bool _disposed;

    // Cancelled by EndAttachmentsWait while a completion pipeline is waiting
    // on its attachments.
    private System.Threading.CancellationTokenSource? _attachmentsWait;

    [ObservableProperty] private CloudStocktakeSession? _currentSession;
    [ObservableProperty] private StocktakeSessionStore? _currentStore;

    // ── Finalize-pipeline visibility ──────────────────────────────
    // Set when a completion pipeline begins and cleared when it finishes;
    // PipelineStage follows the stage each progress report names.
    [ObservableProperty] private string? _pipelineStage;
    [ObservableProperty] private bool _isCompletionInProgress;
    [ObservableProperty] private bool _isCancelInProgress;
    private int _cancelCallDepth;

    /// <summary>
    /// Operator message for an abort whose outcome could not be confirmed.
    /// </summary>
    public const string UnconfirmedAbortClosedMessage = "Boost couldn't confirm whether the stocktake was canceled. On the Home screen, check Past stocktakes: if it is listed as an Aborted Stocktake, select Regenerate to create its reports.";
    private string? _unconfirmedAbortSessionId;
    private Action? _unconfirmedAbortCommitted;
    private bool _reviewJustCompletedLocally;

    // ── Background transition buffer ──────────────────────────────
    // When the active session flips to Resolving/Completed while the
    // navigator cannot be interrupted, the transition is buffered instead
    // of navigating away from what the operator is doing. The buffered
    // value is replayed by ReplayPendingBackgroundTransitionAsync.
    [ObservableProperty] private bool _hasPendingBackgroundTransition;
    private string? _pendingBackgroundTransition;
    private bool _pendingBackgroundTransitionReviewJustCompleted;
    // Captured at buffer-write time so the replay can refuse to act on a value
    // that belongs to a different session than the one still CurrentSession
    // at replay time.
    private string? _pendingBackgroundTransitionSessionId;

    // Raised when an opened session has been open longer than
    // SessionTimeoutDays (once per session id).
    public event EventHandler<CloudStocktakeSession>? StaleSessionDetected;
    public event EventHandler<string>? CoordinatorError;
    public event EventHandler? UnconfirmedAbortClosed;

    // Default: 4 days. The next opened session picks up a new value.
    public int SessionTimeoutDays { get; set; } = 4;

    // Tracks session ids that have already raised StaleSessionDetected in the
    // current shell lifetime; pruned by PruneWarnedSet against the most
    // recent discovery result.
    private readonly HashSet<string> _staleWarnedSessionIds = new();

    // The discovery result's session-id set, refreshed on every successful
    // discovery. Empty at construction.
    private HashSet<string> _lastDiscoveredOpenIds = new(StringComparer.OrdinalIgnoreCase);

    public SessionCoordinator(
        IStocktakeService service,
        IStocktakeCloudApiClient apiClient,
        IStocktakePollingClient pollingClient,
        StocktakeCompletionService completionService,
        IStocktakeNavigator navigator)
    {
        _service = service;
        _apiClient = apiClient;
        _pollingClient = pollingClient;
        _completionService = completionService;
        _navigator = navigator;
    }

    // ── Discovery ─────────────────────────────────────────────────
    // Discovery delegates to IStocktakeService.
    public async Task<SessionDiscoveryResult> DiscoverAsync()
    {
        var result = await _service.GetOpenSessionsFromCloudAsync();
        if (result.Success)
        {
            // Refresh the discovery result's session-id set on every successful
            // read.
            _lastDiscoveredOpenIds = new HashSet<string>(
                result.Sessions.Select(s => s.SessionId),
                StringComparer.OrdinalIgnoreCase);
            // Pruning lets a session that disappeared from discovery and later reappears be warned
            // again.
            PruneWarnedSet();
        }
        return result;
    }

    // ── Per-session open ─────────────────────────────────────────
    // The poll client is started ONLY after the session store has been
    // initialised. A re-entry guard ignores an open while another is running.
    public async Task OpenSessionAsync(CloudStocktakeSession session)
    {
        // A second open while one is running is silently dropped, not queued.
        if (_openInProgress) return;
        _openInProgress = true;
        try
        {
            await CloseCurrentSessionAsync();
            var store = new StocktakeSessionStore(session, _service, _pollingClient);
            // Guarded startup: if initialisation or polling start fails, the
            // store is torn down directly so the polling client is not left
            // running with no owner.
            try
            {
                await store.InitializeAsync();
                // Handlers are attached only after InitializeAsync succeeds, so an initialisation
                // failure raises no status routing.
                store.SessionStatusChanged += OnStoreSessionStatusChanged;
                store.SessionLost += OnStoreSessionLost;
                CurrentSession = session;
                CurrentStore = store;
                await _pollingClient.StartPollingAsync(session.SessionId);
            }
            catch
            {
                store.SessionStatusChanged -= OnStoreSessionStatusChanged;
                store.SessionLost -= OnStoreSessionLost;
                store.Dispose();
                CurrentSession = null;
                CurrentStore = null;
                // Polling is stopped even if StartPollingAsync never ran or itself threw, so no
                // poller is left running.
                await _pollingClient.StopPollingAsync();
                _navigator.ShowHome();
                throw;
            }

            // The store may have been replaced while starting up.
            if (CurrentStore != store) return;
            WarnIfSessionStale(session);
            // Resume the session's own in-progress surface instead of
            // unconditionally returning to counting.
            if (string.Equals(session.Status, "Resolving", StringComparison.OrdinalIgnoreCase))
            {
                _navigator.ShowResolution(reviewJustCompleted: false);
            }
            else
            {
                _navigator.ShowCounting();
            }
        }
        finally
        {
            _openInProgress = false;
        }
    }

    // Store event handlers route through the coordinator's no-throw guard.
    private void OnStoreSessionStatusChanged(object? sender, string newStatus)
        => GuardedAsync(() => HandleSessionStatusChangedAsync(newStatus));

    // The store reported that the session no longer exists on the server:
    // report it, close the session and return Home.
    private void OnStoreSessionLost(object? sender, EventArgs e)
        => GuardedAsync(async () =>
        {
            CoordinatorError?.Invoke(this,
                "This stocktake session is no longer available on the server.");
            await CloseCurrentSessionAsync();
            _navigator.ShowHome();
        });

    // Shared guard for the store's event handlers: an exception must become
    // a coordinator error, never an unobserved task exception.
    private async Task GuardedAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { CoordinatorError?.Invoke(this, ex.Message); }
    }

    // Emits StaleSessionDetected once per session id if the session has been open
    // longer than SessionTimeoutDays. Sessions without a start time are skipped.
    private void WarnIfSessionStale(CloudStocktakeSession session)
    {
        if (_staleWarnedSessionIds.Contains(session.SessionId)) return;
        if (session.StartedAt is null) return;
        // Strictly greater than the limit: with the default of 4, a session started exactly 4 days
        // ago is not warned, but one started 4.1 days ago is.
        if ((DateTime.UtcNow - session.StartedAt.Value).TotalDays <= SessionTimeoutDays) return;
        _staleWarnedSessionIds.Add(session.SessionId);
        StaleSessionDetected?.Invoke(this, session);
    }

    // Drops ids from the warned-set that aren't in the most recent discovery
    // result.
    private void PruneWarnedSet()
        => _staleWarnedSessionIds.RemoveWhere(id => !_lastDiscoveredOpenIds.Contains(id));

    public async Task CloseCurrentSessionAsync()
    {
        if (CurrentStore is { } store)
        {
            store.SessionStatusChanged -= OnStoreSessionStatusChanged;
            store.SessionLost -= OnStoreSessionLost;
            store.Dispose();
        }
        CurrentStore = null;
        CurrentSession = null;
        _pendingBackgroundTransition = null;
        _pendingBackgroundTransitionSessionId = null;
        HasPendingBackgroundTransition = false;
        ForgetUnconfirmedAbort();
        await _pollingClient.StopPollingAsync();
        // Pruning runs against the last discovery result, so an id still listed as open keeps its
        // warned mark after close.
        PruneWarnedSet();
    }

    // ── Lifecycle ─────────────────────────────────────────────────
    // Each lifecycle success path applies the new status; a Completed
    // status runs the completion pipeline.
    public async Task<SessionStatusResult> FinishCountingAsync()
    {
        var session = CurrentSession ?? throw new InvalidOperationException("No stocktake session is open.");
        // Re-entry guard (see IsCompletionInProgress).
        if (IsCompletionInProgress)
        {
            return CompletionInProgressResult();
        }
        IsCompletionInProgress = true;
        try
        {
            var result = await _service.FinalizeSessionAsync(session.SessionId);
            if (result.Success)
            {
                await HandleLifecycleSuccessAsync(session, result.NewStatus, StocktakeCompletionReason.FinishCounting);
            }
            return result;
        }
        finally
        {
            IsCompletionInProgress = false;
            // A terminal status published while the completion flag was set
            // may have been suppressed — apply it now.
            await ReplaySuppressedTerminalTransitionAsync();
        }
    }

    public async Task<SessionStatusResult> CompleteReviewAsync()
    {
        var session = CurrentSession ?? throw new InvalidOperationException("No stocktake session is open.");
        if (IsCompletionInProgress)
        {
            return CompletionInProgressResult();
        }
        IsCompletionInProgress = true;
        try
        {
            var result = await _service.CompleteReviewAsync(session.SessionId);
            if (result.Success)
            {
                await HandleLifecycleSuccessAsync(session, result.NewStatus, StocktakeCompletionReason.CompleteReview);
            }
            return result;
        }
        finally
        {
            IsCompletionInProgress = false;
            await ReplaySuppressedTerminalTransitionAsync();
        }
    }

    public async Task NotifyResolutionsCompleteAsync()
    {
        var session = CurrentSession ?? throw new InvalidOperationException("No stocktake session is open.");
        if (IsCompletionInProgress)
        {
            // Unlike the other lifecycle commands, this one returns silently when declined,
            // without an error result.
            return;
        }
        IsCompletionInProgress = true;
        try
        {
            // Direct status update through the API client.
            var statusResult = await _apiClient.UpdateSessionStatusAsync(session.SessionId, "Completed");
            if (!statusResult.Success)
            {
                throw new InvalidOperationException(StocktakeApiErrors.Describe(
                    statusResult.ErrorCode,
                    statusResult.ApiMessage,
                    statusResult.AdditionalInfo));
            }

            // The local status is stamped only after the server accepted Completed. A failed
            // update throws before this and leaves the session as it was.
            session.Status = "Completed";
            await RunCompletionPipelineAsync(session, StocktakeCompletionReason.ResolutionsComplete);
        }
        finally
        {
            IsCompletionInProgress = false;
            await ReplaySuppressedTerminalTransitionAsync();
        }
    }

    // Another lifecycle command (or completion pipeline) is already closing
    // out this session — declined, never double-driven.
    private static SessionStatusResult CompletionInProgressResult() => new()
    {
        Success = false,
        ErrorCode = "COMPLETION_IN_PROGRESS",
        ApiMessage = "A stocktake completion is already in progress."
    };

    /// <summary>
    /// Applies a Completed/Cancelled status the store already holds once the
    /// completion flag has been cleared: an unconfirmed abort is settled first;
    /// otherwise the session is closed and Home is shown.
    /// </summary>
    private async Task<AbortSessionResult?> ReplaySuppressedTerminalTransitionAsync()
    {
        var newStatus = CurrentStore?.SessionStatus;
        if (!string.Equals(newStatus, "Completed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(newStatus, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var session = CurrentSession;
        if (session is null)
        {
            return null;
        }

        // Claim the server's settled verdict for an unconfirmed abort before
        // closing the session.
        var (unconfirmedResult, _) = await TryFinishUnconfirmedAbortAsync(session, newStatus);
        if (unconfirmedResult is not null)
        {
            return unconfirmedResult;
        }
        // After a failed settle the session may have been replaced, and the new session is never
        // closed here.
        if (!ReferenceEquals(CurrentSession, session))
        {
            return null;
        }
        await CloseCurrentSessionAsync();
        _navigator.ShowHome();
        return null;
    }

    public Task<bool> CancelCurrentSessionAsync()
        => WhileCancelInProgressAsync(async () =>
        {
            var session = CurrentSession;
            if (session is null)
            {
                // With no session open, cancelling counts as success so callers can move on.
                return true; // nothing to cancel
            }
            // Completion in flight: decline.
            if (IsCompletionInProgress)
            {
                return false;
            }
            var success = await _service.CancelSessionAsync(session.SessionId);
            if (!success)
            {
                return false;
            }
            await CloseCurrentSessionAsync();
            _navigator.ShowHome();
            return true;
        });

    // Keeps IsCancelInProgress set while any cancel, abort or abort-preview
    // call is running.
    private async Task<T> WhileCancelInProgressAsync<T>(Func<Task<T>> call)
    {
        _cancelCallDepth++;
        IsCancelInProgress = true;
        try
        {
            return await call();
        }
        finally
        {
            // A depth counter rather than a bool: nested or overlapping cancel, abort and preview
            // calls keep the flag set until the last one ends. For example, a preview and an abort
            // overlapping give depths 1 and 2, and the flag clears only back at 0.
            if (--_cancelCallDepth == 0) IsCancelInProgress = false;
        }
    }

    public Task<ApiCallResult<AbortPreview>> GetAbortPreviewAsync()
    {
        var session = CurrentSession ?? throw new InvalidOperationException("No stocktake session is open.");
        return WhileCancelInProgressAsync(() => _apiClient.GetAbortPreviewAsync(session.SessionId));
    }

    // Aborts the current session. A failed abort without a clear verdict (or
    // rejected as INVALID_SESSION_STATUS) is settled with a read-only detail
    // check; a proven commit runs the completion pipeline.
    public Task<AbortSessionResult> AbortCurrentSessionAsync(
        Action? onAbortCommitted = null)
    {
        var session = CurrentSession ?? throw new InvalidOperationException("No stocktake session is open.");
        return WhileCancelInProgressAsync(() => AbortSessionAsync(session, onAbortCommitted));
    }

    private async Task<AbortSessionResult> AbortSessionAsync(
        CloudStocktakeSession session,
        Action? onAbortCommitted)
    {
        // Re-entry guard.
        if (IsCompletionInProgress)
        {
            return new AbortSessionResult
            {
                Success = false,
                ErrorCode = "COMPLETION_IN_PROGRESS",
                ErrorMessage = "A stocktake completion is already in progress.",
            };
        }
        IsCompletionInProgress = true;
        AbortSessionResult result;
        AbortSessionResult? fromUnconfirmed;
        // The completion flag is held from before the abort call until after the settle read, so a
        // Completed status the store publishes meanwhile is suppressed by
        // HandleSessionStatusChangedAsync and later picked up by the replay in the finally block.
        try
        {
            result = await _apiClient.AbortSessionAsync(session.SessionId);

            // A failure without a verdict, or INVALID_SESSION_STATUS, may hide
            // a commit that already landed: settle it with a detail read.
            if (!result.Success)
            {
                if (HasNoVerdict(result) || result.IsInvalidSessionStatus)
                {
                    result = await SettleAbortOutcomeAsync(session.SessionId, result);
                }
            }
            if (result.IsUnconfirmed)
            {
                _unconfirmedAbortSessionId = session.SessionId;
                _unconfirmedAbortCommitted = onAbortCommitted;
            }
            else
            {
                ForgetUnconfirmedAbort();
            }
            if (result.Success)
            {
                await CompleteCommittedAbortAsync(session, result, onAbortCommitted);
            }
        }
        finally
        {
            IsCompletionInProgress = false;
            // Apply any suppressed terminal transition; an unconfirmed abort
            // settled there replaces this result.
            fromUnconfirmed = await ReplaySuppressedTerminalTransitionAsync();
        }
        // When the replay proved a commit for an unconfirmed abort, that committed result is
        // returned instead of the original unconfirmed failure.
        return fromUnconfirmed ?? result;
    }

    /// <summary>
    /// A missing status code, a 5xx status, a transport failure or a missing error code all mean
    /// the server gave no usable verdict.
    /// </summary>
    private static bool HasNoVerdict(AbortSessionResult result)
        => result.IsTransportFailure
            || result.StatusCode is null
            || result.StatusCode >= 500
            || result.ErrorCode is null;

    /// <summary>
    /// Settles a failed abort: a detail read proving the commit wins. If the
    /// detail could not be read, or the failure had no verdict while the
    /// session is still Resolving, the failure becomes an unconfirmed outcome;
    /// otherwise the failure stands as it is.
    /// </summary>
    private async Task<AbortSessionResult> SettleAbortOutcomeAsync(
        string sessionId,
        AbortSessionResult failure)
    {
        var (committed, detail) = await FindCommittedAbortAsync(sessionId);
        if (committed is not null)
        {
            return committed;
        }
        // A detail that could be read stands as the verdict unless the failure had no verdict and
        // the session still reads Resolving; in that case the abort may still land, so the outcome
        // is treated as unconfirmed.
        if (detail is not null
            && !(HasNoVerdict(failure) && string.Equals(
                detail.Status,
                "Resolving",
                StringComparison.OrdinalIgnoreCase)))
        {
            return failure;
        }
        // The original failure fields are copied so the caller still sees the status code and
        // blockers, with IsUnconfirmed added.
        return new AbortSessionResult
        {
            Success = false,
            StatusCode = failure.StatusCode,
            IsTransportFailure = failure.IsTransportFailure,
            ErrorCode = failure.ErrorCode,
            ErrorMessage = failure.ErrorMessage,
            Blockers = failure.Blockers,
            IsUnconfirmed = true,
        };
    }

    /// <summary>
    /// The read-only check both abort settle paths share: reload the session
    /// by id. A Completed detail carrying abortedAt means the server already
    /// recorded the abort. A failed reload is logged and yields no detail.
    /// </summary>
    private async Task<(AbortSessionResult? Committed, CloudStocktakeSession? Detail)>
        FindCommittedAbortAsync(string sessionId)
    {
        CloudStocktakeSession? detail = null;
        try
        {
            detail = await _apiClient.GetSessionDetailAsync(sessionId);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Stocktake abort: reloading {sessionId} to check the abort failed: {ex.Message}");
        }
        // Both AbortedAt and a Completed status are required. A Completed session without
        // AbortedAt finished some other way and does not count as a committed abort.
        if (detail is not null
            && detail.AbortedAt.HasValue
            && string.Equals(detail.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Info($"Stocktake abort for {sessionId} had already been recorded; continuing into completion.");
            return (new AbortSessionResult
            {
                Success = true,
                Status = detail.Status,
                CompletedAt = detail.CompletedAt,
                AbortedAt = detail.AbortedAt,
            }, detail);
        }
        return (null, detail);
    }

    /// <summary>
    /// The post-commit step both abort paths share once a commit is proven:
    /// stamp the session, run the optional commit callback, then the shared
    /// completion pipeline.
    /// </summary>
    private async Task CompleteCommittedAbortAsync(
        CloudStocktakeSession session,
        AbortSessionResult committed,
        Action? onAbortCommitted)
    {
        AppLog.Info($"Stocktake session aborted: {session.SessionId}");
        session.Status = "Completed";
        // The server's timestamps are preferred. When CompletedAt is missing it falls back to
        // AbortedAt, so the two match when only one is known.
        session.AbortedAt = committed.AbortedAt ?? DateTime.UtcNow;
        session.CompletedAt = committed.CompletedAt ?? session.AbortedAt;
        // The commit already happened server side: a callback fault must
        // never cost the abort outcome.
        try { onAbortCommitted?.Invoke(); }
        catch (Exception commitEx)
        {
            AppLog.Warn($"Stocktake abort: the post-commit callback failed: {commitEx.Message}");
        }

        await RunCompletionPipelineAsync(session, StocktakeCompletionReason.Aborted);
    }

    /// <summary>
    /// Settles an unconfirmed abort once the session reports Completed. The
    /// pending abort is claimed (single use); a proven commit completes the
    /// abort. Otherwise the result is null and ReloadFailed tells whether the
    /// detail read failed.
    /// </summary>
    private async Task<(AbortSessionResult? Committed, bool ReloadFailed)>
        TryFinishUnconfirmedAbortAsync(
        CloudStocktakeSession session,
        string? newStatus)
    {
        if (!IsUnconfirmedAbortCompletion(session, newStatus))
        {
            return (null, false);
        }
        // Single use: the pending abort is claimed whether it completes or
        // stands down.
        var onAbortCommitted = _unconfirmedAbortCommitted;
        ForgetUnconfirmedAbort();
        // The flag is set while the detail is read, so a terminal status that arrives during the
        // read is suppressed rather than routed a second time.
        IsCompletionInProgress = true;
        try
        {
            var (committed, detail) = await FindCommittedAbortAsync(session.SessionId);
            if (committed is null || !ReferenceEquals(CurrentSession, session))
            {
                // No proven commit, or the session changed meanwhile.
                return (null, detail is null);
            }
            await CompleteCommittedAbortAsync(session, committed, onAbortCommitted);
            return (committed, false);
        }
        finally
        {
            IsCompletionInProgress = false;
        }
    }

    // True when a Completed status arrives for the session that has an
    // unconfirmed abort pending.
    private bool IsUnconfirmedAbortCompletion(
        CloudStocktakeSession session,
        string? newStatus)
        => string.Equals(newStatus, "Completed", StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                _unconfirmedAbortSessionId,
                session.SessionId,
                StringComparison.OrdinalIgnoreCase);

    private void ForgetUnconfirmedAbort()
    {
        _unconfirmedAbortSessionId = null;
        _unconfirmedAbortCommitted = null;
    }

    // Applies a lifecycle command's new status: Completed runs the completion
    // pipeline; any other stage is applied to the store and re-polled.
    private async Task HandleLifecycleSuccessAsync(
        CloudStocktakeSession session,
        string newStatus,
        StocktakeCompletionReason reason)
    {
        // A blank status is reported rather than routed, because routing would treat it as an
        // unknown stage and do nothing.
        if (string.IsNullOrWhiteSpace(newStatus))
        {
            // Surface it rather than silently leaving the session on its
            // stale stage.
            CoordinatorError?.Invoke(this,
                "The server accepted the request but did not report the stocktake's new stage. " +
                "Refresh or reopen the stocktake to see its current state.");
            return;
        }

        if (string.Equals(newStatus, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            session.Status = newStatus;
            await RunCompletionPipelineAsync(session, reason);
            return;
        }

        // The store raises its status change while the flag is set, so the
        // routing knows the review was just completed here.
        var reviewJustCompleted = reason == StocktakeCompletionReason.CompleteReview
            && string.Equals(newStatus, "Resolving", StringComparison.OrdinalIgnoreCase);
        _reviewJustCompletedLocally = reviewJustCompleted;
        try
        {
            CurrentStore?.ApplySessionStatus(newStatus);
        }
        finally
        {
            _reviewJustCompletedLocally = false;
        }
        // An action-driven transition must not wait a full poll interval, so
        // re-poll now. Best-effort: the action itself already succeeded.
        try { await _pollingClient.PollNowAsync(); }
        catch (Exception ex)
        {
            AppLog.Warn($"Stocktake: immediate poll after a stage change failed: {ex.Message}");
        }
    }

    // ── Status-transition routing ─────────────────────────────────
    // Resolving → resolution surface; terminal statuses (Completed or
    // Cancelled) → close + home. Any other value opens nothing.
    // Terminal values while a completion is in progress are ignored.
    public async Task HandleSessionStatusChangedAsync(string? newStatus)
    {
        if (string.IsNullOrWhiteSpace(newStatus))
        {
            return;
        }
        var session = CurrentSession;
        if (session is null)
        {
            return;
        }
        var isTerminal = string.Equals(newStatus,
                "Completed",
                StringComparison.OrdinalIgnoreCase)
            || string.Equals(newStatus,
                "Cancelled",
                StringComparison.OrdinalIgnoreCase);
        // The pipeline closes the session itself. Any status skipped here is picked up by
        // ReplaySuppressedTerminalTransitionAsync once the flag clears.
        if (isTerminal && IsCompletionInProgress)
        {
            // Arriving mid-completion: routing would abort the in-flight
            // completion.
            return;
        }

        // A Completed status for an unconfirmed abort is settled with a
        // detail read first (or buffered if the navigator can't be
        // interrupted).
        var abortReloadFailed = false;
        if (IsUnconfirmedAbortCompletion(session, newStatus))
        {
            // The unconfirmed-abort check is buffered before any detail read, so the settle
            // happens on replay, where TryFinishUnconfirmedAbortAsync runs again.
            if (!_navigator.CanInterruptForBackgroundTransition)
            {
                DeferBackgroundTransition(newStatus, reviewJustCompleted: false);
                return;
            }

            var (unconfirmedResult, reloadFailed) = await TryFinishUnconfirmedAbortAsync(session, newStatus);
            if (unconfirmedResult is not null)
            {
                // The shared pipeline stamped the session and navigated.
                return;
            }
            if (!ReferenceEquals(CurrentSession, session))
            {
                // A different session is current now — never stamp it.
                return;
            }
            abortReloadFailed = reloadFailed;
        }

        // Stamp BEFORE the surface check: a deferred transition keeps its
        // local status truth.
        session.Status = newStatus;
        // _reviewJustCompletedLocally is true only while HandleLifecycleSuccessAsync is inside
        // ApplySessionStatus. This relies on the store raising SessionStatusChanged before that
        // call returns.
        await RouteStatusTransitionAsync(newStatus, isTerminal,
            _reviewJustCompletedLocally);
        // The event is raised after routing, so the operator message appears on the Home screen
        // rather than before the session closes.
        if (abortReloadFailed)
        {
            UnconfirmedAbortClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task RouteStatusTransitionAsync(string newStatus, bool isTerminal, bool reviewJustCompleted)
    {
        var isResolving = string.Equals(newStatus, "Resolving", StringComparison.OrdinalIgnoreCase);
        if (!isResolving && !isTerminal)
            return; // unknown status — nothing to route

        if (!_navigator.CanInterruptForBackgroundTransition)
        {
            DeferBackgroundTransition(newStatus, reviewJustCompleted);
            return;
        }

        // A direct route supersedes any older buffered transition, so it is cleared here to keep a
        // stale value from replaying later.
        _pendingBackgroundTransition = null;
        _pendingBackgroundTransitionSessionId = null;
        HasPendingBackgroundTransition = false;

        if (isResolving)
        {
            _navigator.ShowResolution(reviewJustCompleted);
            return;
        }

        await CloseCurrentSessionAsync();
        _navigator.ShowHome();
    }

    private void DeferBackgroundTransition(string newStatus, bool reviewJustCompleted)
    {
        _pendingBackgroundTransition = newStatus;
        _pendingBackgroundTransitionReviewJustCompleted = reviewJustCompleted;
        // Capture the originating session id at buffer time. The replay path
        // refuses to act on a value whose session id doesn't match the
        // currently-open CurrentSession.
        _pendingBackgroundTransitionSessionId = CurrentSession?.SessionId;
        HasPendingBackgroundTransition = true;
    }

    // Called by the host when the navigator can be interrupted again, to
    // apply a buffered transition.
    public async Task ReplayPendingBackgroundTransitionAsync()
    {
        var pending = _pendingBackgroundTransition;
        if (pending is null)
        {
            return;
        }

        // Leave the buffer pending while the navigator still can't be
        // interrupted.
        if (!_navigator.CanInterruptForBackgroundTransition)
        {
            return;
        }

        // Session-id match guard: if the operator left the session the
        // buffered value belonged to, applying it would push the new session
        // into the old session's status. Discard the buffer instead.
        var currentSession = CurrentSession;
        if (currentSession is null
            || !string.Equals(
                currentSession.SessionId,
                _pendingBackgroundTransitionSessionId,
                StringComparison.OrdinalIgnoreCase))
        {
            // The session-id check compares ordinal ignoring case, which matches the comparer used
            // for discovery ids.
            _pendingBackgroundTransition = null;
            _pendingBackgroundTransitionSessionId = null;
            HasPendingBackgroundTransition = false;
            return;
        }

        // A still-running completion pipeline owns the session: a terminal
        // replay stays buffered.
        var isTerminal = string.Equals(pending, "Completed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(pending, "Cancelled", StringComparison.OrdinalIgnoreCase);
        // Kept buffered rather than discarded, so a later replay can apply it once the pipeline
        // finishes.
        if (isTerminal && IsCompletionInProgress)
        {
            return;
        }

        try
        {
            // A buffered Completed for an unconfirmed abort is settled first.
            var (unconfirmedResult, abortReloadFailed) = await TryFinishUnconfirmedAbortAsync(currentSession, pending);
            if (unconfirmedResult is not null)
            {
                return; // committed: the pipeline stamped the session
            }
            if (!ReferenceEquals(CurrentSession, currentSession))
            {
                // A different session is current now — never apply the
                // buffered status to it.
                return;
            }
            await RouteStatusTransitionAsync(pending, isTerminal,
                _pendingBackgroundTransitionReviewJustCompleted);
            // Raised only after routing succeeded; if routing throws, the catch reports the error
            // instead.
            if (abortReloadFailed)
            {
                UnconfirmedAbortClosed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            CoordinatorError?.Invoke(this, ex.Message);
        }
    }

    /// <summary>
    /// Ends a completion pipeline's wait for its attachments. No-op with no
    /// pipeline waiting.
    /// </summary>
    public void EndAttachmentsWait() => _attachmentsWait?.Cancel();

    private async Task RunCompletionPipelineAsync(
        CloudStocktakeSession session,
        StocktakeCompletionReason reason)
    {
        RaiseCompletionPipelineStarted(session);
        CompletionPipelineResult? result = null;
        Exception? failure = null;

        var attachmentsWait = new System.Threading.CancellationTokenSource();
        try
        {
            // Published only for the duration of RunAsync, so EndAttachmentsWait cancels nothing
            // once the pipeline has moved past this point.
            _attachmentsWait = attachmentsWait;
            try
            {
                result = await _completionService.RunAsync(
                    session,
                    new InlineProgress(p =>
                    {
                        PipelineStage = p.Stage;
                        RaiseCompletionProgressReported(p);
                    }),
                    reason,
                    attachmentsWait.Token);
            }
            catch (Exception ex)
            {
                // Show the failure inside the operator flow instead of
                // leaving a stuck session behind.
                failure = ex;
            }
            finally
            {
                _attachmentsWait = null;
                PipelineStage = null;
            }

            // Close the session before showing the completion screen.
            await CloseCurrentSessionAsync();

            if (failure is not null)
            {
                CoordinatorError?.Invoke(this, $"The stocktake completion pipeline failed: {failure.Message}");
                _navigator.ShowHome();
                return;
            }

            // result is non-null here, because a null failure means RunAsync returned normally.
            result!.CompletionReason = reason;
            _navigator.ShowCompleted(result!, session);
        }
        finally
        {
            attachmentsWait?.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so a second Dispose returns early and the store is never disposed twice.
        _disposed = true;
        if (CurrentStore is { } store)
        {
            store.SessionStatusChanged -= OnStoreSessionStatusChanged;
            store.SessionLost -= OnStoreSessionLost;
            store.Dispose();
        }
        // The subscriber lists are cleared so no handler runs after disposal.
        CompletionPipelineStarted = null;
        CompletionProgressReported = null;
        StaleSessionDetected = null;
        CoordinatorError = null;
        UnconfirmedAbortClosed = null;
        // The returned task is not awaited because Dispose is synchronous. The try only catches a
        // synchronous throw from the call itself.
        try { _pollingClient.StopPollingAsync(); } catch { /* best-effort */ }
    }

    // Completion pipeline start and progress notifications. Subscriber
    // exceptions are reported as coordinator errors.
    public event EventHandler<CompletionPipelineStartedEventArgs>? CompletionPipelineStarted;
    public event EventHandler<CompletionPipelineProgress>? CompletionProgressReported;

    private void RaiseCompletionPipelineStarted(CloudStocktakeSession session)
    {
        try
        {
            CompletionPipelineStarted?.Invoke(this, new CompletionPipelineStartedEventArgs
            {
                Session = session,
            });
        }
        catch (Exception ex)
        {
            CoordinatorError?.Invoke(this, $"The completion screen could not be opened: {ex.Message}");
        }
    }

    private void RaiseCompletionProgressReported(CompletionPipelineProgress progress)
    {
        try
        {
            CompletionProgressReported?.Invoke(this, progress);
        }
        catch (Exception ex)
        {
            CoordinatorError?.Invoke(this, $"A stocktake completion progress update could not be applied: {ex.Message}");
        }
    }

    private sealed class InlineProgress(Action<CompletionPipelineProgress> handler)
        : IProgress<CompletionPipelineProgress>
    {
        public void Report(CompletionPipelineProgress value) => handler(value);
    }
}
