using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Boost.App.Stocktake.Data;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Counting;

/// <summary>
/// ViewModel for the Items page: the catalogue of every item in the session,
/// with command-bar search, smart chip filters and a status multi-select filter.
/// Backed by the shared <see cref="StocktakeSessionStore.Items"/> collection, so
/// rows updated in the store flow through without a second fetch.
/// </summary>
public sealed partial class ItemsViewModel : ObservableObject
{
    private const int ReviewAdminCountSlot = 3;

    private readonly StocktakeSessionStore _store;
    private readonly IStocktakeService _service;
    private readonly ICountingInteractions _interactions;
    private readonly IStocktakeDialogs _dialogs;
    private readonly Func<string> _currentUserName;
    private readonly ItemsFilterState _filter = new();
    // Set while a bulk command rewrites the filters so the per-filter callbacks can't
    // fire mid-reset.
    private bool _suppressFilterReset;

    /// <summary>
    /// The rows currently selected in the DataGrid. Server-side lifecycle
    /// actions (<see cref="FlagForRecountCommand"/>) operate on the whole
    /// selection; single-row actions (<see cref="EditNoteCommand"/>,
    /// <see cref="AdminCountCommand"/>) act on the row they are invoked with.
    /// </summary>
    public ObservableCollection<StocktakeItemRow> SelectedItems { get; } = new();

    public ItemsViewModel(
        StocktakeSessionStore store,
        IStocktakeService service,
        ICountingInteractions interactions,
        IStocktakeDialogs? dialogs = null,
        Func<string>? currentUserName = null)
    {
        _store = store;
        _service = service;
        _interactions = interactions;
        _dialogs = dialogs ?? new StocktakeDialogService();
        _currentUserName = currentUserName ?? CurrentUserName.Resolve;

        StatusOptions = Enum.GetValues<CountStatusType>()
            .Select(s => new FilterOption<CountStatusType>(
                s,
                CountStatusMapper.ToDisplayString(s),
                OnStatusFilterChanged))
            .ToList();

        // The view wraps store.Items directly, so rows the store adds, removes or updates show up
        // here without a reload; the filter and sort below apply only to this view.
        ItemsView = new CollectionViewSource { Source = store.Items }.View;
        // View-level filter combines the filter state's logic so the
        // DataGrid doesn't have to know about ItemsFilterState directly.
        ItemsView.Filter = o => o is StocktakeItemRow row && _filter.Matches(row);
        // Most-recently-counted items rise to the top; rows still awaiting a count have
        // no LastSubmittedAt and settle at the bottom. Sorting lives on the collection
        // view, which holds the descending LastSubmittedAt as its default sort.
        ItemsView.SortDescriptions.Add(new SortDescription(nameof(StocktakeItemRow.LastSubmittedAt), ListSortDirection.Descending));

        // Live filtering and live sorting: in-place row updates to these properties
        // re-evaluate the filter and the sort without waiting for a collection reset.
        if (ItemsView is ListCollectionView listView)
        {
            // Without live filtering, a row whose Status or NeedsAttention changes in place would
            // keep its old visibility until the next explicit Refresh.
            listView.IsLiveFiltering = true;
            listView.LiveFilteringProperties.Add(nameof(StocktakeItemRow.Status));
            listView.LiveFilteringProperties.Add(nameof(StocktakeItemRow.VarianceType));
            listView.LiveFilteringProperties.Add(nameof(StocktakeItemRow.NeedsAttention));
            listView.LiveFilteringProperties.Add(nameof(StocktakeItemRow.Location));

            // Live sorting re-places a row the moment its LastSubmittedAt is set, so a newly
            // counted item climbs to the top without a reset.
            listView.IsLiveSorting = true;
            listView.LiveSortingProperties.Add(nameof(StocktakeItemRow.LastSubmittedAt));
        }

        // Drop selections whose rows left the collection. Otherwise a bulk action after an
        // admin reset would carry stale ItemIds and the API would reject them.
        ((System.Collections.Specialized.INotifyCollectionChanged)store.Items).CollectionChanged += OnStoreItemsChanged;
    }

    private void OnStoreItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            foreach (StocktakeItemRow old in e.OldItems)
            {
                SelectedItems.Remove(old);
            }
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Reset happens after a full items refresh.
            // Prune every selected row that isn't in the new collection.
            var alive = new HashSet<StocktakeItemRow>(_store.Items);
            // Walks backwards so RemoveAt does not shift the indexes still to be visited.
            for (int i = SelectedItems.Count - 1; i >= 0; i--)
            {
                if (!alive.Contains(SelectedItems[i]))
                {
                    SelectedItems.RemoveAt(i);
                }
            }
        }

        // Raised on every collection change, since Count moves on add, remove and reset alike.
        OnPropertyChanged(nameof(HasNoItemsLoaded));
    }

    /// <summary>
    /// The grid binds to this filtered, sorted view of the session's items collection.
    /// Sorting and live-filter tracking live on the view rather than on the underlying
    /// <see cref="ObservableCollection{T}"/>.
    /// </summary>
    public ICollectionView ItemsView { get; }

    /// <summary>
    /// Options of the status multi-select filter, one per
    /// <see cref="CountStatusType"/> value; checking or unchecking one
    /// re-evaluates the view filter against the combined
    /// chip + search + status set.
    /// </summary>
    public List<FilterOption<CountStatusType>> StatusOptions { get; }

    [ObservableProperty]
    private ItemsChipFilter _chipFilter = ItemsChipFilter.All;

    partial void OnChipFilterChanged(ItemsChipFilter value)
    {
        // During a bulk reset the caller writes _filter itself and refreshes once; acting here
        // would refresh per property and could drop Focus.
        if (_suppressFilterReset) return;
        // A user clicking a chip abandons any deliberate Focus.
        LeaveFocusIfUserChangedFilter();
        _filter.Chip = value;
        ItemsView.Refresh();
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        if (_suppressFilterReset) return;
        // A user typing in the search box abandons a deliberate Focus too.
        LeaveFocusIfUserChangedFilter();
        // The filter receives the trimmed text while the bound box keeps what was typed, so
        // surrounding spaces never narrow the match.
        _filter.SearchText = value.Trim();
        ItemsView.Refresh();
    }

    /// <summary>Caption of the status filter, recomputed from the checked options
    /// whenever one of them changes.</summary>
    [ObservableProperty]
    private string _statusFilterSummary = "All statuses";

    /// <summary>A confirmation banner shown above the items grid while a deliberately
    /// selected record set stays focused. Null while nothing is focused. Cleared by
    /// the banner's Clear button, or by the user changing the filters.</summary>
    [ObservableProperty]
    private string? _focusBanner;

    /// <summary>True when the session has no items loaded.</summary>
    public bool HasNoItemsLoaded => _store.Items.Count == 0;

    /// <summary>The session's admin-count slot as held by the shared store; slot 3 is
    /// the Review stage.</summary>
    public int AdminCountSlot => _store.AdminCountSlot;

    /// <summary>True when the shared store's session is in the Review stage.</summary>
    public bool IsReviewing => _store.AdminCountSlot == ReviewAdminCountSlot;

    /// <summary>True when the admin-count stage is open for the session's location
    /// enforcement and status.</summary>
    public bool IsAdminCountStageOpen =>
        AdminCountEligibility.IsStageOpen(_store.LocationEnforcement, _store.SessionStatus);

    // -------------------------------------------------------------------
    // Status filter — multi-select column filter.
    // -------------------------------------------------------------------

    private void OnStatusFilterChanged()
    {
        // The summary is recomputed before the suppression check, so the caption stays correct
        // even while a bulk reset unchecks options one at a time.
        RecomputeStatusFilterSummary();
        if (_suppressFilterReset) return;
        // Focus clears only when a user actually abandons it for another filter.
        LeaveFocusIfUserChangedFilter();
        // Rebuilt from scratch out of the checked options, so an empty set means no status
        // restriction rather than matching nothing.
        _filter.StatusFilter.Clear();
        foreach (var option in StatusOptions.Where(o => o.IsChecked))
            _filter.StatusFilter.Add(option.Value);
        ItemsView.Refresh();
    }

    private void RecomputeStatusFilterSummary()
    {
        var selected = StatusOptions.Where(o => o.IsChecked).Select(o => o.Label).ToList();
        StatusFilterSummary = StatusFilterSummaryFormatter.Format(selected, StatusOptions.Count, "All statuses");
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Runs before suppression is switched on; once the flag is set, this call would return
        // without clearing Focus.
        LeaveFocusIfUserChangedFilter();
        _suppressFilterReset = true;
        try
        {
            // These setters only update the bound controls; the suppressed callbacks leave _filter
            // alone, which is why it is written by hand afterwards.
            ChipFilter = ItemsChipFilter.All;
            SearchText = string.Empty;
            foreach (var option in StatusOptions) option.IsChecked = false;
        }
        finally
        {
            _suppressFilterReset = false;
        }
        // Single refresh per path — individual property callbacks are suppressed during the reset.
        _filter.Chip = ItemsChipFilter.All;
        _filter.SearchText = string.Empty;
        _filter.StatusFilter.Clear();
        RecomputeStatusFilterSummary();
        ItemsView.Refresh();
    }

    /// <summary>Enter the Review stage: resets the filters and starts the panel on the
    /// Variances chip, so a reviewer's first screen is the variance list.</summary>
    public void EnterReview()
    {
        // Must come before the flag is raised, for the same reason as in ClearFilters.
        LeaveFocusIfUserChangedFilter();
        _suppressFilterReset = true;
        try
        {
            ChipFilter = ItemsChipFilter.Variances;
            SearchText = string.Empty;
            foreach (var option in StatusOptions) option.IsChecked = false;
        }
        finally
        {
            _suppressFilterReset = false;
        }
        _filter.Chip = ItemsChipFilter.Variances;
        _filter.SearchText = string.Empty;
        _filter.StatusFilter.Clear();
        RecomputeStatusFilterSummary();
        ItemsView.Refresh();
    }

    // Drops an active Focus when the user changes a filter; bulk resets run with the
    // callbacks suppressed and leave it alone.
    private void LeaveFocusIfUserChangedFilter()
    {
        // A bulk reset sets the flag, so its own property writes never tear down Focus; only a
        // user's change reaches the clearing below.
        if (_suppressFilterReset || !_filter.IsFocused) return;
        _filter.ClearFocus();
        FocusBanner = null;
        ClearHighlights();
    }

    /// <summary>Applies a programmatic, deliberately scoped Focus to the items grid.
    /// Search and every status-multi-select option are cleared, the chip is pinned to
    /// <see cref="ItemsChipFilter.All"/>, then
    /// <see cref="ItemsFilterState.Focus(IReadOnlyCollection{string})"/> scopes the
    /// grid to exactly those records, which are highlighted. <paramref name="reason"/>
    /// is a short human label for why, surfaced as the <see cref="FocusBanner"/>.
    /// Any item that no longer exists in the collection is simply absent from the
    /// match set; the focus is clearable via <see cref="ClearFocusCommand"/>.</summary>
    public void Focus(IReadOnlyCollection<string> itemIds, string reason)
    {
        // Unlike ClearFilters, no Focus is left first: the new id set replaces the old one through
        // _filter.Focus.
        _suppressFilterReset = true;
        try
        {
            SearchText = string.Empty;
            ChipFilter = ItemsChipFilter.All;
            foreach (var option in StatusOptions) option.IsChecked = false;
        }
        finally
        {
            _suppressFilterReset = false;
        }

        // _filter.Chip is not written here; it is left to the filter state's Focus handling, since
        // the chip binding was set with callbacks suppressed.
        _filter.SearchText = string.Empty;
        _filter.StatusFilter.Clear();

        _filter.Focus(itemIds);

        // Case-insensitive matching, so ids differing only in case still highlight their rows;
        // duplicate ids collapse.
        var ids = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
        foreach (var row in _store.Items)
        {
            // Assigned for every row, not just matches, so highlights from an earlier Focus are
            // cleared in the same pass.
            row.IsHighlighted = ids.Contains(row.ItemId);
        }

        FocusBanner = reason;
        ItemsView.Refresh();
    }

    /// <summary>Drops the deliberate Focus, restoring the broad filter combination. The
    /// banner bound to <see cref="FocusBanner"/> disappears too.</summary>
    [RelayCommand]
    private void ClearFocus()
    {
        _filter.ClearFocus();
        FocusBanner = null;
        ClearHighlights();
        ItemsView.Refresh();
    }

    private void ClearHighlights()
    {
        foreach (var row in _store.Items)
        {
            row.IsHighlighted = false;
        }
    }

    /// <summary>Re-raises the lifecycle-derived properties after the session's stage
    /// changed.</summary>
    public void NotifyLifecycleChanged()
    {
        OnPropertyChanged(nameof(AdminCountSlot));
        OnPropertyChanged(nameof(IsReviewing));
        OnPropertyChanged(nameof(IsAdminCountStageOpen));
    }

    /// <summary>Prompts for a note on the row and saves it. Blank input saves
    /// nothing.</summary>
    [RelayCommand]
    private async Task EditNoteAsync(StocktakeItemRow? row)
    {
        if (row is null) return;
        var note = _interactions.AddNote(row);
        // Null or blank input, including a cancelled prompt, returns before any server call.
        if (string.IsNullOrWhiteSpace(note)) return;

        // First save folds the legacy flat note in as the history's origin line.
        var payload = row.Notes.Count == 0 && !string.IsNullOrWhiteSpace(row.Note)
            ? row.Note + "\n" + note
            : note;

        try
        {
            var result = await _service.AddItemNoteAsync(row.ItemId, payload);
            if (result.Success)
            {
                // When the server returns neither a note nor any history, the sent payload is
                // stored as the flat note; when a history comes back without a note, the note is
                // cleared in favour of the history.
                _store.ApplyNoteUpdate(row.ItemId, result.Note ?? (result.Notes.Count == 0 ? payload : null), result.Notes);
            }
            else
            {
                _dialogs.ShowMessage("The note could not be saved: " + result.ErrorMessage,
                    "Note", BoostMessageBoxType.Error);
            }
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("The note could not be saved.", "Note", BoostMessageBoxType.Error, ex);
        }
    }

    /// <summary>Show the counters' photos for this item. Does nothing when the row
    /// carries no photos.</summary>
    [RelayCommand]
    private void ViewPhotos(StocktakeItemRow? row)
    {
        var photos = row?.Photos;
        if (photos is null || photos.Count == 0)
        {
            return;
        }
        // Route through the interactions port, like EditNoteCommand.
        _interactions.ShowPhotos(photos);
    }

    /// <summary>An admin count: prompts for the admin's own count of this item for the
    /// current slot and submits it.</summary>
    [RelayCommand]
    private async Task AdminCountAsync(StocktakeItemRow? row)
    {
        if (row is null) return;
        // The slot is read once and passed to the prompt, so the prompt shows the slot that was
        // current when the command started.
        int slot = AdminCountSlot;
        var count = _interactions.GetAdminCount(row, slot);
        // Null means the admin cancelled the prompt; nothing is submitted.
        if (count is null) return;

        try
        {
            var (success, response, error) = await _service.SubmitAdminCountAsync(
                _store.Session.SessionId, row.ItemId, count.Value);
            // A reported success without a response body is treated as a failure, since there is
            // nothing to apply to the store.
            if (!success || response is null)
            {
                _dialogs.ShowMessage("The admin count could not be submitted: " + error,
                    "Admin Count", BoostMessageBoxType.Error);
                return;
            }
            // The current user's name is resolved only after a successful submit and is passed
            // along with the result.
            _store.ApplyAdminCountResult(response, _currentUserName());
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("The admin count could not be submitted.", "Admin Count",
                BoostMessageBoxType.Error, ex);
        }
    }

    /// <summary>Flag the selected rows for a recount. Rows the server skipped are named
    /// with the reason, so they don't seem to vanish.</summary>
    [RelayCommand]
    private async Task FlagForRecountAsync()
    {
        // A snapshot: the selection can change while the request is in flight, and the skip lookup
        // below needs the rows that were actually sent.
        var selected = SelectedItems.ToList();
        if (selected.Count == 0)
        {
            _dialogs.ShowMessage(
                "Select one or more rows to flag for a recount.",
                "Flag for Recount",
                BoostMessageBoxType.Warning);
            return;
        }

        try
        {
            var (success, response, error) = await _service.FlagItemsForRecountAsync(
                _store.Session.SessionId,
                selected.Select(r => r.ItemId).ToList());

            if (!success || response is null)
            {
                _dialogs.ShowMessage(
                    "The items could not be flagged for a recount: " + error,
                    "Flag for Recount",
                    BoostMessageBoxType.Error);
                return;
            }

            // Applied in place on the store; no full-grid reload is needed.
            _store.ApplyRecountFlags(response.FlaggedItemIds);

            string summary = $"{response.FlaggedCount} item(s) flagged for a recount. They will reappear on the counting devices.";
            // Name the skipped items and the reason rather than burying them in a count.
            if (response.SkippedItems.Count > 0)
            {
                // The lookup maps skipped ids back to readable item numbers; ToDictionary throws
                // if two selected rows share an ItemId when case is ignored.
                var byId = selected.ToDictionary(r => r.ItemId, StringComparer.OrdinalIgnoreCase);
                var lines = response.SkippedItems.Select(skip =>
                {
                    // Falls back to the raw ItemId when the row is not found or has no
                    // RollItemNum.
                    string name = byId.TryGetValue(skip.ItemId, out var row)
                        && !string.IsNullOrWhiteSpace(row.RollItemNum)
                            ? row.RollItemNum!
                            : skip.ItemId;
                    return "- " + name + ": " + skip.Reason;
                });
                summary += "\n\nSkipped:\n" + string.Join("\n", lines);
            }
            _dialogs.ShowMessage(
                summary,
                "Flag for Recount",
                response.SkippedItems.Count > 0 ? BoostMessageBoxType.Warning : BoostMessageBoxType.Information);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(
                "The items could not be flagged for a recount.",
                "Flag for Recount",
                BoostMessageBoxType.Error, ex);
        }
    }
}
