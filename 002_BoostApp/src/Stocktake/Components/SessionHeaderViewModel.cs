/*
 * Drives the session header band: it shows the open session's name, a stage rail, the connection
 * line and store badges, and offers commands to go home, switch session or cancel the stocktake.
 * It listens to PropertyChanged on the coordinator, the coordinator's current store and the
 * current screen, and each event refreshes only the parts it affects. The current screen arrives
 * through Update; the session comes from the coordinator, or from a Completed screen when the
 * coordinator holds none. The cancel flow runs long service calls under a busy text, which
 * disables the commands through their CanExecute and turns on the wait cursor in the header view.
 * Dispose detaches all three subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Boost.App.Stocktake.Api;
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Screens.Completed;
using Boost.App.Stocktake.Screens.Counting;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Components
{
    /// <summary>
    /// The session header band and its overflow menu: the session's name,
    /// a stage rail, the connection state, store badges and the commands to
    /// leave or cancel the session.
    /// </summary>
    public sealed partial class SessionHeaderViewModel : ObservableObject, IDisposable
    {
        private readonly SessionCoordinator _coordinator;
        private readonly IStocktakeNavigator _navigator;
        private readonly IStocktakeService _service;
        private readonly IStocktakeDialogs _dialogs;

        /// <summary>
        /// The observed store and screen are kept so their handlers can be detached when the
        /// coordinator's store or the current screen changes, and when the view model is disposed.
        /// </summary>
        private StocktakeSessionStore? _observedStore;
        private ScreenViewModelBase? _observedScreen;
        /// <summary>
        /// One lookup task is shared by every badge refresh; it is cleared only when the lookup
        /// throws, so the next refresh asks the service again.
        /// </summary>
        private Task<Dictionary<int, string>>? _codesTask;
        /// <summary>
        /// Each badge refresh takes the next number from this counter, and only the refresh holding
        /// the latest number may write the badges.
        /// </summary>
        private int _badgeGeneration;
        /// <summary>
        /// Set by Update and read by RefreshAll, so the band can hide on screens that are not part
        /// of a session while the session stays open.
        /// </summary>
        private bool _isSessionScreen;

        [ObservableProperty] private bool _isVisible;
        [ObservableProperty] private string _sessionName = string.Empty;
        [ObservableProperty] private string _connectionDisplay = string.Empty;
        [ObservableProperty] private string? _lastUpdatedDisplay;
        [ObservableProperty] private bool _hasStoreBadges;

        /// <summary>
        /// A change here also raises IsBusy, so the view's wait cursor and the navigation commands
        /// follow it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy))]
        private string? _busyText;

        public ObservableCollection<string> StoreBadges { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Cleared and refilled by each rail refresh rather than updated in place.
        /// </summary>
        public ObservableCollection<StageRailStage> Stages { get; } = new ObservableCollection<StageRailStage>();

        /// <summary>
        /// The title shared by the cancel-stocktake messages, kept internal so
        /// tests can assert the same string.
        /// </summary>
        internal const string CancelTitle = "Cancel Stocktake";

        private const string CheckingBusyText = "Checking the stocktake...";
        private const string CancelingBusyText = "Canceling the stocktake...";

        /// <summary>
        /// Shown only when an abort result is unconfirmed and the same session is still open;
        /// otherwise a text pointing to Past stocktakes is used.
        /// </summary>
        private const string AbortUnconfirmedMessage =
            "Boost lost contact with the stocktake service and couldn't confirm whether the " +
            "stocktake was canceled. Check your connection, then select Cancel this stocktake " +
            "again: Boost finishes the cancel if it went through, or asks you to confirm it " +
            "again if it did not.";

        /// <summary>
        /// Identifies the operation that set the busy text, so only that
        /// operation clears it.
        /// </summary>
        private object? _busyOwner;

        public SessionHeaderViewModel(
            SessionCoordinator coordinator,
            IStocktakeNavigator navigator,
            IStocktakeService service,
            IStocktakeDialogs? dialogs = null)
        {
            _coordinator = coordinator;
            _navigator = navigator;
            _service = service;
            // Without an injected dialog service a StocktakeDialogService is created, so tests can
            // pass their own.
            _dialogs = dialogs ?? new StocktakeDialogService();

            // Removed in Dispose; as long as this subscription stays, the coordinator keeps this
            // view model alive.
            _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        }

        /// <summary>
        /// True while a guarded operation has set the busy text.
        /// </summary>
        public bool IsBusy => BusyText != null;

        /// <summary>
        /// CanLeaveSession reads IsBusy, so every busy change re-evaluates the three commands.
        /// </summary>
        partial void OnBusyTextChanged(string? value) => NotifyNavigationCommands();

        /// <summary>
        /// Shows the band for session screens of the open session, refreshing
        /// the rail and updated line at once, and hides it otherwise.
        /// </summary>
        public void Update(ScreenViewModelBase? currentScreen)
        {
            // Only Counting, Resolution and Completed screens count as session screens; any other
            // screen, or null, hides the band.
            _isSessionScreen = currentScreen is CountingScreenViewModel
                               || currentScreen is ResolutionScreenViewModel
                               || currentScreen is CompletedScreenViewModel;

            // The screen must be observed before RefreshAll, because HeaderSession falls back to
            // the observed screen's session when it is a Completed screen.
            ObserveScreen(currentScreen);
            RefreshAll();
            NotifyNavigationCommands();
        }

        /// <summary>
        /// Tracks the current screen so the navigation commands follow its
        /// BlocksNavigation flag.
        /// </summary>
        private void ObserveScreen(ScreenViewModelBase? screen)
        {
            // The same screen again keeps its subscription, which prevents a second handler being
            // attached.
            if (ReferenceEquals(_observedScreen, screen))
            {
                return;
            }

            // The old screen is detached before the new one is attached, so no screen that has
            // been replaced can still trigger command updates.
            if (_observedScreen != null)
            {
                _observedScreen.PropertyChanged -= OnScreenPropertyChanged;
            }

            _observedScreen = screen;

            if (_observedScreen != null)
            {
                _observedScreen.PropertyChanged += OnScreenPropertyChanged;
            }
        }

        private void OnScreenPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only BlocksNavigation feeds a CanExecute, so other screen properties are ignored.
            if (e.PropertyName == nameof(ScreenViewModelBase.BlocksNavigation))
            {
                NotifyNavigationCommands();
            }
        }

        /// <summary>
        /// The commands' CanExecute depends on state that raises no change
        /// event of its own, so they are re-evaluated explicitly.
        /// </summary>
        private void NotifyNavigationCommands()
        {
            // CancelStocktake is included because CanCancelStocktake calls CanLeaveSession.
            BackToHomeCommand.NotifyCanExecuteChanged();
            SwitchSessionCommand.NotifyCanExecuteChanged();
            CancelStocktakeCommand.NotifyCanExecuteChanged();
        }

        private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A completion starting or ending only changes what the commands allow, so no display
            // refresh is needed.
            if (e.PropertyName == nameof(SessionCoordinator.IsCompletionInProgress))
            {
                NotifyNavigationCommands();
                return;
            }

            if (e.PropertyName != nameof(SessionCoordinator.CurrentSession)
                && e.PropertyName != nameof(SessionCoordinator.CurrentStore))
            {
                return;
            }

            // The store is switched before the refresh so later SessionStatus and connection
            // events come from the new store.
            ObserveStore(_coordinator.CurrentStore);
            RefreshAll();
        }

        private void ObserveStore(StocktakeSessionStore? store)
        {
            // The same store keeps its single subscription.
            if (ReferenceEquals(_observedStore, store))
            {
                return;
            }

            if (_observedStore != null)
            {
                _observedStore.PropertyChanged -= OnStorePropertyChanged;
            }

            _observedStore = store;

            if (_observedStore != null)
            {
                _observedStore.PropertyChanged += OnStorePropertyChanged;
            }
        }

        private void OnStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The two checks are independent; SessionStatus only touches the rail and the
            // connection properties only touch the connection line.
            if (e.PropertyName == nameof(StocktakeSessionStore.SessionStatus))
            {
                RefreshRail();
            }

            if (e.PropertyName == nameof(StocktakeSessionStore.ConnectionStatus)
                || e.PropertyName == nameof(StocktakeSessionStore.LastPollTime)
                || e.PropertyName == nameof(StocktakeSessionStore.LastPollTimeLocal))
            {
                RefreshConnection();
            }
        }

        /// <summary>
        /// The coordinator's session wins; a Completed screen's session is used only while the
        /// coordinator holds none.
        /// </summary>
        private CloudStocktakeSession? HeaderSession =>
            _coordinator.CurrentSession
            ?? (_observedScreen as CompletedScreenViewModel)?.Session;

        /// <summary>
        /// Refreshes the whole header for the coordinator's open session or,
        /// while the coordinator holds none, the session a Completed screen
        /// still carries.
        /// </summary>
        private void RefreshAll()
        {
            var session = HeaderSession;

            // The band needs both a session screen and a session; for example a Counting screen
            // with no session stays hidden.
            IsVisible = _isSessionScreen && session != null;
            SessionName = session?.Name ?? string.Empty;

            RefreshRail();
            RefreshConnection();
            // The returned Task is not awaited, so the header finishes refreshing before the badge
            // lookup completes; the generation counter sorts out refreshes that overlap.
            RefreshBadgesAsync(session);
        }

        private void RefreshRail()
        {
            // Clearing first means a missing session leaves an empty rail rather than stale
            // stages.
            Stages.Clear();

            var session = HeaderSession;
            if (session == null)
            {
                return;
            }

            // The open store's status wins; the session's own status is the
            // fallback.
            foreach (var stage in StageRailState.From(
                _coordinator.CurrentStore?.SessionStatus ?? session.Status,
                session.LocationEnforcement,
                session.AbortedAt.HasValue))
            {
                Stages.Add(stage);
            }
        }

        private void RefreshConnection()
        {
            var store = _coordinator.CurrentStore;

            // With no open store the connection text is empty rather than "Not connected".
            ConnectionDisplay = store == null ? string.Empty : FormatConnection(store.ConnectionStatus);
            // The "t" format is the current culture's short time pattern; without a local poll
            // time the updated line is null.
            LastUpdatedDisplay = store?.LastPollTimeLocal is DateTime updated
                                     ? "Last updated " + updated.ToString("t")
                                     : null;
        }

        /// <summary>
        /// Header display form of ConnectionStatus: Connected and Polling both
        /// read "Connected", SessionNotFound gets its plain message, and
        /// everything else reads "Not connected".
        /// </summary>
        public static string FormatConnection(ConnectionStatus status) => status switch
        {
            ConnectionStatus.Connected or ConnectionStatus.Polling => "Connected",
            ConnectionStatus.SessionNotFound => "This stocktake no longer exists on the server",
            _ => "Not connected"
        };

        /// <summary>
        /// Resolves the session's store ids to display codes in the background,
        /// caching the lookup; a failed lookup is retried on the next refresh.
        /// The generation guard discards answers a newer refresh has overtaken.
        /// </summary>
        private async Task RefreshBadgesAsync(CloudStocktakeSession? session)
        {
            // The increment happens before any await; for example refresh A takes 1 and waits,
            // refresh B takes 2, and when A resumes it sees 1 against 2 and returns without
            // touching the badges.
            var generation = ++_badgeGeneration;

            // A null session clears the badges at once, and its new generation also makes any
            // older lookup still pending drop its answer.
            if (session == null)
            {
                StoreBadges.Clear();
                HasStoreBadges = false;
                return;
            }

            IReadOnlyDictionary<int, string> codes;
            try
            {
                // The ??= stores the service task on first use; later refreshes await the same
                // task, which returns its dictionary again once completed.
                codes = await (_codesTask ??= _service.GetStoreDisplayCodesAsync());
            }
            catch
            {
                // After a failure the badges are still built, with an empty code map, and the
                // cached task is dropped so the next refresh retries.
                _codesTask = null;
                codes = new Dictionary<int, string>();
            }

            // A newer refresh has started since this one awaited, so its result wins and this one
            // stops.
            if (generation != _badgeGeneration)
            {
                return;
            }

            StoreBadges.Clear();

            foreach (var badge in StocktakeSessionDisplay.FormatStoreBadges(
                session.FilterCriteria?.Stores, codes))
            {
                StoreBadges.Add(badge);
            }

            // Set after the collection is filled so the flag matches what is shown.
            HasStoreBadges = StoreBadges.Count > 0;
        }

        /// <summary>
        /// Leaving is blocked while busy, while a completion is in progress,
        /// or while the current screen blocks navigation.
        /// </summary>
        private bool CanLeaveSession()
        {
            // A null screen counts as not blocking, since null != true.
            return !IsBusy
                   && !_coordinator.IsCompletionInProgress
                   && _observedScreen?.BlocksNavigation != true;
        }

        /// <summary>
        /// The menu's "Back to Home": closes the coordinator's session, then
        /// returns home.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanLeaveSession))]
        private Task BackToHome() => CloseAndGoHomeAsync();

        /// <summary>
        /// The menu's "Switch Session" runs like Back to Home.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanLeaveSession))]
        private Task SwitchSession() => CloseAndGoHomeAsync();

        private async Task CloseAndGoHomeAsync()
        {
            try
            {
                // A close that throws is reported but does not keep the user in the session.
                await _coordinator.CloseCurrentSessionAsync();
            }
            catch (Exception ex)
            {
                // The exception is passed to the dialog along with the message.
                _dialogs.ShowMessage(
                    "The stocktake session could not be closed cleanly.\n\nYou have been returned to Home.",
                    "Back to Home",
                    BoostMessageBoxType.Error,
                    ex);
            }

            // Navigates whether or not the close succeeded.
            _navigator.ShowHome();
        }

        /// <summary>
        /// Marks the band busy around one guarded operation - the navigation
        /// commands deactivate through their CanExecute - and clears only the
        /// busy state this operation began with.
        /// </summary>
        private async Task<T> WhileBusyAsync<T>(
            string busyText,
            Func<Task<T>> call,
            object? owner = null)
        {
            // Callers that pass no owner get a fresh object, so a later operation that takes over
            // the busy state cannot be cleared by this one's finally block.
            owner ??= new object();
            // The owner is recorded before the text is set, so IsBusy and its owner change
            // together.
            _busyOwner = owner;
            BusyText = busyText;

            try
            {
                return await call();
            }
            finally
            {
                // Runs on success and on failure, so an exception never leaves the band stuck
                // busy.
                EndBusy(owner);
            }
        }

        private void EndBusy(object owner)
        {
            // Only the owner that set the busy state may clear it; for example RunAbortAsync's
            // callback calls EndBusy(busy) early, and when its finally calls EndBusy(busy) again
            // the owner is already null and nothing happens.
            if (!ReferenceEquals(_busyOwner, owner))
            {
                return;
            }

            _busyOwner = null;
            BusyText = null;
        }

        /// <summary>
        /// Cancelling needs an open session, no completion in progress and
        /// the leave guard.
        /// </summary>
        private bool CanCancelStocktake()
        {
            // Cancelling also needs a current session, which leaving does not; Back to Home stays
            // available while a Completed screen shows a session the coordinator no longer holds.
            return _coordinator.CurrentSession != null
                   && !_coordinator.IsCompletionInProgress
                   && CanLeaveSession();
        }

        /// <summary>
        /// Cancels the open stocktake, or aborts it when it is in resolution.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCancelStocktake))]
        private async Task CancelStocktakeAsync()
        {
            // The session is read again at run time and a null session ends the command without
            // any message.
            var session = _coordinator.CurrentSession;
            if (session == null)
            {
                return;
            }

            // Resolution-stage sessions go through the abort path, which has its own checks and
            // confirmation.
            if (IsResolutionStage(session))
            {
                await AbortStocktakeAsync(session);
                return;
            }

            // A null summary asks for confirmation without processed counts.
            if (!_dialogs.ConfirmCancelStocktake(session.Name, null))
            {
                return;
            }

            // While the modal dialog was open the session may have changed or a completion may
            // have started; in either case the cancel is dropped silently.
            if (IsOvertaken(session))
            {
                return;
            }

            try
            {
                // The coordinator method is passed as the Func that returns Task<bool>; false
                // means it did not cancel, and an error is shown only if the same session is still
                // current and no completion has started.
                var canceled = await WhileBusyAsync<bool>(CancelingBusyText, _coordinator.CancelCurrentSessionAsync);
                if (!canceled && !IsOvertaken(session))
                {
                    _dialogs.ShowMessage(
                        "The stocktake could not be canceled. Please try again.",
                        CancelTitle,
                        BoostMessageBoxType.Error,
                        null);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is always reported, even if the session has since changed.
                _dialogs.ShowMessage("The stocktake could not be canceled.", CancelTitle, BoostMessageBoxType.Error, ex);
            }
        }

        private bool IsResolutionStage(CloudStocktakeSession session)
        {
            // Either the Resolution screen or a "Resolving" status, compared without regard to
            // case, selects the abort path; the store's status is preferred over the session's.
            return _observedScreen is ResolutionScreenViewModel
                   || string.Equals(
                       _coordinator.CurrentStore?.SessionStatus ?? session.Status,
                       "Resolving",
                       StringComparison.OrdinalIgnoreCase);
        }

        private async Task AbortStocktakeAsync(CloudStocktakeSession session)
        {
            // Captured before any await, so later screen changes do not swap the screen that the
            // lock checks and callbacks act on.
            var resolution = _observedScreen as ResolutionScreenViewModel;

            try
            {
                // The preview runs under the checking text, and the busy state clears once it
                // returns.
                var preview = await WhileBusyAsync<ApiCallResult<AbortPreview>>(
                    CheckingBusyText,
                    _coordinator.GetAbortPreviewAsync);

                if (IsOvertaken(session))
                {
                    return;
                }

                // With this error code the lock, failure and blocker checks and the second
                // confirmation are all skipped and the abort runs directly.
                if (preview.ErrorCode == "INVALID_SESSION_STATUS")
                {
                    await RunAbortAsync(session, resolution);
                    return;
                }

                // Aborting needs this computer to hold the resolution lock; when the user holds it
                // on another computer that machine is named, otherwise the holder's name is
                // passed, or null when no Resolution screen is shown.
                if (resolution == null || !resolution.IsLockHeld)
                {
                    _dialogs.ShowMessage(
                        resolution != null && resolution.IsLockHeldBySelfElsewhere
                            ? ResolutionBlockerMessages.LockRequiredOnOtherComputer(resolution.LockHolderMachine)
                            : ResolutionBlockerMessages.LockRequired(resolution?.LockHolderName),
                        CancelTitle,
                        BoostMessageBoxType.Warning,
                        null);
                    return;
                }

                // Preview failures are checked only after the lock, so a missing lock is reported
                // first.
                if (!preview.Success || preview.Data == null)
                {
                    _dialogs.ShowMessage(
                        "The stocktake could not be canceled:\n" + DescribePreviewFailure(preview),
                        CancelTitle,
                        BoostMessageBoxType.Error,
                        null);
                    return;
                }

                // Any blockers stop the abort and are listed in a warning.
                if (preview.Data.Blockers.Count > 0)
                {
                    _dialogs.ShowMessage(
                        ResolutionBlockerMessages.AbortBlocked(preview.Data.Blockers),
                        CancelTitle,
                        BoostMessageBoxType.Warning,
                        null);
                    return;
                }

                // The preview's processed, not processed and partial counts are shown in the
                // confirmation.
                var summary = new CancelStocktakeSummary(
                    preview.Data.ProcessedCount,
                    preview.Data.NotProcessedCount,
                    preview.Data.PartialCount);

                if (!_dialogs.ConfirmCancelStocktake(session.Name, summary))
                {
                    return;
                }

                // Checked again because the confirmation dialog is modal and the state may have
                // changed meanwhile.
                if (IsOvertaken(session))
                {
                    return;
                }

                await RunAbortAsync(session, resolution);
            }
            catch (Exception ex)
            {
                // Errors that arrive after the session was overtaken are dropped without a
                // message.
                if (IsOvertaken(session))
                {
                    return;
                }

                _dialogs.ShowMessage("The stocktake could not be canceled.", CancelTitle, BoostMessageBoxType.Error, ex);
            }
        }

        private bool IsOvertaken(CloudStocktakeSession session)
        {
            // Overtaken means the coordinator now holds a different session object, or none, or a
            // completion has started.
            return !ReferenceEquals(_coordinator.CurrentSession, session)
                   || _coordinator.IsCompletionInProgress;
        }

        private async Task RunAbortAsync(CloudStocktakeSession session, ResolutionScreenViewModel? resolution)
        {
            // The abort uses its own owner object so the callback below can end the busy state
            // before the whole call returns.
            var busy = new object();
            var result = await WhileBusyAsync(
                CancelingBusyText,
                () => _coordinator.AbortCurrentSessionAsync(() =>
                {
                    // Whenever the coordinator runs this callback, the busy text is cleared and
                    // the Resolution screen is told the server released the lock.
                    EndBusy(busy);
                    resolution?.ForgetLockReleasedByServer();
                }),
                busy);

            if (result.Success)
            {
                return;
            }

            // Failures after the session was overtaken are silent, except unconfirmed results,
            // which are always reported.
            if (IsOvertaken(session) && !result.IsUnconfirmed)
            {
                return;
            }

            if (result.IsBlocked)
            {
                _dialogs.ShowMessage(
                    ResolutionBlockerMessages.AbortBlocked(result.Blockers),
                    CancelTitle,
                    BoostMessageBoxType.Warning,
                    null);
            }
            else if (result.IsLockNotHeld)
            {
                // The Resolution screen is marked as having lost the lock before the warning
                // appears.
                resolution?.MarkLockLost();
                _dialogs.ShowMessage(
                    ResolutionBlockerMessages.LockRequired(null),
                    CancelTitle,
                    BoostMessageBoxType.Warning,
                    null);
            }
            else if (result.IsUnconfirmed)
            {
                // The text depends on whether the same session is still open: if so the user is
                // told to retry the cancel, otherwise to check Past stocktakes.
                var stillOpen = ReferenceEquals(_coordinator.CurrentSession, session);
                _dialogs.ShowMessage(
                    stillOpen
                        ? AbortUnconfirmedMessage
                        : "Boost couldn't confirm whether the stocktake was canceled. On the Home screen, check " +
                          "Past stocktakes: if it is listed as an Aborted Stocktake, select Regenerate to create its reports.",
                    CancelTitle,
                    BoostMessageBoxType.Warning,
                    null);
            }
            else
            {
                // Any other failure shows the result's error message.
                _dialogs.ShowMessage(
                    "The stocktake could not be canceled:\n" + result.ErrorMessage,
                    CancelTitle,
                    BoostMessageBoxType.Error,
                    null);
            }
        }

        private static string DescribePreviewFailure(ApiCallResult<AbortPreview> preview)
        {
            // A transport failure or a missing HTTP status means no server answer to describe, so
            // a connection message is used.
            if (preview.IsTransportFailure || !preview.StatusCode.HasValue)
            {
                return "Boost couldn't reach the stocktake service. Check your connection and try again.";
            }

            return StocktakeApiErrors.Describe(preview.ErrorCode, preview.Message, preview.AdditionalInfo, null);
        }

        public void Dispose()
        {
            // Passing null to both observers detaches the store and screen handlers through the
            // same code path that switches them.
            _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
            ObserveStore(null);
            ObserveScreen(null);
        }
    }
}
