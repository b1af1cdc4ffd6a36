/*
 * Builds each stocktake screen when it is asked for, hands it the shared SessionCoordinator and
 * services, and swaps it in through a chain of navigation tasks so every switch waits for the one
 * before. Each step leaves and disposes the old screen, sets CurrentScreen, updates the header,
 * runs the screen's load delegate and enters the screen. It then replays any background transition
 * the coordinator held back. Coordinator events become message dialogs or a move to the Completed
 * screen, and property changes on the current screen retry held transitions. Dispose unhooks the
 * handlers and disposes the screen, header and coordinator. SettingsScreenData forwards Settings
 * calls to the services.
 */
using System.Windows;
using Boost.App.Core;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Components;
using Boost.App.Stocktake.Dialogs;
using Boost.App.Stocktake.Reporting;
using Boost.App.Stocktake.Screens.Completed;
using Boost.App.Stocktake.Screens.Counting;
using Boost.App.Stocktake.Screens.Home;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Screens.Settings;
using Boost.App.Stocktake.Screens.Setup;
using Boost.App.Stocktake.Services;
using Boost.App.Tools.InventoryMaintenance;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Shell;

/// <summary>
/// The stocktake module's shell: it owns the session coordinator and the session header, builds
/// each screen a stocktake passes through (Home, Setup, Counting, Resolution, Completed,
/// Settings) and shows one at a time, leaving and disposing the one before.
/// </summary>
public sealed partial class StocktakeShellViewModel : ObservableObject, IStocktakeNavigator, IDisposable
{
    private readonly IStocktakeService _service;
    private readonly IStocktakeCloudApiClient _apiClient;
    private readonly StocktakeReportPackageService _reportPackageService;
    private readonly ZenlavoAttachmentMonitor _attachmentMonitor;
    private readonly IResolutionProcessor _processor;
    private readonly IOrganizationApiClient _orgApiClient;
    private readonly IAuthenticationService _authService;
    private readonly IAccessControlService _accessControl;
    private readonly IStocktakeDialogs _dialogs;
    private readonly IInventoryMaintenanceService _maintenanceService;
    private readonly InventoryMaintenanceRunner _maintenanceRunner;
    /// <summary>
    /// Set by SetLoadingService. The dialog factory built in ShowSetup dereferences it with the
    /// null-forgiving operator, so SetLoadingService must have been called before that factory is
    /// invoked.
    /// </summary>
    private ILoadingService? _loading;
    /// <summary>
    /// Tail of the navigation chain. It starts completed, so the first Navigate runs at once. Each
    /// later Navigate awaits the previous tail, so screens are entered in call order even when one
    /// screen's load is slow.
    /// </summary>
    private Task _navigation = Task.CompletedTask;
    /// <summary>
    /// Set by Dispose. A navigation still queued checks it after its predecessor finishes and
    /// returns without touching any screen.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Generates the observable CurrentScreen property. It stays null until the first queued
    /// navigation reaches its assignment step.
    /// </summary>
    [ObservableProperty] private ScreenViewModelBase? _currentScreen;

    public StocktakeShellViewModel(
        IStocktakeService service,
        IStocktakeCloudApiClient apiClient,
        IStocktakePollingClient pollingClient,
        StocktakeCompletionService completionService,
        StocktakeReportPackageService reportPackageService,
        ZenlavoAttachmentMonitor attachmentMonitor,
        IResolutionProcessor processor,
        IOrganizationApiClient orgApiClient,
        IAuthenticationService authService,
        IAccessControlService accessControl,
        IStocktakeDialogs dialogs,
        IInventoryMaintenanceService maintenanceService,
        InventoryMaintenanceRunner maintenanceRunner)
    {
        _service = service;
        _apiClient = apiClient;
        _reportPackageService = reportPackageService;
        _attachmentMonitor = attachmentMonitor;
        _processor = processor;
        _orgApiClient = orgApiClient;
        _authService = authService;
        _accessControl = accessControl;
        _dialogs = dialogs;
        _maintenanceService = maintenanceService;
        _maintenanceRunner = maintenanceRunner;

        // The shell passes itself as the navigator, so the coordinator can call the Show methods.
        // The header is built second because it takes the coordinator.
        Coordinator = new SessionCoordinator(service, apiClient, pollingClient, completionService, this);
        Header = new SessionHeaderViewModel(Coordinator, this, service, dialogs);
        Coordinator.CoordinatorError += OnCoordinatorError;
        Coordinator.StaleSessionDetected += OnStaleSessionDetected;
        Coordinator.UnconfirmedAbortClosed += OnUnconfirmedAbortClosed;
        Coordinator.CompletionPipelineStarted += OnCompletionPipelineStarted;
        Coordinator.CompletionProgressReported += OnCompletionProgressReported;
        // Keeps an open Resolution screen's cancel flag in step with the coordinator. Other
        // screens ignore the change. ShowResolution copies the current value when it builds the
        // screen, so changes made before the screen existed are not lost.
        Coordinator.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SessionCoordinator.IsCancelInProgress) && CurrentScreen is ResolutionScreenViewModel resolution)
                resolution.IsCancelInProgress = Coordinator.IsCancelInProgress;
        };
    }

    public SessionCoordinator Coordinator { get; }

    public SessionHeaderViewModel Header { get; }

    /// <summary>Why the module may not be left now (a screen is mid-action), or null.</summary>
    public string? LeaveBlockedReason =>
        CurrentScreen is { BlocksNavigation: true } ? "Wait for the stocktake action in progress to finish before leaving." : null;

    /// <summary>
    /// Also true when there is no current screen, because the negated property pattern matches
    /// null.
    /// </summary>
    public bool CanInterruptForBackgroundTransition => CurrentScreen is not { BlocksNavigation: true };

    public bool HasPendingBackgroundTransition => Coordinator.HasPendingBackgroundTransition;

    /// <summary>Completes when the latest navigation has entered its screen.</summary>
    public Task NavigationCompletion => _navigation;

    public void SetLoadingService(ILoadingService loading) => _loading = loading;

    /// <summary>
    /// Returns the chain tail, so the caller's await ends once Home has been entered. NavigateAsync
    /// catches every failure, so this task completes even when opening Home fails.
    /// </summary>
    public Task InitializeAsync()
    {
        ShowHome();
        return NavigationCompletion;
    }

    public void ShowHome() => Navigate(new HomeScreenViewModel(Coordinator, _service, _reportPackageService, this, dialogs: _dialogs));

    public void ShowSetup(CloudStocktakeSession? draftOrTemplate, bool copy)
    {
        // The feature flag is read once, when the card is built. The dialog factory runs only when
        // the card invokes it, and it parents the dialogs to the application's main window.
        var maintenance = new InventoryMaintenanceCardViewModel(_maintenanceService, _maintenanceRunner,
            _accessControl.HasFeature(BoostFeatures.InventoryMaintenance),
            () => new InventoryMaintenanceDialogs(Application.Current.MainWindow, _loading!, _maintenanceService));
        // Setup receives Coordinator.OpenSessionAsync as a delegate and opens the session through
        // it.
        var setup = new SetupScreenViewModel(_service, _apiClient, _authService, this, Coordinator.OpenSessionAsync, maintenance);
        // LoadAsync runs after setup has become CurrentScreen and before its OnNavigatedToAsync.
        Navigate(setup, () => setup.LoadAsync(draftOrTemplate, copy));
    }

    public void ShowCounting()
    {
        // Counting needs a current store. Without one, Home is shown instead.
        if (Coordinator.CurrentStore is not { } store)
        {
            ShowHome();
            return;
        }
        Navigate(new CountingScreenViewModel(store, _service, Coordinator, dialogs: _dialogs));
    }

    public void ShowResolution(bool reviewJustCompleted = false)
    {
        // Resolution needs a current session. Without one, Home is shown instead.
        if (Coordinator.CurrentSession is not { } session)
        {
            ShowHome();
            return;
        }
        // Captured here and read later by the print-note lookup. When the store is null, or no
        // item matches the id, the lookup yields a null note.
        var store = Coordinator.CurrentStore;
        // When no user is signed in, 0 is passed as the user id.
        var resolution = new ResolutionScreenViewModel(_apiClient, _authService, _processor,
            new ResolutionConfigDialogLauncher(_apiClient, _orgApiClient),
            new ResolutionDefaultsProvider(_service, _orgApiClient, _authService),
            _dialogs, Coordinator.NotifyResolutionsCompleteAsync, _authService.CurrentUser?.Id ?? 0)
        {
            IsCancelInProgress = Coordinator.IsCancelInProgress,
        };
        Navigate(resolution, () => resolution.LoadAsync(session,
            itemId => store?.Items.FirstOrDefault(i => i.ItemId == itemId)?.PrintNote, reviewJustCompleted));
    }

    public void ShowCompleted(CompletionPipelineResult result, CloudStocktakeSession session)
    {
        // The pipeline-started handler has already navigated to a Completed screen for this
        // session. The result is therefore applied to that screen in place, and no new navigation
        // is queued.
        if (CurrentScreen is CompletedScreenViewModel running && running.Session.SessionId == session.SessionId)
        {
            running.Complete(result);
            return;
        }
        var completed = NewCompleted(session);
        // The result is applied in the load step, so the screen holds it before OnNavigatedToAsync
        // runs.
        Navigate(completed, () =>
        {
            completed.Complete(result);
            return Task.CompletedTask;
        });
    }

    public void ShowSettings() =>
        Navigate(new SettingsScreenViewModel(new SettingsScreenData(_service, _apiClient, _orgApiClient), _dialogs, this));

    /// <summary>
    /// Shared by ShowCompleted and OnCompletionPipelineStarted, so both build the screen with the
    /// same monitor, client and attachments-wait callback.
    /// </summary>
    private CompletedScreenViewModel NewCompleted(CloudStocktakeSession session) =>
        new(session, _reportPackageService, this, dialogs: _dialogs, attachmentMonitor: _attachmentMonitor,
            cloudApiClient: _apiClient, endAttachmentsWait: Coordinator.EndAttachmentsWait);

    /// <summary>Leaves and disposes the current screen, then enters the next one and updates the header.</summary>
    private void Navigate(ScreenViewModelBase next, Func<Task>? load = null)
    {
        // The old tail is captured before it is replaced, so the new step awaits exactly the
        // navigation queued before it.
        var previous = _navigation;
        _navigation = NavigateAsync(previous, next, load);
    }

    private async Task NavigateAsync(Task previous, ScreenViewModelBase next, Func<Task>? load)
    {
        try
        {
            // Every NavigateAsync catches its own exceptions, so awaiting an earlier step never
            // throws here, and one failed navigation does not block later ones.
            await previous;
            if (_disposed) return;
            if (CurrentScreen is { } old)
            {
                // The handler is removed before the leave hook runs. The old screen is disposed
                // only after OnNavigatedFromAsync completes.
                old.PropertyChanged -= OnScreenChanged;
                await old.OnNavigatedFromAsync();
                old.Dispose();
            }
            // The screen becomes current before it loads, so the view shows it while loading runs.
            CurrentScreen = next;
            next.PropertyChanged += OnScreenChanged;
            Header.Update(next);
            // If loading throws, OnNavigatedToAsync and the replay are skipped and the error is
            // reported. The screen stays current.
            if (load is not null) await load();
            await next.OnNavigatedToAsync();
            // A transition held back while the old screen blocked navigation runs now, provided
            // the new screen does not block.
            await ReplayHeldTransitionAsync();
        }
        catch (Exception ex)
        {
            // The failure is logged and shown in a dialog. The task still completes normally, so
            // the chain keeps running.
            AppLog.Error("Stocktake: navigation failed", ex);
            _dialogs.ShowMessage("The stocktake screen couldn't be opened: " + ex.Message, "Stocktake", BoostMessageBoxType.Error, null);
        }
    }

    /// <summary>A background transition held back while a screen was busy runs once it stops blocking.</summary>
    private Task ReplayHeldTransitionAsync() =>
        Coordinator.HasPendingBackgroundTransition && CanInterruptForBackgroundTransition
            ? Coordinator.ReplayPendingBackgroundTransitionAsync()
            : Task.CompletedTask;

    /// <summary>
    /// This is an async void event handler, so exceptions are caught here rather than left to
    /// escape it. Any property change on the current screen, such as it no longer blocking
    /// navigation, retries a held transition. Changes raised by screens that are no longer current
    /// are ignored.
    /// </summary>
    private async void OnScreenChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            if (ReferenceEquals(sender, CurrentScreen))
                await ReplayHeldTransitionAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake: a held-back transition could not be replayed", ex);
        }
    }

    private void OnCoordinatorError(object? sender, string message) =>
        _dialogs.ShowMessage(message, "Stocktake", BoostMessageBoxType.Warning, null);

    private void OnStaleSessionDetected(object? sender, CloudStocktakeSession session) =>
        _dialogs.ShowMessage($"The stocktake \"{session.Name}\" has been open for a long time. Finish or cancel it when counting is done.",
            "Stocktake", BoostMessageBoxType.Information, null);

    private void OnUnconfirmedAbortClosed(object? sender, EventArgs e) =>
        _dialogs.ShowMessage(SessionCoordinator.UnconfirmedAbortClosedMessage, "Stocktake", BoostMessageBoxType.Warning, null);

    /// <summary>The completion pipeline reports on the Completed screen while it runs.</summary>
    private void OnCompletionPipelineStarted(object? sender, CompletionPipelineStartedEventArgs e) => Navigate(NewCompleted(e.Session));

    /// <summary>
    /// Progress is dropped when the current screen is not a Completed screen, for example while the
    /// navigation to it is still queued.
    /// </summary>
    private void OnCompletionProgressReported(object? sender, CompletionPipelineProgress progress) =>
        (CurrentScreen as CompletedScreenViewModel)?.ApplyProgress(progress);

    public void Dispose()
    {
        // Makes Dispose idempotent. Setting the flag also stops queued navigations from entering
        // screens.
        if (_disposed) return;
        _disposed = true;
        Coordinator.CoordinatorError -= OnCoordinatorError;
        Coordinator.StaleSessionDetected -= OnStaleSessionDetected;
        Coordinator.UnconfirmedAbortClosed -= OnUnconfirmedAbortClosed;
        Coordinator.CompletionPipelineStarted -= OnCompletionPipelineStarted;
        Coordinator.CompletionProgressReported -= OnCompletionProgressReported;
        // The current screen is disposed directly. Its OnNavigatedFromAsync is not called.
        if (CurrentScreen is { } screen)
        {
            screen.PropertyChanged -= OnScreenChanged;
            screen.Dispose();
        }
        Header.Dispose();
        // The coordinator is disposed last, after the header that was built on it.
        Coordinator.Dispose();
    }
}

/// <summary>The Settings screen's data, over the stocktake service, the cloud client and the organisation's adjustment types.</summary>
public sealed class SettingsScreenData(IStocktakeService service, IStocktakeCloudApiClient apiClient, IOrganizationApiClient orgApiClient) : ISettingsScreenData
{
    public Task<StocktakeConfiguration?> GetConfigurationAsync() => service.GetStocktakeConfigurationAsync();
    public Task<AdminLocationsResponse?> GetAdminLocationsAsync() => service.GetAdminLocationsAsync();
    public Task<StocktakeOrgSettingsData?> GetCachedOrgSettingsAsync() => service.GetCachedOrgSettingsAsync();
    public Task<List<StocktakeMasterLocations>> GetCachedMasterLocationsAsync() => service.GetAllMasterLocationsAsync();
    public Task<DateTime?> GetOrgSettingsCacheSyncedAtAsync() => service.GetOrgSettingsCacheSyncedAtAsync();
    public Task<DateTime?> GetMasterLocationCacheSyncedAtAsync() => service.GetMasterLocationCacheSyncedAtAsync();
    public Task<Api.ApiCallResult<object>> UpdateOrgSettingsAsync(UpdateOrgSettingsRequest request) => apiClient.UpdateOrgSettingsAsync(request);
    public Task<ApiResponse<object>> DeleteMasterLocationAsync(long id) => service.DeleteMasterLocationAsync(id);
    public Task<ApiResponse<object>> UpdateMasterLocationAsync(long id, MasterLocationData location) => service.UpdateMasterLocationAsync(id, location);
    /// <summary>
    /// Locations are added with replaceAll false, so the existing ones are kept.
    /// </summary>
    public Task<ApiResponse<object>> AddMasterLocationsAsync(List<MasterLocationData> locations) => service.AddMasterLocationsAsync(locations, replaceAll: false);
    public Task SyncMasterLocationCacheAsync() => service.SyncMasterLocationCacheAsync();

    /// <summary>The adjustment types of the Quantity kind, or why they could not be loaded.</summary>
    public async Task<AdjustmentTypesResult> GetQuantityAdjustmentTypesAsync()
    {
        try
        {
            // The kind is matched case-insensitively, so "quantity" also counts. On failure, the
            // exception becomes a result with null types and a message rather than being thrown.
            var types = await orgApiClient.GetAdjustmentTypesAsync();
            return new AdjustmentTypesResult(
                types.Where(t => t.Type.Equals("Quantity", StringComparison.OrdinalIgnoreCase)).ToList(), null);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Stocktake settings: adjustment types could not be loaded. {ex.Message}");
            return new AdjustmentTypesResult(null, "Adjustment types could not be loaded: " + ex.Message);
        }
    }
}
