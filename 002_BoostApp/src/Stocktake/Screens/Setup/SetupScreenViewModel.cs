using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Boost.App.Core.Logging;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Controls;
using System.Collections.ObjectModel;

namespace Boost.App.Stocktake.Screens.Setup;

public sealed partial class SetupScreenViewModel : ScreenViewModelBase
{
    private readonly IStocktakeService _service;
    private readonly IStocktakeNavigator _navigator;
    private readonly Func<CloudStocktakeSession, Task> _openSessionAsync;
    private readonly SetupReadinessEvaluator _readinessEvaluator;

    // Draft bookkeeping.
    // `_draftSession` is the full record of the saved draft when creating it or when the in-place update returned the
    //  complete session. PrepareStart still falls back to the original draft loaded by Setup home.
    private string? _draftSessionId;
    private string? _draftName;
    private CloudStocktakeSession? _draftSession;
    private CloudStocktakeSession? _lastDraftOrTemplate;
    private bool _lastIsCopy;
    private bool _started; // true once the stocktake has been started - and uploaded, where it had to be

    [ObservableProperty]
    private SetupStep _currentStep = SetupStep.Details;

    [ObservableProperty]
    private bool _isLoading;

    // Blocked state: nothing set up yet, or the setup personnel can't start one.
    [ObservableProperty]
    private bool _isBlocked;

    [ObservableProperty]
    private string? _blockedMessage;

    [ObservableProperty]
    private bool _canRetry;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string? _saveError;

    private SetupReadiness? _readiness;

    public ScopeStepViewModel Scope { get; } = new();

    public RulesStepViewModel Rules { get; } = new();

    public DataChecksStepViewModel DataChecks { get; }

    public SetupDetailsStepViewModel Details { get; }

    public StartStepViewModel Start { get; private set; }

    public ObservableCollection<SetupStepRailItem> RailItems { get; } =
    [
        new() { Number = 1, Title = "Details" },
        new() { Number = 2, Title = "Check Your Data" },
        new() { Number = 3, Title = "Start Counting" },
    ];

    public SetupScreenViewModel(
        IStocktakeService service,
        IStocktakeCloudApiClient? apiClient,
        Core.Services.IAuthenticationService? authService,
        IStocktakeNavigator navigator,
        Func<CloudStocktakeSession, Task> openSessionAsync,
        InventoryMaintenanceCardViewModel? maintenance = null)
    {
        _service = service;
        _navigator = navigator;
        _openSessionAsync = openSessionAsync;
        // The evaluator shares the service, so its readiness checks and the steps below read from
        // the same source.
        _readinessEvaluator = new SetupReadinessEvaluator(service);
        Details = new SetupDetailsStepViewModel(Scope, Rules);
        DataChecks = new DataChecksStepViewModel(service, apiClient, authService, maintenance);
        // Next is gated on the checks being able to continue, so the command must re-query
        // whenever that flag changes.
        DataChecks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DataChecksStepViewModel.CanContinue))
                NextCommand.NotifyCanExecuteChanged();
        };
        Start = new StartStepViewModel(service);
        // Wiring runs before the first load so a Start step exists and is subscribed even if
        // LoadAsync never runs.
        WireStart();
        UpdateRail();
    }

    public IStocktakeNavigator Navigator => _navigator;

    public object CurrentStepViewModel => CurrentStep switch
    {
        SetupStep.Details => Details,
        SetupStep.DataChecks => DataChecks,
        _ => Start,
    };

    public bool ShowBack => CurrentStep != SetupStep.Details;

    // Start has its own confirm action; Details and Data Checks advance with Next.
    public bool ShowNext => CurrentStep != SetupStep.Start && !IsBlocked;

    // ---- load ----------------------------------------------------------------------------------

    public async Task LoadAsync(CloudStocktakeSession? draftOrTemplate, bool isCopy)
    {
        // Kept so a retry reloads with exactly the same draft or template and copy flag.
        _lastDraftOrTemplate = draftOrTemplate;
        _lastIsCopy = isCopy;

        IsLoading = true;
        IsBlocked = false;
        BlockedMessage = null;
        CanRetry = false;
        SaveError = null;
        // Draft fields are cleared on every load, so a retry or a new load never updates the
        // previous session's draft.
        _draftSessionId = null;
        _draftName = null;
        _draftSession = null;
        _started = false;

        // The old Start step is unsubscribed before being replaced; otherwise its events would
        // still reach this screen and could flip _started or open a session.
        UnwireStart();
        Start = new StartStepViewModel(_service);
        WireStart();
        // Start has a private setter with no generated notification, so the view is told
        // explicitly.
        OnPropertyChanged(nameof(Start));

        Task<StocktakeFilterOptions>? optionsTask = null;
        try
        {
            // Options and readiness start concurrently, because their network latency overlaps.
            optionsTask = _service.GetAvailableFilterOptionsAsync();
            var readiness = await _readinessEvaluator.EvaluateAsync();
            _readiness = readiness;

            // Options failure is a transient local issue, not a reason to hide real setup readiness
            // states. Discard it when nothing is actually set up.
            StocktakeFilterOptions? options = null;
            try
            {
                options = await optionsTask;
            }
            catch (Exception ex)
            {
                // A failed options load only blocks when setup is otherwise ready; in any other
                // state the readiness message below explains the block better.
                if (readiness.State == SetupReadinessState.Ready)
                {
                    IsBlocked = true;
                    CanRetry = true;
                    AppLog.Error("Stocktake setup: filter options failed to load", ex);
                    BlockedMessage = "Couldn't load the filter options. " + ex.Message;
                    return;
                }
            }

            if (readiness.State != SetupReadinessState.Ready)
            {
                IsBlocked = true;
                BlockedMessage = readiness.BlockedMessage;
                // Only check failures and timeouts can succeed on a retry; the other blocked
                // states need setup work first.
                CanRetry = readiness.State is SetupReadinessState.LoadFailed or SetupReadinessState.OrgSettingsUnavailable;
                return;
            }

            // Options may be null here only if the catch above swallowed a failure, which happens
            // only when readiness is not Ready, so this line always receives loaded options.
            Scope.Load(options, readiness.StoresAreSeparatePremises, readiness.ExistingSessionNames);
            Rules.SetMasterLocations(readiness.MasterLocationNames);
            Rules.SeedDefaults(readiness.OrgSettings);
            Rules.UpdateRestrictions(Scope.HasProductTypesFilter);

            // When resuming a draft or opening a previous stocktake as a template, override the seeded
            // defaults with the values that session was saved with rather than the org defaults.
            if (draftOrTemplate is not null)
            {
                Scope.PrefillFrom(draftOrTemplate);
                // Restrictions are refreshed after the scope prefill and before the rules prefill,
                // because the saved rules depend on the product-type filter the scope now holds.
                Rules.UpdateRestrictions(Scope.HasProductTypesFilter);
                Rules.PrefillFrom(draftOrTemplate);
                if (isCopy)
                {
                    Scope.SessionName = ScopeStepViewModel.CopySessionName(
                        draftOrTemplate.Name,
                        readiness.ExistingSessionNames);
                }
                else
                {
                    // Resuming a draft: remember it so reaching Start updates it rather than piling up duplicates.
                    _draftSessionId = draftOrTemplate.SessionId;
                    // Trimmed so an untouched name compares equal to the trimmed name in
                    // SaveDraftAsync and is not treated as a rename.
                    _draftName = draftOrTemplate.Name.Trim();
                    _draftSession = draftOrTemplate;
                }
            }

            CurrentStep = SetupStep.Details;
        }
        catch (Exception ex)
        {
            // A throw anywhere above would leave the setup screen blank. Surface the failure instead,
            // and let the manager retry.
            if (optionsTask is not null)
            {
                // The options task may still be running or faulted; awaiting it here observes its
                // exception so it doesn't go unobserved.
                try { await optionsTask; } catch { }
            }
            IsBlocked = true;
            CanRetry = true;
            AppLog.Error("Stocktake setup: setup screen failed to load", ex);
            BlockedMessage = "Something went wrong while loading the setup screen. " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ---- navigation ----------------------------------------------------------------------------

    private bool CanGoNext() => CurrentStep != SetupStep.DataChecks || DataChecks.CanContinue;

    /// <summary>
    /// CanGoNext only blocks on the Data Checks step; Details validates inside the command instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        SaveError = null;
        try
        {
            switch (CurrentStep)
            {
                case SetupStep.Details:
                    var options = Rules.BuildOptions();
                    var criteria = BuildFilterCriteria(options.LocationEnforcement);

                    var selectedLocations = Scope.Locations.Count(l => l.IsSelected);
                    // True only when locations are restricted and at least one is left out; with
                    // enforcement off the criteria hold no locations, so this is false.
                    var trimsLocations = criteria.Locations.Count > 0
                        && Scope.Locations.Any(l => !l.IsSelected);
                    var scopeValid = Scope.Validate();
                    var rulesValid = Rules.Validate(
                        _readiness!.MasterLocationNames,
                        trimsLocations,
                        Scope.HasProductTypesFilter,
                        selectedLocations);
                    if (!scopeValid || !rulesValid)
                        return;

                    IsSaving = true;
                    bool saved;
                    try { saved = await SaveDraftAsync(criteria, options); }
                    finally { IsSaving = false; }
                    // A failed save keeps the manager on Details; SaveDraftAsync has already set
                    // SaveError.
                    if (!saved)
                        return;

                    // Earlier results belong to the old criteria, so they are cleared before the
                    // step switches and the checks run again.
                    DataChecks.Invalidate();
                    CurrentStep = SetupStep.DataChecks;
                    await DataChecks.RunAsync(criteria, Rules.LocationEnforcement);
                    break;

                case SetupStep.DataChecks:
                    if (!DataChecks.CanContinue)
                        return;
                    // Prepared before switching so the Start step shows current data the moment it
                    // appears.
                    PrepareStart();
                    CurrentStep = SetupStep.Start;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Surface the failure on screen rather than letting it escape the command.
            SaveError = FormatFailure("Something went wrong.", ex.Message);
        }
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        SaveError = null;
        try
        {
            switch (CurrentStep)
            {
                case SetupStep.DataChecks:
                    CurrentStep = SetupStep.Details;
                    break;
                case SetupStep.Start:
                    // Return to Data Checks rather than re-running its checks.
                    CurrentStep = SetupStep.DataChecks;
                    break;
            }
        }
        catch (Exception ex)
        {
            SaveError = FormatFailure("Something went wrong.", ex.Message);
        }
    }

    [RelayCommand]
    private void Cancel() => _navigator.ShowHome();

    [RelayCommand]
    private async Task RetryLoadAsync()
    {
        var template = _lastDraftOrTemplate;
        var isCopy = _lastIsCopy;
        await LoadAsync(template, isCopy);
    }

    /// <summary>
    /// Assembles the saveable filter criteria. Locations are restricted only when enforcement is enabled;
    /// stores only when they are separate premises.
    /// </summary>
    private StocktakeFilterCriteria BuildFilterCriteria(bool locationEnforcement)
    {
        var storeIds = new List<int>();
        // Store IDs are sent only for separate premises; values that don't parse as integers are
        // skipped.
        if (Scope.StoresAreSeparatePremises)
            foreach (var item in Scope.Stores.Where(i => i.IsSelected))
                if (int.TryParse(item.Value, out var id))
                    storeIds.Add(id);

        return new StocktakeFilterCriteria
        {
            Locations = locationEnforcement
                ? Scope.Locations.Where(i => i.IsSelected).Select(i => i.Value).ToList()
                : [],
            ProductCodes = Scope.ProductCodes.Where(i => i.IsSelected).Select(i => i.Value).ToList(),
            StoreIds = storeIds,
            AllProductCodesSelected = !Scope.HasProductTypesFilter,
        };
    }

    /// <summary>
    /// Saves the session row with the scope and rules. Creates the row on the first save; on a resume the
    /// existing row is updated in place. If the manager renamed a resumed draft, a new session is created,
    /// the old draft is cancelled and the new one becomes the draft, so redoing the setup never piles up
    /// duplicate drafts. Returns false and sets <see cref="SaveError"/> on failure, so the caller's
    /// navigation stays gated.
    /// </summary>
    private async Task<bool> SaveDraftAsync(StocktakeFilterCriteria criteria, StocktakeSessionOptions options)
    {
        // Once the stocktake has started its session is fixed, so nothing is created, cancelled or updated.
        if (_started)
            return true;
        try
        {
            var name = Scope.SessionName.Trim();
            if (_draftSessionId is null)
            {
                var created = await _service.CreateSessionAsync(new StocktakeSessionRequest
                {
                    Name = name,
                    FilterCriteria = criteria,
                    Options = options,
                });
                _draftSessionId = created.SessionId;
                _draftName = name;
                _draftSession = created;
            }
            else if (!string.Equals(name, _draftName?.Trim(), StringComparison.Ordinal))
            {
                // The in-place update can't change the name. Create the renamed session first - leaving the
                // original draft untouched if that fails - then remove the draft being replaced.
                var renamed = await _service.CreateSessionAsync(new StocktakeSessionRequest
                {
                    Name = name,
                    FilterCriteria = criteria,
                    Options = options,
                });
                var oldId = _draftSessionId;
                // The new session becomes the draft before the old one is cancelled, so a failed
                // cancel still leaves the draft pointing at the saved session.
                _draftSessionId = renamed.SessionId;
                _draftName = name;
                _draftSession = renamed;
                try
                {
                    await _service.CancelDraftSessionAsync(oldId);
                }
                catch (Exception cleanupEx)
                {
                    // The new session is already saved, so the setup is correct; log the leftover draft.
                    System.Diagnostics.Trace.TraceError(
                        $"Couldn't delete the old draft '{oldId}' after renaming it to '{name}': {cleanupEx}");
                }
            }
            else
            {
                var updated = await _service.UpdateSessionConfigAsync(_draftSessionId, criteria, options);
                if (updated is null)
                {
                    // The update wasn't confirmed; leave the manager on this screen.
                    SaveError = "Couldn't save the draft. The server didn't confirm the update.";
                    return false;
                }
                // Only a confirmed update replaces the held session; _draftSessionId is unchanged.
                _draftSession = updated;
            }

            SaveError = null;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake setup: draft could not be saved", ex);
            SaveError = FormatFailure("Couldn't save the draft.", ex.Message);
            return false;
        }
    }

    // ---- exception presentation ---------------------------------------------------------------

    /// <summary>
    /// Builds the banner text for a failure: the headline, followed on a new line by the exception
    /// message unless that message looks like internal exception detail.
    /// </summary>
    private static string FormatFailure(string headline, string detail) =>
        IsInternalFormatMessage(detail) ? headline : headline + "\n" + detail;

    // Messages that look like exception plumbing tell the manager nothing they can act on, so they are withheld.
    private static bool IsInternalFormatMessage(string? message) =>
        string.IsNullOrWhiteSpace(message)
        || message.Contains("Exception", StringComparison.Ordinal)
        || message.Contains("   at ", StringComparison.Ordinal)
        || message.StartsWith("System.", StringComparison.Ordinal);

    private void PrepareStart()
    {
        // After an upload the Start step is not rebuilt, so going back and forward cannot reset a
        // started stocktake.
        if (_started)
            return;
        var options = Rules.BuildOptions();
        var input = new SetupSummaryInput
        {
            SessionName = Scope.SessionName.Trim(),
            IncludedItemCount = DataChecks.Review.IncludedItems.Count,
            ExcludedItemCount = DataChecks.TotalExcludedCount,
            StoresAreSeparatePremises = Scope.StoresAreSeparatePremises,
            SelectedStoreCount = Scope.Stores.Count(s => s.IsSelected),
            LocationEnforcement = options.LocationEnforcement,
            SelectedLocationCount = Scope.Locations.Count(l => l.IsSelected),
            AssignLocations = options.AssignLocations,
            RollTolerance = options.RollTolerance,
            ItemTolerance = options.ItemTolerance,
            VerifyEmptyLocations = options.VerifyEmptyLocations,
            ScopeLocationCount = options.ScopeLocations?.Count ?? 0,
        };

        // _draftSession may be null if no save has happened yet; Start receives it as it is.
        Start.Prepare(_draftSession, options, input, DataChecks);
    }

    private async Task OnStartCompleted(CloudStocktakeSession session)
    {
        try
        {
            // By this point the stocktake has already started, so a failure only sets a message
            // and never undoes the start.
            await _openSessionAsync(session);
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake setup: the counting screen could not be opened after start", ex);
            Start.ErrorText = "The stocktake started, but the counting screen couldn't be opened. "
                + ex.Message + " Go back to Home and open this stocktake to continue counting.";
        }
    }

    private void OnUploadSucceeded() => _started = true;

    private async Task OnGoToInvalidLocationsRequested()
    {
        CurrentStep = SetupStep.DataChecks;

        // Focus right away, then again after re-checking so locations the manager already fixed drop out.
        DataChecks.FocusInvalidLocations();
        await DataChecks.RecheckInvalidLocationsAsync();
        DataChecks.FocusInvalidLocations();
    }

    private void WireStart()
    {
        Start.StartCompleted += OnStartCompleted;
        Start.GoToInvalidLocationsRequested += OnGoToInvalidLocationsRequested;
        Start.UploadSucceeded += OnUploadSucceeded;
    }

    private void UnwireStart()
    {
        Start.StartCompleted -= OnStartCompleted;
        Start.GoToInvalidLocationsRequested -= OnGoToInvalidLocationsRequested;
        Start.UploadSucceeded -= OnUploadSucceeded;
    }

    private void UpdateRail()
    {
        for (var i = 0; i < RailItems.Count; i++)
        {
            // Relies on SetupStep values being 0, 1, 2 in rail order. Example: on DataChecks (1)
            // item 0 is Complete, 1 Current, 2 NotStarted.
            RailItems[i].State = i < (int)CurrentStep ? SetupRailState.Complete
                : i == (int)CurrentStep ? SetupRailState.Current
                : SetupRailState.Upcoming;
        }
    }

    partial void OnCurrentStepChanged(SetupStep value)
    {
        OnPropertyChanged(nameof(CurrentStepViewModel));
        OnPropertyChanged(nameof(ShowBack));
        OnPropertyChanged(nameof(ShowNext));
        NextCommand.NotifyCanExecuteChanged();
        UpdateRail();
    }

    /// <summary>
    /// ShowNext depends on IsBlocked but isn't generated from it, so it is raised by hand.
    /// </summary>
    partial void OnIsBlockedChanged(bool value) => OnPropertyChanged(nameof(ShowNext));
}
