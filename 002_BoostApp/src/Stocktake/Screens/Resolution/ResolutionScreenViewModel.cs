using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Dialogs;
using Boost.App.Stocktake.Screens.Counting;
using Boost.App.Stocktake.Services;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Resolution;

/// <summary>
/// View-model for the variance resolution details screen: the grid of variances, the resolution choice
/// per row, the exclusive hold, and the batch processing pass.
/// </summary>
public sealed partial class ResolutionScreenViewModel : ScreenViewModelBase, IResolutionInteraction
{
    private readonly IStocktakeCloudApiClient _apiClient;
    private readonly IAuthenticationService _authService;
    private readonly IResolutionProcessor _processor;
    private readonly IResolutionConfigDialogLauncher _dialogLauncher;
    private readonly IResolutionDefaultsProvider _defaultsProvider;
    private readonly IStocktakeDialogs _dialogs;
    private readonly Func<Task> _notifyResolutionsComplete;
    private readonly long _currentUserId;

    private string _lockId = string.Empty;
    private string _sessionId = string.Empty;
    private List<int> _sessionStoreCodes = [];
    private Func<string, string?> _noteForItem = _ => null;

    /// <summary>
    /// Cached context for the default configuration - the user's defaults and the available
    /// adjustment types. Loaded with the session; null until then.
    /// </summary>
    private ResolutionDefaultsContext? _defaultsContext;

    /// <summary>
    /// The journal's closed-through date as the server reported it (null until loaded, when ZENLAVO is
    /// unavailable, or when the call failed) - used for the closed period check and passed to the
    /// configuration dialog. Loaded once per screen (see <see cref="LoadClosedThroughOnceAsync"/>).
    /// </summary>
    private DateOnly? _closedThrough;

    /// <summary>
    /// Guards the once-only journal closed date fetch: true once the fetch has run, so later reloads
    /// read the cached value.
    /// </summary>
    private bool _closedThroughLoaded;

    private bool _suppressRowEvents;
    private bool _suppressFilterRefresh;
    private bool _hadVisibleRows;

    /// <summary>
    /// Keeps the hold alive: started when the hold is won, it calls
    /// <see cref="RefreshLockGuardedAsync"/> every 2 minutes.
    /// </summary>
    private DispatcherTimer? _lockRefreshTimer;

    /// <summary>
    /// True while the count screen's select-all control is being driven by row edits, so the two-way
    /// binding does not feed back into a spurious <see cref="SetAllSelected"/> call.
    /// </summary>
    private bool _syncingSelectAll;

    /// <summary>
    /// True while the selected rows include at least one ready variance, so Process has
    /// something to run. Rows awaiting manual review and rows still needing setup count as selected
    /// but not ready, exactly as in <see cref="ProcessStatusText"/>.
    /// </summary>
    private bool _anySelectedReady;

    /// <summary>
    /// True once <see cref="Dispose"/> has started releasing the lock, so a second dispose never
    /// starts another release.
    /// </summary>
    private bool _disposed;

    public ObservableCollection<ResolutionRowViewModel> Rows { get; } = [];
    public ICollectionView RowsView { get; }
    public List<FilterOption<ResolutionClassGroup>> ClassificationOptions { get; }
    public List<FilterOption<ResolutionStatusBucket>> StatusOptions { get; }

    public bool HasActiveFilters =>
        ClassificationOptions.Any(o => o.IsChecked) || StatusOptions.Any(o => o.IsChecked);

    public bool ShowNoMatchState => IsLockHeld && Rows.Count > 0 && !Rows.Any(PassesFilter);

    [ObservableProperty]
    private bool? _areAllSelected = true;

    [ObservableProperty]
    private string? _batchSummaryText;

    [ObservableProperty]
    private string? _completionErrorMessage;

    [ObservableProperty]
    private bool _completionFailed;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _isCancelInProgress;

    [ObservableProperty]
    private bool _isZenlavoUnavailable;

    [ObservableProperty]
    private ResolutionLockState _lockState = ResolutionLockState.Checking;

    [ObservableProperty]
    private int _processTotal;

    [ObservableProperty]
    private int _processedCount;

    /// <summary>Name of the user whose lock hold this screen just lost, for the taken-over notice; null while held.</summary>
    public string? LockHolderName { get; private set; }

    /// <summary>
    /// True when the visible lock conflict belongs to a hold in this same login (held on another
    /// device, or by the same account), so the notice explains the exclusion instead of naming a colleague.
    /// </summary>
    public bool IsLockHeldBySelfElsewhere { get; private set; }

    /// <summary>Machine the conflicting hold was taken on, when known.</summary>
    public string? LockHolderMachine { get; private set; }

    public bool IsLockHeld => LockState == ResolutionLockState.Held;

    /// <summary>
    /// False while the batch write-back pass is running, so the operator cannot leave the screen
    /// mid-flight.
    /// </summary>
    public bool CanLeave => !IsProcessing;

    /// <inheritdoc />
    public override bool BlocksNavigation => IsProcessing;

    /// <summary>True once the lock is held but there are no variances left to resolve - the empty message panel shows instead of the grid.</summary>
    public bool ShowEmptyState => IsLockHeld && Rows.Count == 0;

    [ObservableProperty]
    private string _lockStateMessage = "Checking who is working on this stocktake...";

    [ObservableProperty]
    private string? _reviewCompletedMessage;

    /// <summary>
    /// The sentence above the per-row processed/failed counters: how many rows are selected, and how
    /// many of them are still waiting on setup or manual review. Recalculated wherever the selection,
    /// readiness, or the batch state changes.
    /// </summary>
    [ObservableProperty]
    private string _processStatusText = "";

    /// <summary>
    /// Per-step progress, e.g. "Processing 3 of 8..." - set only while <see cref="IsProcessing"/> is
    /// true.
    /// </summary>
    [ObservableProperty]
    private string _progressText = "";

    /// <summary>The Classification header's filter summary; all options when nothing is filtered.</summary>
    [ObservableProperty]
    private string _classificationFilterSummary = "All classifications";

    /// <summary>The Status header's filter summary; all options when nothing is filtered.</summary>
    [ObservableProperty]
    private string _statusFilterSummary = "All statuses";

    public ResolutionScreenViewModel(
        IStocktakeCloudApiClient apiClient,
        IAuthenticationService authService,
        IResolutionProcessor processor,
        IResolutionConfigDialogLauncher dialogLauncher,
        IResolutionDefaultsProvider defaultsProvider,
        IStocktakeDialogs dialogs,
        Func<Task> notifyResolutionsComplete,
        long currentUserId)
    {
        _apiClient = apiClient;
        _authService = authService;
        _processor = processor;
        _dialogLauncher = dialogLauncher;
        _defaultsProvider = defaultsProvider;
        _dialogs = dialogs;
        _notifyResolutionsComplete = notifyResolutionsComplete;
        _currentUserId = currentUserId;

        ClassificationOptions = Enum.GetValues<ResolutionClassGroup>()
            .Select(g => new FilterOption<ResolutionClassGroup>(g, ResolutionFilters.Label(g), OnFilterChanged))
            .ToList();
        StatusOptions = Enum.GetValues<ResolutionStatusBucket>()
            .Select(b => new FilterOption<ResolutionStatusBucket>(
                b,
                ResolutionFilters.Label(b),
                OnFilterChanged))
            .ToList();

        // The view filters rows through PassesFilter; live filtering on StatusBucket re-runs the
        // filter when a row's status changes, so a row whose bucket moves out of the checked
        // statuses leaves the grid without a manual refresh.
        var rowsView = new ListCollectionView(Rows)
        {
            Filter = o => o is ResolutionRowViewModel row && PassesFilter(row),
            IsLiveFiltering = true
        };
        // Only StatusBucket is live; ClassGroup is set before a row is added and never re-filtered
        // live, so a later change to it needs ApplyFilterChange.
        rowsView.LiveFilteringProperties.Add(nameof(ResolutionRowViewModel.StatusBucket));
        RowsView = rowsView;
    }

    public bool PassesFilter(ResolutionRowViewModel row)
    {
        // An empty checked set means no filter on that dimension: with nothing checked every row
        // passes, and the two dimensions combine with AND.
        var wantedGroups = ClassificationOptions.Where(o => o.IsChecked).Select(o => o.Value).ToList();
        if (wantedGroups.Count > 0 && !wantedGroups.Contains(row.ClassGroup))
        {
            return false;
        }

        var wanted = StatusOptions.Where(o => o.IsChecked).Select(o => o.Value).ToList();
        return wanted.Count == 0 || wanted.Contains(row.StatusBucket);
    }

    private List<ResolutionRowViewModel> VisibleRows()
        => Rows.Where(PassesFilter).ToList();

    private void OnFilterChanged()
    {
        if (_suppressFilterRefresh)
        {
            return;
        }

        ApplyFilterChange();
    }

    /// <summary>
    /// Recomputes every value derived from the row collection, view filter, selection, or readiness.
    /// </summary>
    private void ApplyFilterChange()
    {
        // The view is refreshed before _hadVisibleRows is recomputed, so the baseline that
        // ClearFiltersIfNothingVisible compares against matches what the grid now shows.
        RefreshRowsView();
        _hadVisibleRows = Rows.Any(PassesFilter);

        ClassificationFilterSummary = StatusFilterSummaryFormatter.Format(
            ClassificationOptions.Where(o => o.IsChecked).Select(o => o.Label).ToList(),
            ClassificationOptions.Count,
            "All classifications");
        StatusFilterSummary = StatusFilterSummaryFormatter.Format(
            StatusOptions.Where(o => o.IsChecked).Select(o => o.Label).ToList(),
            StatusOptions.Count,
            "All statuses");

        UpdateProcessStatusText();
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(ShowNoMatchState));
    }

    private void RefreshRowsView()
    {
        // ListCollectionView.Refresh throws while an add or edit transaction is open, which a grid
        // cell edit can leave behind, so any pending transaction is committed first.
        if (RowsView is IEditableCollectionView editable)
        {
            if (editable.IsAddingNew)
            {
                editable.CommitNew();
            }

            if (editable.IsEditingItem)
            {
                editable.CommitEdit();
            }
        }

        RowsView.Refresh();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each option's IsChecked setter calls OnFilterChanged; suppressing it here turns one full
        // recompute per option into a single ApplyFilterChange after the loops.
        _suppressFilterRefresh = true;
        try
        {
            foreach (FilterOption<ResolutionClassGroup> option in ClassificationOptions)
            {
                option.IsChecked = false;
            }

            foreach (FilterOption<ResolutionStatusBucket> option in StatusOptions)
            {
                option.IsChecked = false;
            }
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave filter refreshes suppressed for
            // the rest of the screen's life.
            _suppressFilterRefresh = false;
        }

        ApplyFilterChange();
    }

    /// <summary>
    /// Clears the filters only when rows were visible before and a change has hidden every one of
    /// them, so the operator is not left with an empty grid after processing or a status change. A
    /// filter chosen by the operator that matches nothing from the start stays in place, because
    /// _hadVisibleRows is already false then.
    /// </summary>
    private void ClearFiltersIfNothingVisible()
    {
        var hasVisibleRows = Rows.Any(PassesFilter);
        // Rows.Count > 0 keeps an empty session on the empty-state panel instead of resetting
        // filters that could not show anything anyway.
        if (_hadVisibleRows && !hasVisibleRows && HasActiveFilters && Rows.Count > 0)
        {
            ClearFilters();
            return;
        }

        _hadVisibleRows = hasVisibleRows;
    }

    public Task<bool> ConfirmUnverifiedAsync(ResolutionRowViewModel row, UnverifiedAttemptInfo info)
        => Task.FromResult(_dialogs.Confirm(
            StocktakeApiErrors.DescribeUnverifiedAttempt(info),
            "Check ZENLAVO Before Continuing",
            BoostMessageBoxType.Warning));

    /// <summary>
    /// Prepares the screen for a session and takes (or resumes) the exclusive resolution lock.
    /// </summary>
    public async Task LoadAsync(
        CloudStocktakeSession session,
        Func<string, string?> noteForItem,
        bool reviewJustCompleted = false)
    {
        _sessionId = session.SessionId;
        // A session without store criteria gets an empty list rather than null, so the
        // configuration request always carries a list.
        _sessionStoreCodes = session.FilterCriteria?.Stores ?? new List<int>();
        _noteForItem = noteForItem;
        BatchSummaryText = null;
        CompletionFailed = false;
        CompletionErrorMessage = null;
        ReviewCompletedMessage = reviewJustCompleted
            ? "Review is complete. Resolution records were created for the remaining variances - process them below."
            : null;
        // Defaults are loaded before the lock is taken because LoadResolutionsAsync applies them
        // to unconfigured rows once the hold is won.
        _defaultsContext = await _defaultsProvider.LoadAsync();
        await AcquireOrResumeLockAsync();
    }

    [RelayCommand]
    private Task RetryLockAsync() => AcquireOrResumeLockAsync();

    private async Task AcquireOrResumeLockAsync()
    {
        // Nothing to lock before LoadAsync has set a session; Try Again pressed early does
        // nothing.
        if (string.IsNullOrEmpty(_sessionId))
        {
            return;
        }

        // Every holder detail is reset first so a notice from an earlier attempt never shows
        // alongside the new state.
        LockState = ResolutionLockState.Checking;
        LockHolderName = null;
        IsLockHeldBySelfElsewhere = false;
        LockHolderMachine = null;
        LockStateMessage = "Checking who is working on this stocktake...";
        BatchSummaryText = null;
        try
        {
            var status = await _apiClient.GetResolutionLockStatusAsync(_sessionId);
            // The server already records this session as the holder, so the existing lock id is
            // reused instead of requesting a new hold.
            if (status.IsLocked && status.HeldByCurrentSession)
            {
                _lockId = status.LockId;
                EnterHeldState();
                await LoadResolutionsAsync();
                return;
            }

            // A hold by another user is shown as-is; a hold under this login is requested again.
            if (status.IsLocked && status.LockedByUserId != _currentUserId)
            {
                ShowHeldElsewhere(status.LockedByUserId, status.LockedByUserName, status.MachineName, status.ExpiresAt);
                return;
            }

            // Reached when the stocktake is unlocked or is locked under this same user id; in the
            // second case the request either takes the hold or returns conflict data that
            // ShowHeldElsewhere turns into the same-login notice.
            var request = await _apiClient.RequestResolutionLockAsync(_sessionId);
            if (request.Success)
            {
                _lockId = request.LockId;
                EnterHeldState();
                await LoadResolutionsAsync();
                return;
            }

            if (request.ConflictData is { } conflict)
            {
                ShowHeldElsewhere(conflict.LockedByUserId, conflict.LockedByUserName, conflict.MachineName, conflict.ExpiresAt);
                return;
            }

            LockState = ResolutionLockState.Error;
            LockStateMessage =
                $"This computer could not take over the variances: {request.ErrorMessage} Select Try Again to retry.";
        }
        catch (Exception ex)
        {
            LockState = ResolutionLockState.Error;
            AppLog.Error("Stocktake resolution: lock state check failed", ex);
            LockStateMessage =
                $"Something went wrong while checking the stocktake: {ex.Message} Select Try Again to retry.";
        }
    }

    private void ShowHeldElsewhere(long? holderUserId, string? userName, string? machineName, DateTime? expiresAt)
    {
        // Same login on another device or session: the notice explains the one-computer rule
        // instead of naming a colleague, so the name is left null.
        IsLockHeldBySelfElsewhere = holderUserId == _currentUserId;
        LockHolderName = IsLockHeldBySelfElsewhere || string.IsNullOrWhiteSpace(userName) ? null : userName;
        LockHolderMachine = string.IsNullOrWhiteSpace(machineName) ? null : machineName;
        LockState = ResolutionLockState.HeldElsewhere;

        string machine = string.IsNullOrWhiteSpace(machineName) ? "another computer" : machineName;
        if (holderUserId == _currentUserId)
        {
            // Expiry times arrive as DateTime and are converted to local time for display; the "g"
            // format is the short date and short time of the current culture.
            string ownExpiry = expiresAt.HasValue
                ? $" That hold expires at {expiresAt.Value.ToLocalTime():g}."
                : string.Empty;
            LockStateMessage =
                $"You are already resolving this stocktake's variances on {machine}. " +
                $"Only one computer can work on them at a time, even under the same login.{ownExpiry} " +
                "Close the Resolution screen on that computer, then select Try Again.";
            return;
        }

        string theirExpiry = expiresAt.HasValue
            ? $" Their hold expires at {expiresAt.Value.ToLocalTime():g}."
            : string.Empty;
        LockStateMessage =
            $"{userName} is resolving this stocktake's variances on {machine}. " +
            $"Only one computer can work on them at a time.{theirExpiry} " +
            "Select Try Again once they finish.";
    }

    private void EnterHeldState()
    {
        LockState = ResolutionLockState.Held;
        LockStateMessage =
            "This computer is holding the resolution lock. Choose how to fix each variance, then click Process Selected.";
        // ZENLAVO availability is re-read on every hold and every refresh, since the auth service's
        // state can change while the screen is open.
        IsZenlavoUnavailable = !_authService.HasZenlavoApi;
        StartLockRefreshTimer();
    }

    private void StartLockRefreshTimer()
    {
        // Stopping first means a retried or resumed hold never leaves a second timer ticking
        // alongside the new one.
        StopLockRefreshTimer();
        _lockRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // The async lambda makes this an async void handler; RefreshLockGuardedAsync catches its
        // own failures, so nothing escapes to the dispatcher.
        _lockRefreshTimer.Tick += async (_, _) => await RefreshLockGuardedAsync();
        _lockRefreshTimer.Start();
    }

    private void StopLockRefreshTimer()
    {
        _lockRefreshTimer?.Stop();
        _lockRefreshTimer = null;
    }

    /// <summary>
    /// Renews the hold; a refused or failed renewal marks the hold as lost.
    /// </summary>
    internal async Task RefreshLockGuardedAsync()
    {
        // Ticks after the hold is lost or released do nothing, so a stale timer tick cannot mark a
        // freshly re-taken hold as lost.
        if (LockState != ResolutionLockState.Held || string.IsNullOrEmpty(_sessionId))
        {
            return;
        }

        IsZenlavoUnavailable = !_authService.HasZenlavoApi;
        try
        {
            var refresh = await _apiClient.RefreshResolutionLockAsync(_sessionId, _lockId);
            // LockState is checked again after the await because the hold may have changed state
            // while the refresh call was in flight.
            if (!refresh.Success && LockState == ResolutionLockState.Held)
            {
                MarkLockLost();
            }
        }
        catch (Exception)
        {
            if (LockState == ResolutionLockState.Held)
            {
                MarkLockLost();
            }
        }
    }

    public void MarkLockLost()
    {
        StopLockRefreshTimer();
        // Clearing the lock id makes ReleaseLockAsync skip the release call for a hold the server
        // no longer recognises.
        _lockId = string.Empty;
        LockState = ResolutionLockState.Lost;
        LockStateMessage =
            "This computer's hold on the stocktake expired, so another computer may have taken over. Select Try Again to take it back.";
    }

    private async Task LoadResolutionsAsync()
    {
        ResolutionsResponse? response = await _apiClient.GetResolutionsAsync(_sessionId, false, false);
        if (response is null)
        {
            LockState = ResolutionLockState.Error;
            LockStateMessage = "The variances could not be loaded. Select Try Again.";
            return;
        }

        // TryAdd keeps the first entry when the server returns a duplicate id, so a repeated
        // resolution cannot throw while the lookup used for class grouping is built.
        var byId = new Dictionary<string, ResolutionData>();
        foreach (ResolutionData resolution in response.Resolutions)
        {
            byId.TryAdd(resolution.Id, resolution);
        }

        // A manual review survives the reload while the system comment it was made against is unchanged.
        var reviewedComments = Rows
            .Where(r => r.IsManualReviewed)
            .ToDictionary(r => r.Data.Id, r => r.OriginalSystemComment);

        // Row events stay suppressed while the collection is rebuilt, so SetManualReviewed and
        // other setup on the new rows does not trigger saves or status recalculation per row.
        _suppressRowEvents = true;
        // Handlers on the old rows are detached so discarded rows can no longer reach this
        // view-model.
        foreach (ResolutionRowViewModel row in Rows)
        {
            row.PropertyChanged -= Row_PropertyChanged;
        }

        Rows.Clear();
        foreach (ResolutionRowViewModel row in response.Resolutions.Select(r => new ResolutionRowViewModel(r)))
        {
            row.ClassGroup = ResolutionFilters.GroupFor(row.Data, id => byId.GetValueOrDefault(id));
            if (reviewedComments.TryGetValue(row.Data.Id, out var reviewedComment)
                && row.IsManualReviewApplicable
                && row.OriginalSystemComment == reviewedComment)
            {
                row.SetManualReviewed(true);
            }

            row.PropertyChanged += Row_PropertyChanged;
            Rows.Add(row);
        }

        _suppressRowEvents = false;

        // The closed-through date must be known before defaults are applied, because
        // BuildDefaultResolutionConfig checks the default date against it.
        await LoadClosedThroughOnceAsync();
        await ApplyDefaultConfigurationsAsync();
        OnPropertyChanged(nameof(ShowEmptyState));
        UpdateProcessStatusText();
        ClearFiltersIfNothingVisible();
        OnPropertyChanged(nameof(ShowNoMatchState));
    }

    private async Task ApplyDefaultConfigurationsAsync()
    {
        if (_defaultsContext is null)
        {
            return;
        }

        // Only unsubmitted rows without a configuration get a default, so an existing choice from
        // the server is never overwritten.
        foreach (ResolutionRowViewModel row in Rows.Where(r => !r.Data.SuccessfulSubmit && r.Data.ResolutionConfig == null))
        {
            ResolutionConfig? config = BuildDefaultResolutionConfig(row, out string? closedPeriodComment);
            if (closedPeriodComment != null)
            {
                // The closed-period reason is shown on the row and no configuration is saved, so
                // the row stays waiting for setup.
                row.Data.SystemComment = closedPeriodComment;
                row.RefreshStatus();
            }

            if (config != null)
            {
                string? previousComment = row.Data.SystemComment;
                row.Data.ResolutionConfig = config;
                bool saved = await TrySaveRowAsync(row, "default configuration");
                if (!saved)
                {
                    // A failed save rolls back both the configuration and the comment that the
                    // save attempt may have replaced.
                    row.Data.ResolutionConfig = null;
                    row.Data.SystemComment = previousComment;
                }

                row.RefreshStatus();
                if (!saved)
                {
                    // The first failed save stops the pass; the remaining rows keep no
                    // configuration and get another chance on the next load.
                    break;
                }
            }
        }
    }

    private async Task LoadClosedThroughOnceAsync()
    {
        // With ZENLAVO unavailable the fetch is skipped without setting the loaded flag, so a later
        // load after ZENLAVO returns still fetches the date.
        if (_closedThroughLoaded || !_authService.HasZenlavoApi)
        {
            return;
        }

        // Set before the call, so a failed fetch is not retried on every reload; the date then
        // stays null and no closed-period check applies.
        _closedThroughLoaded = true;
        try
        {
            _closedThrough = await _apiClient.GetJournalClosedDateAsync(_sessionId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Stocktake resolution: the journal closed date could not be read: {ex.Message}");
            _closedThrough = null;
        }
    }

    /// <summary>
    /// The default configuration for a row, or null when none applies. When the default date falls in
    /// a closed period, no configuration is built and the reason is returned instead.
    /// </summary>
    private ResolutionConfig? BuildDefaultResolutionConfig(ResolutionRowViewModel row, out string? closedPeriodComment)
    {
        closedPeriodComment = null;
        if (_defaultsContext is null)
        {
            return null;
        }

        DateTime today = DateTime.Today;
        AdjustmentConfig? adjustment = ResolutionConfigBuilders.BuildDefaultAdjustmentConfig(
            row.Data,
            row.SelectedResolution,
            MoveQtyOverrideAmount(row),
            _defaultsContext.Defaults,
            _defaultsContext.AvailableTypeSeqNums,
            today);
        if (adjustment is null)
        {
            return null;
        }

        // Only a built adjustment needs the date check; the date tested is the user's default date
        // resolved against today, not the row's own date.
        closedPeriodComment = AdjustmentDateRules.DefaultDateClosedMessage(
            _defaultsContext.Defaults.ResolveDate(today),
            _closedThrough);
        if (closedPeriodComment != null)
        {
            return null;
        }

        return new ResolutionConfig { Adjustment = adjustment };
    }

    /// <summary>
    /// Example: expected 10 at this location, 7 counted at the paired destination row gives 7 - 10
    /// = -3; without a paired row in the list, a variance of 4 gives -4.
    /// </summary>
    private decimal? MoveQtyOverrideAmount(ResolutionRowViewModel row)
    {
        if (row.SelectedResolution != "MOVE-QTY")
        {
            return null;
        }

        ResolutionRowViewModel? paired = Rows.FirstOrDefault(r => r.Data.Id == row.Data.PairedResolutionId);
        return paired is null
            ? -(row.Data.VarianceQty ?? 0m)
            : paired.Data.CountedQty - row.Data.ExpectedQty;
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressRowEvents || sender is not ResolutionRowViewModel row)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(ResolutionRowViewModel.IsSelected):
                UpdateProcessStatusText();
                break;
            case nameof(ResolutionRowViewModel.SelectedResolution):
                // Fire-and-forget: the save runs in the background and reports failure on the row
                // itself, so the property setter is never blocked.
                _ = PushSelectionChangeGuardedAsync(row);
                break;
            case nameof(ResolutionRowViewModel.StatusBucket):
                if (!IsProcessing)
                {
                    ClearFiltersIfNothingVisible();
                }

                OnPropertyChanged(nameof(ShowNoMatchState));
                break;
        }
    }

    private async Task PushSelectionChangeGuardedAsync(ResolutionRowViewModel row)
    {
        // Without the hold no save is attempted, and the on-screen choice is kept unsaved.
        if (!IsLockHeld)
        {
            return;
        }

        string? previousSelection = row.Data.SelectedResolution;
        ResolutionConfig? previousConfig = row.Data.ResolutionConfig;
        // Changing the resolution discards any earlier configuration and rebuilds the default for
        // the new choice; the previous one is kept for rollback.
        row.Data.ResolutionConfig = BuildDefaultResolutionConfig(row, out string? closedPeriodComment);
        row.LastAttemptFailed = false;
        // The selection is captured before the await, because the operator may change it again
        // while the save is in flight.
        string savedSelection = row.SelectedResolution;
        if (await TrySaveRowAsync(row, "row change"))
        {
            row.Data.SelectedResolution = row.SelectedResolution;
            if (closedPeriodComment != null)
            {
                row.Data.SystemComment = closedPeriodComment;
            }

            // Choosing MANUAL counts as the review of that row.
            if (savedSelection == "MANUAL" && row.IsManualReviewApplicable)
            {
                row.SetManualReviewed(true);
            }
        }
        else
        {
            row.Data.ResolutionConfig = previousConfig;
            // Restoring the previous choice is suppressed so the rollback does not itself start
            // another save.
            _suppressRowEvents = true;
            // Falls back to the server default when the row never had a saved choice.
            row.SelectedResolution = ResolutionRowViewModel.NormalizeResolution(
                !string.IsNullOrEmpty(previousSelection) ? previousSelection : row.Data.DefaultResolution);
            _suppressRowEvents = false;
        }

        row.RefreshStatus();
        UpdateProcessStatusText();
    }

    /// <summary>Saves the row; on failure the reason is shown as the row's system comment.</summary>
    private async Task<bool> TrySaveRowAsync(ResolutionRowViewModel row, string what)
    {
        string? error = await SaveRowAsync(row, what);
        if (error is null)
        {
            return true;
        }

        row.Data.SystemComment = error;
        return false;
    }

    /// <summary>Saves the row's choice and configuration; returns null on success, otherwise the message to show.</summary>
    private async Task<string?> SaveRowAsync(ResolutionRowViewModel row, string what)
    {
        try
        {
            ResolutionConfig? sentConfig = row.Data.ResolutionConfig;
            UpdateResolutionResult? result = await _apiClient.UpdateResolutionAsync(
                _sessionId,
                row.Data.Id,
                new UpdateResolutionRequest
                {
                    SelectedResolution = row.SelectedResolution,
                    ResolutionConfig = sentConfig
                });
            if (result is { Success: true, Data: { } saved })
            {
                row.Data.SystemComment = saved.SystemComment;
                row.Data.ConfigurationLocked = saved.ConfigurationLocked;
                row.Data.PurchaseOrderNumber = saved.PurchaseOrderNumber;
                // The server's configuration is adopted only when none was sent, so a
                // configuration the server built itself is shown, while one sent from here is not
                // replaced.
                if (sentConfig == null && saved.ResolutionConfig != null)
                {
                    row.Data.ResolutionConfig = saved.ResolutionConfig;
                }

                return null;
            }

            AppLog.Warn(
                $"Stocktake resolution: {what} for {row.Data.Id} was not saved " +
                $"({result?.ErrorCode}): {result?.ErrorMessage}");
            // A purchase order on the item locks its configuration on this row even when the save
            // fails, so the dialog opens read-only afterwards.
            if (result?.HasPurchaseOrder == true)
            {
                row.Data.ConfigurationLocked = true;
            }

            // Only purchase-order and in-progress refusals carry a server message meant for the
            // operator; every other failure shows the generic retry text.
            return result is not null
                && (result.HasPurchaseOrder || result.IsBeingProcessed)
                && !string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? result.ErrorMessage
                : "The change could not be saved. Try again.";
        }
        catch (Exception ex)
        {
            AppLog.Error($"Stocktake resolution: {what} could not be saved", ex);
            return "The change could not be saved. Try again.";
        }
    }

    public void SetAllSelected(bool isSelected)
    {
        _suppressRowEvents = true;
        // Only rows the current filters show are changed; hidden rows keep their selection.
        foreach (ResolutionRowViewModel row in VisibleRows())
        {
            row.IsSelected = isSelected;
        }

        _suppressRowEvents = false;
        UpdateProcessStatusText();
    }

    internal void UpdateProcessStatusText()
    {
        List<ResolutionRowViewModel> visible = VisibleRows();
        // Rows already submitted do not count, even while still selected.
        List<ResolutionRowViewModel> selected = visible
            .Where(r => r is { IsSelected: true, Data.SuccessfulSubmit: false })
            .ToList();
        int needReviewCount = selected.Count(r => r.NeedsManualReview);
        // Rows awaiting review are also not ready, so they are subtracted to avoid counting them
        // twice; with 5 selected, 2 not ready and 1 of those awaiting review, the text reads "5
        // selected, 1 needs setup, 1 needs review".
        int needSetupCount = selected.Count(r => !r.IsReady) - needReviewCount;
        _anySelectedReady = selected.Count > needSetupCount + needReviewCount;

        string text = $"{selected.Count} selected";
        if (needSetupCount > 0)
        {
            text += $", {needSetupCount} {Plural.Verb(needSetupCount, "needs", "need")} setup";
        }

        if (needReviewCount > 0)
        {
            text += $", {needReviewCount} {Plural.Verb(needReviewCount, "needs", "need")} review";
        }

        ProcessStatusText = text;

        _syncingSelectAll = true;
        // An empty view shows as all selected; a mixed view shows the indeterminate null, which
        // OnAreAllSelectedChanged ignores.
        AreAllSelected = visible.Count == 0 || visible.All(r => r.IsSelected)
            ? true
            : visible.All(r => !r.IsSelected) ? false : (bool?)null;
        _syncingSelectAll = false;
        ProcessCommand.NotifyCanExecuteChanged();
    }

    private bool CanProcess()
        => IsLockHeld && !IsProcessing && !IsCancelInProgress && _anySelectedReady;

    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task ProcessAsync()
    {
        // The batch uses the same visible, unsubmitted selection as the status text, so
        // filtered-out rows are never processed.
        List<ResolutionRowViewModel> selected = VisibleRows()
            .Where(r =>
                r is { IsSelected: true, Data.SuccessfulSubmit: false })
            .ToList();

        // Only rows with a service result and no outstanding manual review can be attempted.
        List<ResolutionRowViewModel> selectedReady = selected.Where(r => r.IsReady).ToList();
        int needReviewCount = selected.Count(r => r.NeedsManualReview);
        int needSetupCount = selected.Count - selectedReady.Count - needReviewCount;

        if (selectedReady.Count == 0)
        {
            return;
        }

        var progress = new Progress<(int Processed, int Total)>(p =>
        {
            ProcessedCount = p.Processed;
            ProcessTotal = p.Total;
            ProgressText = $"Processing {p.Processed} of {p.Total}...";
        });

        IsProcessing = true;
        foreach (ResolutionRowViewModel row in selectedReady)
        {
            // A retry replaces the stale failure detail of every row run this time.
            row.LastAttemptFailed = false;
        }

        ProcessedCount = 0;
        ProcessTotal = selectedReady.Count;
        // The same per-step text the progress callback sets on every step, shown before the first one
        // lands - so the status line never briefly reverts to the selected-count summary.
        ProgressText = $"Processing 0 of {ProcessTotal}...";
        BatchSummaryText = null;
        // A retry after the completion call failed must land back on the work view, not the
        // retry-only message.
        CompletionFailed = false;
        CompletionErrorMessage = null;
        ResolutionBatchResult? result = null;
        try
        {
            // The processor receives every row as well as the ready subset, for paired rows and
            // items that an earlier submission can supersede.
            result = await _processor.ProcessAsync(
                _sessionId,
                Rows.ToList(),
                selectedReady,
                interaction: this,
                progress);

            foreach (ResolutionRowFailure failure in result.Failures)
            {
                failure.Row.LastAttemptFailed = true;
                failure.Row.RefreshStatus();
            }

            // Rows whose item was already resolved by another submission in the batch are dropped
            // before the summary and status text are rebuilt.
            RemoveSupersededRows(result);
            UpdateProcessStatusText();
            BatchSummaryText = BuildBatchSummary(result, selectedReady.Count, needSetupCount, needReviewCount);

            // ZENLAVO rejected the stored hold mid-batch, so the server has no outstanding hold of ours:
            // show the screen as taken over.
            if (string.Equals(result.StopErrorCode, "LOCK_NOT_HELD", StringComparison.OrdinalIgnoreCase))
            {
                MarkLockLost();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake resolution: batch processing stopped unexpectedly", ex);
            BatchSummaryText = $"Processing stopped unexpectedly: {ex.Message}";
        }
        finally
        {
            // Clears the per-step "Processing x of y..." text once the pass ends.
            IsProcessing = false;
            ProgressText = string.Empty;
            // Runs in finally so the filter check and the navigation guard update even after an
            // unexpected failure.
            ClearFiltersIfNothingVisible();
            OnPropertyChanged(nameof(ShowNoMatchState));
        }

        // Only when the batch actually finished and every variance has been submitted.
        if (result is { StoppedEarly: false } && Rows.All(r => r.Data.SuccessfulSubmit))
        {
            await NotifyCompletionAsync();
        }
    }

    /// <summary>
    /// Invokes the completion signal, arming the retry-only state when it fails - every variance is
    /// already resolved at this point. Clears the failure message once the invocation succeeds.
    /// </summary>
    private async Task NotifyCompletionAsync()
    {
        try
        {
            await _notifyResolutionsComplete();
            CompletionFailed = false;
            CompletionErrorMessage = null;
        }
        catch (Exception)
        {
            CompletionFailed = true;
            CompletionErrorMessage =
                "Every variance was submitted, but the stocktake could not be marked complete.";
        }
    }

    private bool CanRetryCompletion() => CompletionFailed && !IsCancelInProgress;

    [RelayCommand(CanExecute = nameof(CanRetryCompletion))]
    private Task RetryCompletionAsync() => NotifyCompletionAsync();

    private void RemoveSupersededRows(ResolutionBatchResult result)
    {
        if (result.SupersededItemIds.Count == 0)
        {
            return;
        }

        var supersededItemIds = new HashSet<string>(result.SupersededItemIds, StringComparer.OrdinalIgnoreCase);
        foreach (ResolutionRowViewModel row in Rows.Where(r => supersededItemIds.Contains(r.Data.ItemId)).ToList())
        {
            row.PropertyChanged -= Row_PropertyChanged;
            Rows.Remove(row);
        }

        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNoMatchState));
    }

    /// <summary>Count noun for the batch results message: "1 variance", or "N variances".</summary>
    private static string VarianceCount(int count) => count == 1 ? "1 variance" : $"{count} variances";

    private static string BuildBatchSummary(
        ResolutionBatchResult result,
        int selectedReadyCount,
        int needSetupCount,
        int needReviewCount)
    {
        var parts = new List<string>
        {
            $"{VarianceCount(result.ProcessedCount)} submitted to ZENLAVO."
        };

        if (result.Failures.Count > 0)
        {
            parts.Add($"{result.Failures.Count} could not be processed - their rows explain why.");
        }

        if (result.SkippedCount > 0)
        {
            string noun = result.SkippedCount == 1 ? "variance" : "variances";
            string verb = result.SkippedCount == 1 ? "was" : "were";
            parts.Add(
                $"{result.SkippedCount} selected {noun} {verb} not attempted because an " +
                "earlier submission in this batch already resolved their item.");
        }

        if (result.StoppedEarly)
        {
            parts.Add(
                $"Processing stopped early: {result.StopReason ?? "the stocktake can no longer be resolved from here."}");
        }

        // Example: 8 ready rows, 4 processed, 1 failed and 1 skipped leaves 2 not reached after an
        // early stop.
        int notReached = selectedReadyCount - (result.ProcessedCount + result.Failures.Count + result.SkippedCount);
        if (notReached > 0)
        {
            parts.Add($"The remaining selected variances were not attempted.");
        }

        if (needSetupCount > 0)
        {
            parts.Add(needSetupCount == 1
                ? "1 selected row was skipped because it still needs setup."
                : $"{needSetupCount} selected rows were skipped because they still need setup.");
        }

        if (needReviewCount > 0)
        {
            parts.Add(needReviewCount == 1
                ? "1 selected row was skipped because it still needs review."
                : $"{needReviewCount} selected rows were skipped because they still need review.");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The row argument is unused; the command is available on every row while the hold is held,
    /// and ConfigureAsync checks the row itself.
    /// </summary>
    private bool CanConfigure(ResolutionRowViewModel? row)
        => IsLockHeld;

    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private async Task ConfigureAsync(ResolutionRowViewModel? row)
    {
        if (row is null || !row.IsConfigurable || row.Data.SuccessfulSubmit)
        {
            return;
        }

        // A locked row always gets its dialog - read-only, so the layout and the reason are
        // visible - even with ZENLAVO down.
        bool isLockedForEditing = row.Data.ConfigurationLocked;
        IsZenlavoUnavailable = !_authService.HasZenlavoApi;
        if (IsZenlavoUnavailable && !isLockedForEditing)
        {
            _dialogs.ShowMessage(
                "The ZENLAVO connection is not available right now, so this resolution cannot be set up until it comes back.",
                title: "ZENLAVO Unavailable",
                type: BoostMessageBoxType.Warning);
            return;
        }

        ResolutionConfig? saved = _dialogLauncher.Configure(BuildConfigRequest(row));
        // A read-only dialog never saves, even when it returns a configuration.
        if (saved is null || isLockedForEditing)
        {
            return;
        }

        ResolutionConfig? previousConfig = row.Data.ResolutionConfig;
        row.Data.ResolutionConfig = saved;
        row.LastAttemptFailed = false;
        if (await TrySaveRowAsync(row, "row configuration"))
        {
            // The saved choice is recorded only after the server accepted it, keeping the stored
            // choice in line with the server.
            row.Data.SelectedResolution = row.SelectedResolution;
        }
        else
        {
            row.Data.ResolutionConfig = previousConfig;
        }

        row.RefreshStatus();
        UpdateProcessStatusText();
    }

    private bool CanReviewManual(ResolutionRowViewModel? row)
        => IsLockHeld;

    [RelayCommand(CanExecute = nameof(CanReviewManual))]
    private void ReviewManual(ResolutionRowViewModel? row)
    {
        if (row is null || !IsLockHeld || !row.IsManualReviewApplicable)
        {
            // Only offered for MANUAL rows.
            return;
        }

        switch (_dialogLauncher.ReviewManual(new ManualReviewRequest
        {
            ItemSummary = DescribeItem(row.Data),
            SystemComment = row.OriginalSystemComment,
            AlreadyReviewed = row.IsManualReviewed
        }))
        {
            case ManualReviewOutcome.MarkReviewed:
                row.SetManualReviewed(true);
                break;
            case ManualReviewOutcome.UndoReview:
                row.SetManualReviewed(false);
                break;
            default:
                return;
        }

        UpdateProcessStatusText();
    }

    // Detail shown in the manual-review dialog - the fields an operator recognises the item by.
    private static string DescribeItem(ResolutionData data)
    {
        IEnumerable<string> parts = new[] { data.RollItemNum, data.StyleDesc, data.Color, data.Location }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        return string.Join(" - ", parts);
    }

    /// <summary>Snapshot of everything the resolution-configuration dialog needs - the MOVE-QTY
    /// variance override amount (and its explanation), when applicable, plus the store/date-closed
    /// context the dialog's account pickers and period check need.</summary>
    internal ResolutionConfigRequest BuildConfigRequest(ResolutionRowViewModel row)
    {
        decimal? overrideAmount = MoveQtyOverrideAmount(row);

        string? pairedMoveContext = null;
        if (row.SelectedResolution == "MOVE-QTY")
        {
            ResolutionRowViewModel? paired = Rows.FirstOrDefault(r => r.Data.Id == row.Data.PairedResolutionId);
            string otherLocation = paired?.Data.Location ?? "another location";
            decimal otherCounted = paired?.Data.CountedQty ?? 0m;
            // Once the move's first step is recorded, the explanation describes the move as done.
            bool moveRunsFirst = row.Data.Step1CompletedAt.HasValue;
            string movePreamble = moveRunsFirst
                ? $"This item has already been moved in ZENLAVO from {row.Data.Location} to {otherLocation}. "
                : $"This item is moving from {row.Data.Location} to {otherLocation}. ";
            string runsLastClause = moveRunsFirst
                ? "so this adjustment makes up the difference."
                : "so the move runs first and this adjustment makes up the difference.";
            pairedMoveContext =
                $"{movePreamble}The amount counted at the destination ({otherCounted:G}) differs from the amount " +
                $"expected here ({row.Data.ExpectedQty:G}), {runsLastClause}";
        }

        // A SPLIT-B row carries its paired row's original cost.
        decimal? receiveGrossCost = null;
        if (row.Data.VarianceType == "SPLIT-B")
        {
            // Null when the paired row is not in the list.
            receiveGrossCost = Rows.FirstOrDefault(r => r.Data.Id == row.Data.PairedResolutionId)?.Data.OriginalCost;
        }

        return new ResolutionConfigRequest
        {
            Resolution = row.Data,
            SelectedResolution = row.SelectedResolution,
            SessionId = _sessionId,
            Note = _noteForItem(row.Data.ItemId) ?? string.Empty,
            OverrideAdjustmentAmount = overrideAmount,
            PairedMoveContext = pairedMoveContext,
            ReceiveGrossCost = receiveGrossCost,
            SessionStoreCodes = _sessionStoreCodes,
            Defaults = _defaultsContext?.Defaults,
            ClosedThrough = _closedThrough,
            ReadOnly = row.Data.ConfigurationLocked,
            ReadOnlyReason = row.Data.ConfigurationLocked
                ? ResolutionConfigRequest.PurchaseOrderLockReason(row.Data.PurchaseOrderNumber)
                : null
        };
    }

    /// <summary>
    /// Permanently discards the refresh timer WITHOUT releasing the lock - for when the server
    /// itself has already taken this station's hold away. Idempotent; after it,
    /// <see cref="ReleaseLockAsync"/>'s existing checks treat the screen as hold-less.
    /// </summary>
    public void ForgetLockReleasedByServer()
    {
        // The lock id is cleared but LockState is left alone; ReleaseLockAsync still returns early
        // on the empty lock id.
        StopLockRefreshTimer();
        _lockId = string.Empty;
    }

    /// <summary>
    /// Releases the exclusive resolution lock as the operator leaves the screen, after saving the
    /// draft choices of unsubmitted rows. Safe to call when no lock is held or the session id is
    /// unknown - it no-ops in either case, and a release failure is swallowed.
    /// </summary>
    public async Task ReleaseLockAsync()
    {
        // The timer stops on every call, including when no lock is held, so no refresh runs after
        // the operator leaves.
        StopLockRefreshTimer();
        if (LockState != ResolutionLockState.Held
            || string.IsNullOrEmpty(_sessionId)
            || string.IsNullOrEmpty(_lockId))
        {
            return;
        }

        // Releasing should not fail because the final draft-selection save failed.
        try
        {
            // Drafts are saved while the hold is still ours, before it is released.
            await SaveDraftResolutionsAsync();
        }
        catch (Exception)
        {
            // The draft save is best-effort.
        }

        try
        {
            await _apiClient.ReleaseResolutionLockAsync(_sessionId, _lockId);
        }
        catch (Exception)
        {
            // Releasing is best-effort housekeeping; swallow any failure so the operator can leave the screen.
        }

        // Checking, not Held, so a second release and any later refresh tick both do nothing.
        _lockId = string.Empty;
        LockState = ResolutionLockState.Checking;
    }

    private async Task SaveDraftResolutionsAsync()
    {
        // Each row is saved in turn; the first failure ends the loop and the remaining rows are
        // not saved.
        foreach (ResolutionRowViewModel row in Rows.Where(r => !r.Data.SuccessfulSubmit))
        {
            await _apiClient.UpdateResolutionAsync(
                _sessionId,
                row.Data.Id,
                new UpdateResolutionRequest
                {
                    SelectedResolution = row.SelectedResolution,
                    ResolutionConfig = row.Data.ResolutionConfig
                });
        }
    }

    /// <inheritdoc />
    public override Task OnNavigatedFromAsync() => ReleaseLockAsync();

    /// <summary>
    /// Last-resort lock cleanup when the screen is disposed without navigating away. The release is
    /// only started here and not awaited; a second dispose does nothing.
    /// </summary>
    /// <inheritdoc />
    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the release starts, so a repeated Dispose while the release is still running
        // does not start a second one.
        _disposed = true;
        _ = ReleaseLockOnDisposeAsync();
    }

    /// <summary>
    /// Body of <see cref="Dispose"/>: the release is not awaited by anyone, so any failure is traced
    /// here instead of going unobserved.
    /// </summary>
    private async Task ReleaseLockOnDisposeAsync()
    {
        try
        {
            await ReleaseLockAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceError($"ResolutionScreenViewModel: failed to release the resolution lock on dispose: {exception}");
        }
    }

    partial void OnAreAllSelectedChanged(bool? value)
    {
        // Changes made by UpdateProcessStatusText, and the indeterminate state, must not be pushed
        // back to the rows.
        if (_syncingSelectAll || !value.HasValue)
        {
            return;
        }

        SetAllSelected(value.Value);
    }

    partial void OnCompletionFailedChanged(bool value)
    {
        RetryCompletionCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanLeave));
        OnPropertyChanged(nameof(BlocksNavigation));
        ProcessCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsCancelInProgressChanged(bool value)
    {
        ProcessCommand.NotifyCanExecuteChanged();
        RetryCompletionCommand.NotifyCanExecuteChanged();
    }

    partial void OnLockStateChanged(ResolutionLockState value)
    {
        OnPropertyChanged(nameof(IsLockHeld));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNoMatchState));
        ProcessCommand.NotifyCanExecuteChanged();
        ConfigureCommand.NotifyCanExecuteChanged();
        ReviewManualCommand.NotifyCanExecuteChanged();
    }
}
