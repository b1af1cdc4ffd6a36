using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Preflight check: inventory whose location isn't on the master location list.
/// The local location master cache is the reference; refreshing it from ZENLAVO
/// first keeps that reasonably current.
///
/// Every invalid row is shown with an editable location, save/discard, and a re-check.
/// </summary>
public sealed partial class InvalidLocationsCheckViewModel : CheckCardViewModel
{
    private readonly IStocktakeService _service;
    private readonly IStocktakeCloudApiClient _apiClient;
    private readonly IAuthenticationService _authService;
    private readonly Action _onChanged;
    private readonly Func<Task> _afterSaveRecheck;

    /// <summary>Criteria from the last run, reused by the re-check button.</summary>
    private StocktakeFilterCriteria? _criteria;

    [ObservableProperty] private string? _saveSummary;
    [ObservableProperty] private bool _isSaving;

    public InvalidLocationsCheckViewModel(
        IStocktakeService service,
        IStocktakeCloudApiClient apiClient,
        IAuthenticationService authService,
        Action onChanged,
        Func<Task> afterSaveRecheck)
    {
        _service = service;
        _apiClient = apiClient;
        _authService = authService;
        _onChanged = onChanged;
        _afterSaveRecheck = afterSaveRecheck;
    }

    public ObservableCollection<InvalidLocationRowViewModel> Rows { get; } = [];

    /// <summary>Master list for the location pickers; empty when the cache couldn't be read.</summary>
    public List<LocationHierarchyInfo> ValidLocations { get; private set; } = [];

    /// <summary>Whether any shown location has been changed (and not saved or discarded yet).</summary>
    public bool HasUnsavedChanges => Rows.Any(r => r.IsLocationModified);

    /// <summary>
    /// The items that would be excluded if the step were accepted now: the
    /// locations that were never fixed. Changes in the editor don't affect this
    /// until they're saved.
    /// </summary>
    public List<InventoryPreviewItem> UnfixedItems => [.. Rows.Select(r => r.Item)];

    public int UnfixedCount => Rows.Count;

    protected override string ResultSummary =>
        UnfixedCount == 0
            ? "No invalid locations"
            : $"{Plural.Count(UnfixedCount, "item")} will be excluded";

    /// <summary>Unsaved editor changes block accepting, so a typed-but-unsaved location can't be silently excluded.</summary>
    public override bool CanAccept => base.CanAccept && !HasUnsavedChanges;

    public string ExclusionNote =>
        "These items are at locations that aren't on your master location list. "
        + "Pick a valid location for each item and save, or leave them as they are and they will be left out of this stocktake.";

    /// <summary>
    /// Takes the card off the hook for this run completely: no rows, no
    /// unsaved-changes block, no exclusions.
    /// </summary>
    public void MarkSkipped()
    {
        // With Applicable false, the run is not expected to include this card at all, which is
        // different from a clean result.
        Applicable = false;
        Rows.Clear();
        FailureMessage = null;
        SaveSummary = null;
        IsReviewed = false;
        State = CheckCardState.Skipped;
        _onChanged();
    }

    public async Task RunAsync(StocktakeFilterCriteria? criteria)
    {
        Applicable = true;
        _criteria = criteria;
        SaveSummary = null;

        BeginRun();
        // Awaited before the report so that the report is checked against a current cache. The
        // refresh swallows its own failure, so a stale cache never stops the run.
        await RefreshMasterLocationCacheAsync();

        try
        {
            ValidLocations = await _service.GetLocationHierarchyAsync();
            // ValidLocations has a private setter that doesn't raise change notification, so it is
            // raised here by hand.
            OnPropertyChanged(nameof(ValidLocations));

            List<object> report = await _service.GetBadLocationInventoryPreviewAsync(criteria);
            Rows.Clear();
            foreach (InventoryPreviewItem item in StoreScope.Apply(InventoryPreviewMapper.Map(report), criteria))
            {
                var row = new InvalidLocationRowViewModel(item, ValidLocations);
                // A change to any row property, including SaveError, triggers a full card refresh,
                // so the accept gate follows each edit.
                row.PropertyChanged += (_, _) => NotifyRowsChanged();
                Rows.Add(row);
            }

            // The check is clean only when no invalid rows remain. Otherwise the rows are excluded
            // unless they are fixed.
            FinishRun(Rows.Count == 0);
        }
        catch (Exception ex)
        {
            Rows.Clear();
            AppLog.Error("Stocktake setup: invalid location check failed", ex);
            FailureMessage = $"Couldn't check locations. {ex.Message}";
            State = CheckCardState.Failed;
        }

        // Runs on failure too, so the parent sees the empty Rows and the updated count.
        NotifyRowsChanged();
    }

    /// <summary>The server-side report matches against the master cache, so it gets refreshed first. Failure falls back to what the cache already has.</summary>
    private async Task RefreshMasterLocationCacheAsync()
    {
        try
        {
            await _service.SyncMasterLocationCacheAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Stocktake setup: master location cache refresh failed, checking against the existing cache. {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SaveChangesAsync()
    {
        // Only changed rows are sent. Rows left as they are will stay excluded.
        List<InvalidLocationRowViewModel> modified = [.. Rows.Where(r => r.IsLocationModified)];
        if (modified.Count == 0)
        {
            SaveSummary = "No locations have been changed yet.";
            return;
        }

        if (!_authService.HasZenlavoApi)
        {
            SaveSummary = "The ZENLAVO API isn't available right now, so location changes can't be saved.";
            return;
        }

        IsSaving = true;
        try
        {
            List<string> failed = [];
            var errorsByKey = new Dictionary<string, string>();
            // Rows are saved one at a time and in sequence. A failure is recorded and the loop
            // goes on, so one bad row doesn't stop the rest.
            foreach (InvalidLocationRowViewModel row in modified)
            {
                ApiCallResult<object> result = await _apiClient.SetInventoryLocationAsync(
                    row.Item.ProdCode, row.Item.SeqNum, row.Location);

                if (result.Success)
                {
                    row.SaveError = null;
                }
                else
                {
                    // An empty API message is replaced by a generic one so the row still shows an
                    // error.
                    string message = string.IsNullOrWhiteSpace(result.Message) ? "The location could not be updated." : result.Message!;
                    row.SaveError = message;
                    errorsByKey[row.Item.Key] = message;
                    // For example, with 3 changed and 1 failed, succeeded is 2 and a partial
                    // message is shown. The failure list is capped at 5 lines.
                    failed.Add($"{row.Item.ProdCode} ({row.Item.RollItemNum}): {message}");
                }
            }

            int succeeded = modified.Count - failed.Count;
            string summary = failed.Count == 0
                ? $"Updated {Plural.Count(succeeded, "location")}."
                : succeeded == 0
                    ? $"None of the locations could be updated:\n{string.Join("\n", failed.Take(5))}"
                    : $"Updated {Plural.Count(succeeded, "location")}, but {Plural.Count(failed.Count, "location")} couldn't be updated:\n{string.Join("\n", failed.Take(5))}";

            // The recheck runs only if something changed on the server. When every save failed,
            // the rows and the user's edits stay in place.
            if (succeeded > 0)
            {
                // This recheck replaces Rows. Rows that now pass disappear, and rows that still
                // fail come back with fresh state.
                await _afterSaveRecheck();

                // The recheck rebuilds the rows, so the errors from this save
                // are put back on the rows that still failed.
                foreach (InvalidLocationRowViewModel row in Rows)
                {
                    // The errors are matched by item key, because the row objects after the
                    // recheck are new.
                    if (errorsByKey.TryGetValue(row.Item.Key, out string? error)) row.SaveError = error;
                }
            }

            // The summary is set after the recheck because the recheck's RunAsync clears
            // SaveSummary.
            SaveSummary = summary;
        }
        catch (Exception ex)
        {
            AppLog.Error("Stocktake setup: location changes could not be saved", ex);
            SaveSummary = $"Couldn't save location changes. {ex.Message}";
        }
        finally
        {
            // Reset whatever the outcome, so a thrown call can't leave the save controls locked.
            IsSaving = false;
            NotifyRowsChanged();
        }
    }

    [RelayCommand]
    private void DiscardChanges()
    {
        foreach (InvalidLocationRowViewModel row in Rows.Where(r => r.IsLocationModified))
        {
            // Setting Location back to the original clears IsLocationModified, which releases the
            // CanAccept block.
            row.Location = row.OriginalLocation;
            row.SaveError = null;
        }
        NotifyRowsChanged();
    }

    [RelayCommand]
    private async Task RecheckAsync()
    {
        if (_criteria is not null) await _afterSaveRecheck();
    }

    /// <summary>Editor/saved-state changes feed the summary line, the excluded item list and the accept gate.</summary>
    private void NotifyRowsChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnfixedCount));
        NotifyCardChanged();
        _onChanged();
    }
}
