using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Boost.App.Core.Logging;
using Boost.App.Stocktake.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The final decision of setup: every item in the scoped inventory, each with
/// an Include checkbox. Excluded rows stay in the review so they can be
/// included again; only the included rows are handed on. The search is
/// client-side over rows already in memory.
/// </summary>
public sealed partial class FinalReviewViewModel : CheckCardViewModel
{
    private readonly IStocktakeService _service;
    private readonly Action _onChanged;
    private readonly Func<Task> _afterRecheck;

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>Criteria from the last run; null until one happens. Recheck refuses to run against nothing.</summary>
    private StocktakeFilterCriteria? _criteria;

    /// <summary>Keys of the rows excluded before the last reload, applied again to the fresh rows.</summary>
    private HashSet<string> _excludedKeys = [];

    public FinalReviewViewModel(IStocktakeService service, Action onChanged, Func<Task> afterRecheck)
    {
        _service = service;
        _onChanged = onChanged;
        _afterRecheck = afterRecheck;
    }

    /// <summary>Every preview row. Loaded once per run and searched in memory.</summary>
    public List<ReviewRowViewModel> AllRows { get; private set; } = [];

    /// <summary>The rows actually on screen: the search filter applied to <see cref="AllRows"/>.</summary>
    public ObservableCollection<ReviewRowViewModel> VisibleRows { get; } = [];

    /// <summary>Every row that was loaded, whatever is excluded or filtered out.</summary>
    public int TotalCount => AllRows.Count;

    /// <summary>How many loaded rows are currently marked for exclusion.</summary>
    public int ExcludedCount => AllRows.Count(r => r.IsExcluded);

    /// <summary>"N items, M excluded" for the loaded rows.</summary>
    public string CountSummary => $"{Plural.Count(TotalCount, "item")}, {ExcludedCount:N0} excluded";

    /// <summary>Clean, but the report came back empty: nothing to review, yet not a failure.</summary>
    public bool ShowEmptyState => State == CheckCardState.Clean && AllRows.Count == 0;

    /// <summary>Clean, but every row was excluded: the list isn't empty, it's just not counting anything.</summary>
    public bool ShowAllExcludedState =>
        State == CheckCardState.Clean && AllRows.Count > 0 && AllRows.All(r => r.IsExcluded);

    protected override string ResultSummary => CountSummary;

    protected override string FailedSummary => "The list couldn't be loaded";

    /// <summary>
    /// When the list comes back clean it still has to be confirmed by the user; it is not marked
    /// reviewed automatically.
    /// </summary>
    protected override bool AutoReviewWhenClean => false;

    /// <summary>Nothing can be accepted when there are no rows or every row is excluded.</summary>
    public override bool CanAccept => base.CanAccept && AllRows.Any(r => !r.IsExcluded);

    /// <summary>The included items, in their original order.</summary>
    public List<InventoryPreviewItem> IncludedItems
        => [.. AllRows.Where(r => !r.IsExcluded).Select(r => r.Item)];

    /// <summary>The excluded items, in their original order.</summary>
    public List<InventoryPreviewItem> ExcludedItems
        => [.. AllRows.Where(r => r.IsExcluded).Select(r => r.Item)];

    /// <summary>Loads every scoped row and applies the current search.</summary>
    public async Task RunAsync(StocktakeFilterCriteria? criteria)
    {
        // Stored even when null; Recheck reads it to decide whether there is anything to recheck.
        _criteria = criteria;

        BeginRun();

        // A recheck keeps the exclusions already made, remembered by key.
        if (AllRows.Count > 0)
            _excludedKeys = [.. AllRows.Where(r => r.IsExcluded).Select(r => r.Item.Key)];

        try
        {
            List<object> items = await _service.GetFilteredInventoryPreviewAsync(criteria);

            // Rows are mapped, cut down to the store scope of the criteria, then wrapped; each row
            // calls NotifyExclusionChanged when its own Include box is toggled.
            AllRows = [.. StoreScope.Apply(InventoryPreviewMapper.Map(items), criteria)
                .Select(item => new ReviewRowViewModel(item, NotifyExclusionChanged))];
            // Keys from before the reload are matched against the fresh rows. A key that no longer
            // appears is kept in the set but marks nothing, so it comes back into effect only if
            // that item turns up again.
            foreach (ReviewRowViewModel row in AllRows.Where(r => _excludedKeys.Contains(r.Item.Key)))
                row.IsExcluded = true;

            // The current search text is applied to the new rows, so a recheck keeps the user's
            // filter.
            ApplyFilter();
            FinishRun(true);
        }
        catch (Exception ex)
        {
            // A failed load drops the old rows as well, so CanAccept stays false and nothing stale
            // can be handed on.
            AllRows = [];
            VisibleRows.Clear();
            AppLog.Error("Stocktake setup: final review item list failed to load", ex);
            FailureMessage = $"Couldn't load the item list. {ex.Message}";
            State = CheckCardState.Failed;
        }

        // Runs after success and failure alike. Reloading counts as an exclusion change, so
        // IsReviewed is cleared and the user has to confirm the new list.
        NotifyExclusionChanged();
    }

    [RelayCommand]
    private async Task RecheckAsync()
    {
        // With no earlier run there are no criteria to recheck against, so nothing is done.
        if (_criteria is not null) await _afterRecheck();
    }

    [RelayCommand]
    public void ApplyFilter()
    {
        string search = SearchText.Trim();
        // With a blank search, AllRows is used as it is and no copy is made. Matching is a
        // case-insensitive substring test on four fields; for example "red" matches the colour
        // "Dark Red".
        List<ReviewRowViewModel> matches = string.IsNullOrEmpty(search)
            ? AllRows
            : [.. AllRows.Where(r =>
                r.Item.RollItemNum.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Item.Manufacturer.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Item.StyleDesc.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Item.Color.Contains(search, StringComparison.OrdinalIgnoreCase))];

        // The collection is cleared and refilled instead of replaced, because the view binds to
        // this one instance.
        VisibleRows.Clear();
        foreach (ReviewRowViewModel row in matches) VisibleRows.Add(row);
    }

    [RelayCommand]
    private void ClearFilter()
    {
        SearchText = string.Empty;
        ApplyFilter();
    }

    /// <summary>The empty/all-excluded states and the summary text all depend on AllRows.</summary>
    protected override void OnCardChanged()
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowAllExcludedState));
        OnPropertyChanged(nameof(CountSummary));
    }

    /// <summary>
    /// An include/exclude change. Anything already confirmed is un-reviewed
    /// again: the user has to look at the new list and confirm it.
    /// </summary>
    private void NotifyExclusionChanged()
    {
        // Any toggle clears an earlier confirmation, including one that restores the previous
        // state.
        IsReviewed = false;
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(ExcludedCount));
        OnPropertyChanged(nameof(CountSummary));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowAllExcludedState));
        NotifyCardChanged();
        // Runs last, after this card's own notifications, so the parent sees the updated counts.
        _onChanged();
    }
}
