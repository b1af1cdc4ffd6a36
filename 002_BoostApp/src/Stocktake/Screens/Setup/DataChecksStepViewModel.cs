using Boost.App.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>The merged "Check your stock" step: every Data check as a collapsible card.</summary>
public sealed partial class DataChecksStepViewModel : ObservableObject
{
    private bool _isRechecking;
    /// <summary>The run in flight, if any, and a full run queued to start once it has finished.</summary>
    private Task? _currentRun;
    /// <summary>
    /// At most one follow-up is queued; RunAsync hands back the same task to every caller while it
    /// is pending.
    /// </summary>
    private Task? _followUpRun;

    public DataChecksStepViewModel(IStocktakeService service, IStocktakeCloudApiClient apiClient,
        IAuthenticationService authService, InventoryMaintenanceCardViewModel? maintenance = null)
    {
        Maintenance = maintenance;
        // A maintenance fix reruns every card; RerunAsync waits out any run in flight rather than
        // being dropped.
        if (maintenance != null) maintenance.AfterRun = RerunAsync;
        Uncosted = new UncostedCheckViewModel(service, Recalculate, RecheckUncostedAsync);
        InvalidLocations = new InvalidLocationsCheckViewModel(service, apiClient, authService, Recalculate,
            RecheckInvalidLocationsAsync);
        Review = new FinalReviewViewModel(service, Recalculate, RecheckReviewAsync);

        // This handler is registered before the shared one, so busy state is updated first when
        // InvalidLocations raises an event.
        InvalidLocations.PropertyChanged += OnInvalidLocationsPropertyChanged;
        Uncosted.PropertyChanged += OnCardPropertyChanged;
        InvalidLocations.PropertyChanged += OnCardPropertyChanged;
        Review.PropertyChanged += OnCardPropertyChanged;
    }

    public UncostedCheckViewModel Uncosted { get; }
    public InvalidLocationsCheckViewModel InvalidLocations { get; }
    public FinalReviewViewModel Review { get; }
    public InventoryMaintenanceCardViewModel? Maintenance { get; }

    [ObservableProperty] private int _activeCardIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRecheck))] private bool _isBusy;
    public bool CanRecheck => !IsBusy;

    /// <summary>The union of items the three cards will leave out: the cost fix's selection, every item excluded
    /// from a location swap, and the items excluded on the review list.</summary>
    public int TotalExcludedCount => Uncosted.Items.Select(i => i.Key)
        .Union(InvalidLocations.Applicable ? InvalidLocations.UnfixedItems.Select(i => i.Key) : [])
        .Union(Review.ExcludedItems.Select(i => i.Key)).Count();

    public string ExcludedSummary => $"Will be excluded: {Plural.Count(TotalExcludedCount, "item")}";

    /// <summary>True once the review list has finished clean with nothing left to count.</summary>
    public bool NothingToCount => Review.State == CheckCardState.Clean && Review.IncludedItems.Count == 0;

    /// <summary>Whether Continue may be pressed (every card is settled, the location swap has nothing unsaved, and the review list isn't empty).</summary>
    public bool CanContinue => Uncosted.IsResolved && InvalidLocations.IsResolved
                               && Review.IsResolved && !InvalidLocations.HasUnsavedChanges
                               && !NothingToCount;

    // The criteria and enforcement setting of the last run, remembered so rechecks can repeat it.
    private StocktakeFilterCriteria? _criteria;
    private bool _enforcementOn;

    /// <summary>Runs every card from scratch, for a freshly opened window.</summary>
    public Task RunAsync(StocktakeFilterCriteria criteria, bool enforcementOn)
    {
        // Stored before the queue check, so a queued follow-up uses the latest criteria and
        // enforcement setting.
        _criteria = criteria;
        _enforcementOn = enforcementOn;
        // A run requested while another is in flight is queued once, behind it.
        if (_followUpRun != null) return _followUpRun;
        return _currentRun != null ? (_followUpRun = RunAfterCurrentAsync()) : RunChecksAsync(loadMaintenance: true);
    }

    /// <summary>A recheck requested mid-run starts once the current one has finished (or failed), instead of
    /// being dropped.</summary>
    private async Task RunAfterCurrentAsync()
    {
        // Loops because another run can take _currentRun between awaits; it continues only once no
        // run is in flight.
        while (true)
        {
            var current = _currentRun;
            if (current == null) break;
            await current;
        }

        _followUpRun = null;
        // Invalidate resets the cards, so the follow-up starts from Running instead of showing old
        // results.
        Invalidate();
        await RunChecksAsync(loadMaintenance: true);
    }

    private async Task RunChecksAsync(bool loadMaintenance)
    {
        var criteria = _criteria!; var enforcementOn = _enforcementOn;
        await RunExclusiveAsync(async () =>
        {
            // Not awaited: maintenance loads alongside the checks and is not part of the exclusive
            // run.
            if (loadMaintenance) Maintenance?.LoadAsync();
            await Uncosted.RunAsync(criteria);
            // With enforcement off, the locations card is skipped rather than run; its Applicable
            // flag decides whether it counts toward the totals.
            if (enforcementOn) await InvalidLocations.RunAsync(criteria); else InvalidLocations.MarkSkipped();
            await Review.RunAsync(criteria);
        });
    }

    /// <summary>Runs every card again from scratch; called after a manual inventory-maintenance fix changes what
    /// the cards would find.</summary>
    public async Task RerunAsync()
    {
        if (_criteria == null) return;
        while (true)
        {
            var follow = _followUpRun;
            // A queued full run already covers this request, so it waits for that run and then
            // returns.
            if (follow != null) { await follow; return; }
            var current = _currentRun;
            if (current == null) break;
            await current;
        }
        Invalidate();
        await RunChecksAsync(loadMaintenance: false);
    }

    /// <summary>Re-runs only the invalid-locations card, plus the review list, whose outcome may have changed.</summary>
    public async Task RecheckInvalidLocationsAsync()
    {
        // With enforcement off the locations card was skipped, so there is nothing to recheck.
        if (_criteria == null || !_enforcementOn) return;
        await RunExclusiveAsync(async () =>
        {
            await InvalidLocations.RunAsync(_criteria);
            await Review.RunAsync(_criteria);
        });
    }

    /// <summary>Re-runs the cost-fix card and refreshes the review list, whose exclusions may have changed.</summary>
    public async Task RecheckUncostedAsync()
    {
        if (_criteria == null) return;
        await RunExclusiveAsync(async () =>
        {
            await Uncosted.RunAsync(_criteria);
            await Review.RunAsync(_criteria);
        });
    }

    public async Task RecheckReviewAsync()
    {
        // Before the first run there is no filter to reuse.
        if (_criteria == null) return;
        await RunExclusiveAsync(() => Review.RunAsync(_criteria));
    }

    /// <summary>From the step window: make sure the location swap card is showing, so its swaps can be applied.</summary>
    public void FocusInvalidLocations() => ActiveCardIndex = 1;

    /// <summary>A header click expands its card (a card that doesn't apply stays shut).</summary>
    [RelayCommand]
    private void ExpandCard(CheckCardViewModel? card)
    {
        if (card == null || !card.Applicable) return;
        if (ReferenceEquals(card, Uncosted)) ActiveCardIndex = 0;
        else if (ReferenceEquals(card, InvalidLocations)) ActiveCardIndex = 1;
        else if (ReferenceEquals(card, Review)) ActiveCardIndex = 2;
    }

    /// <summary>A change of scope invalidates everything the checks and their review were working from.</summary>
    public void Invalidate()
    {
        Uncosted.BeginRun();
        InvalidLocations.BeginRun();
        Review.BeginRun();
        ActiveCardIndex = 0;
        Recalculate();
    }

    /// <summary>
    /// Rechecks use this guard and are dropped while busy; only RunAsync and RerunAsync wait and
    /// run afterwards.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> run)
    {
        // Only one run at a time; a request made while one is in flight is dropped.
        if (_isRechecking) return;
        _isRechecking = true;
        // Runs continuations asynchronously so that waiters resume only after this method finishes
        // cleaning up.
        var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Waiters await this task rather than the run itself, so they resume only after the flags
        // are reset.
        _currentRun = released.Task;

        try
        {
            UpdateBusy();
            await run();
        }
        finally
        {
            try
            {
                _currentRun = null;
                _isRechecking = false;
                UpdateBusy();
                AdvanceToNextUnresolvedCard();
            }
            finally
            {
                // Set in an inner finally, so waiters are released even if the cleanup throws.
                released.SetResult();
            }
        }
    }

    private void OnInvalidLocationsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InvalidLocationsCheckViewModel.IsSaving)) UpdateBusy();
        else if (e.PropertyName == nameof(InvalidLocationsCheckViewModel.HasUnsavedChanges)) UpdateMaintenanceHostBusy();
    }

    private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Continue depends on every card, so any card's resolution change re-evaluates it.
        if (e.PropertyName == nameof(CheckCardViewModel.IsResolved)) OnPropertyChanged(nameof(CanContinue));
        if (e.PropertyName != nameof(CheckCardViewModel.IsReviewed)) return;
        Recalculate();
        // During a run, the card is advanced once at the end of the run, not after each card's
        // review flips.
        if (!_isRechecking) AdvanceToNextUnresolvedCard();
    }

    private void UpdateBusy()
    {
        // Saving location swaps locks every card just as a run does.
        IsBusy = _isRechecking || InvalidLocations.IsSaving;
        Uncosted.IsBusy = IsBusy;
        InvalidLocations.IsBusy = IsBusy;
        Review.IsBusy = IsBusy;
        UpdateMaintenanceHostBusy();
    }

    private void UpdateMaintenanceHostBusy()
    {
        // Maintenance is also locked while location swaps are unsaved, because a maintenance rerun
        // would discard them.
        if (Maintenance != null) Maintenance.IsHostBusy = IsBusy || InvalidLocations.HasUnsavedChanges;
    }

    /// <summary>Opens the first card that still needs the user, and shrinks all the others to their headers.</summary>
    private void AdvanceToNextUnresolvedCard()
    {
        if (!Uncosted.IsResolved) ActiveCardIndex = 0;
        else if (!InvalidLocations.IsResolved) ActiveCardIndex = 1;
        else if (!Review.IsResolved) ActiveCardIndex = 2;
        else ActiveCardIndex = -1;   // everything is settled: no card is expanded
    }

    private void Recalculate()
    {
        OnPropertyChanged(nameof(TotalExcludedCount));
        OnPropertyChanged(nameof(ExcludedSummary));
        OnPropertyChanged(nameof(CanContinue));
    }
}
