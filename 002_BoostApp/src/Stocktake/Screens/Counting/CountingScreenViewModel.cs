/*
 * Drives the counting screen, owning items and locations sub-view-models that share the store,
 * service, interactions and dialogs passed in. The finish and complete-review buttons depend on
 * the store's session status and appear only without location enforcement, so a status-change
 * handler re-announces them and, on Reviewing, moves the items list into review. Each lifecycle
 * command confirms with the user, calls the coordinator, then hands the result to a handler that
 * reports success, focuses the listed items on an incomplete error, or shows a described failure.
 * The handler is subscribed on construction and navigation to, and removed on navigation away and
 * dispose.
 */
using Boost.App.Core.Services;
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Boost.App.Stocktake.Screens.Counting
{
    public sealed partial class CountingScreenViewModel : ScreenViewModelBase
    {
        /// <summary>
        /// The items view is the default. IsLocationsViewSelected is its negation, so a change here
        /// also notifies that property.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLocationsViewSelected))]
        private bool _isItemsViewSelected = true;

        private readonly StocktakeSessionStore _store;
        private readonly SessionCoordinator _coordinator;
        private readonly IStocktakeDialogs _dialogs;

        public StocktakeSessionStore Store => _store;
        public ItemsViewModel Items { get; }
        public LocationsViewModel Locations { get; }
        /// <summary>
        /// Setting either flag sets the other by negation, so exactly one view is selected at any
        /// time.
        /// </summary>
        public bool IsLocationsViewSelected { get => !IsItemsViewSelected; set => IsItemsViewSelected = !value; }
        public bool ShowViewSwitcher => _store.LocationEnforcement;

        /// <summary>
        /// Status comparison ignores case, so "ACTIVE" and "active" both qualify. With location
        /// enforcement on, neither lifecycle button is offered here.
        /// </summary>
        public bool ShowFinishCounting =>
            !_store.LocationEnforcement &&
            string.Equals(_store.SessionStatus, "Active", System.StringComparison.OrdinalIgnoreCase);

        public bool ShowCompleteReview =>
            !_store.LocationEnforcement &&
            string.Equals(_store.SessionStatus, "Reviewing", System.StringComparison.OrdinalIgnoreCase);

        public bool ShowReviewBanner => ShowCompleteReview;

        /// <summary>
        /// These Show properties are computed and hold no state, so they must be re-announced here
        /// for bindings to read the new status.
        /// </summary>
        private void OnSessionStatusChanged(object? sender, string newStatus)
        {
            OnPropertyChanged(nameof(ShowFinishCounting));
            OnPropertyChanged(nameof(ShowCompleteReview));
            OnPropertyChanged(nameof(ShowReviewBanner));
            Items.NotifyLifecycleChanged();

            // Review mode is entered only on the non-enforcement move to Reviewing, which is the
            // same condition that shows Complete review.
            if (!_store.LocationEnforcement &&
                string.Equals(newStatus, "Reviewing", System.StringComparison.OrdinalIgnoreCase))
            {
                Items.EnterReview();
            }
        }

        public CountingScreenViewModel(
            StocktakeSessionStore store,
            IStocktakeService service,
            SessionCoordinator coordinator,
            ICountingInteractions? interactions = null,
            IStocktakeDialogs? dialogs = null)
        {
            _store = store;
            _coordinator = coordinator;
            // Injected substitutes replace the window-based dialogs. A null argument gives the
            // default services.
            _dialogs = dialogs ?? new StocktakeDialogService();
            interactions ??= new CountingDialogInteractions();
            Items = new ItemsViewModel(store, service, interactions, _dialogs);
            Locations = new LocationsViewModel(store, service, interactions, _dialogs);
            // Subscribing here handles status changes before the first navigation.
            // OnNavigatedToAsync removes the handler before adding it, so this does not lead to a
            // double call.
            _store.SessionStatusChanged += OnSessionStatusChanged;
        }

        /// <summary>
        /// Switches to the items view first so the focused rows are on screen, then passes the ids
        /// and the reason to the items list.
        /// </summary>
        public void FocusItems(IReadOnlyCollection<string> itemIds, string reason)
        {
            IsItemsViewSelected = true;
            Items.Focus(itemIds, reason);
        }

        [RelayCommand]
        private Task RetryLoadAsync() => _store.RefreshAsync();

        [RelayCommand]
        private async Task FinishCountingAsync()
        {
            if (!_dialogs.Confirm(
                    "Finish counting for this stocktake?\n\n" +
                    "Every item must have a first count. Items within tolerance of their expected " +
                    "quantity are settled; the rest become variances to review.",
                    "Finish Counting", BoostMessageBoxType.Question))
            {
                return;
            }

            // A coordinator exception is shown as an error with its details and ends the command.
            // Only a returned result reaches the handler.
            SessionStatusResult result;
            try
            {
                result = await _coordinator.FinishCountingAsync();
            }
            catch (System.Exception ex)
            {
                _dialogs.ShowMessage("Finishing the counting stage failed.", "Finish Counting", BoostMessageBoxType.Error, ex);
                return;
            }

            HandleFinishCountingResult(result);
        }

        /// <summary>
        /// Success shows a message only when the new status is Reviewing. Any other successful
        /// status is silent.
        /// </summary>
        public void HandleFinishCountingResult(SessionStatusResult result)
        {
            if (result.Success)
            {
                if (string.Equals(result.NewStatus, "Reviewing", System.StringComparison.OrdinalIgnoreCase))
                {
                    _dialogs.ShowMessage(
                        "Counting is finished. Items with a variance are now ready to review.\n\n" +
                        "Flag items for a recount on the devices, or enter an admin count, then " +
                        "choose Complete review.",
                        "Review Started", BoostMessageBoxType.Success);
                }

                return;
            }

            // The error code is compared case-sensitively. For example, three uncounted ids switch
            // to the items view, narrow it to those three rows, and report "3 item(s) have not
            // been counted yet".
            if (result.ErrorCode == "INCOMPLETE_COUNT")
            {
                FocusItems(result.ErrorItemIds, "These items have not been counted yet. Count them on a device, then finish counting.");
                _dialogs.ShowMessage(
                    $"{result.ErrorItemIds.Count} item(s) have not been counted yet. " +
                    "They are shown in the list below.",
                    "Counting Incomplete", BoostMessageBoxType.Warning);

                return;
            }

            // Any other error code gets a generic message built by DescribeFailure.
            _dialogs.ShowMessage("The counting stage could not be finished: " + DescribeFailure(result),
                "Finish Counting", BoostMessageBoxType.Error);
        }

        [RelayCommand]
        private async Task CompleteReviewAsync()
        {
            if (!_dialogs.Confirm(
                    "Complete the review stage?\n\n" +
                    "Every item must be settled first - no items still waiting on a recount or an " +
                    "admin count. Remaining variances get resolution records to process.",
                    "Complete Review", BoostMessageBoxType.Question))
            {
                return;
            }

            SessionStatusResult result;
            try
            {
                result = await _coordinator.CompleteReviewAsync();
            }
            catch (System.Exception ex)
            {
                _dialogs.ShowMessage("Completing the review stage failed.", "Complete Review", BoostMessageBoxType.Error, ex);
                return;
            }

            HandleCompleteReviewResult(result);
        }

        public void HandleCompleteReviewResult(SessionStatusResult result)
        {
            if (result.Success)
            {
                return;
            }

            // Same pattern as INCOMPLETE_COUNT, but the ids are items still waiting on a recount
            // or an admin count.
            if (result.ErrorCode == "REVIEW_INCOMPLETE")
            {
                FocusItems(result.ErrorItemIds, "These items are still waiting on a recount or an admin count. Settle them, then complete the review.");
                _dialogs.ShowMessage(
                    $"{result.ErrorItemIds.Count} item(s) are still waiting on a recount or an " +
                    "admin count. They are shown in the list below.",
                    "Review Incomplete", BoostMessageBoxType.Warning);

                return;
            }

            _dialogs.ShowMessage("The review stage could not be completed: " + DescribeFailure(result),
                "Complete Review", BoostMessageBoxType.Error);
        }

        /// <summary>
        /// Uses the error's own message, and falls back to the API message only when that one is
        /// null or empty.
        /// </summary>
        private static string DescribeFailure(SessionStatusResult result) => StocktakeApiErrors.Describe(
            result.ErrorCode,
            string.IsNullOrEmpty(result.ErrorMessage) ? result.ApiMessage : result.ErrorMessage,
            result.AdditionalInfo);

        public override Task OnNavigatedToAsync()
        {
            // Removing a handler that is not attached does nothing, so this sequence keeps exactly
            // one subscription across the constructor and repeated navigations.
            _store.SessionStatusChanged -= OnSessionStatusChanged;
            _store.SessionStatusChanged += OnSessionStatusChanged;
            return base.OnNavigatedToAsync();
        }

        public override Task OnNavigatedFromAsync()
        {
            // After leaving the screen, status changes no longer drive its buttons or item list.
            _store.SessionStatusChanged -= OnSessionStatusChanged;
            return base.OnNavigatedFromAsync();
        }

        public override void Dispose()
        {
            // Detaching means the store's event no longer keeps this view-model reachable.
            _store.SessionStatusChanged -= OnSessionStatusChanged;
            base.Dispose();
        }
    }
}
