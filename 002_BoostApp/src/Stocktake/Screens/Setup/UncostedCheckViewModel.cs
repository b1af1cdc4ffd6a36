using System.Collections.ObjectModel;
using Boost.App.Core.Logging;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The check for items with no cost: they are left out of the count until their cost is fixed in
/// ZENLAVO and the check is run again.
/// </summary>
public sealed partial class UncostedCheckViewModel : CheckCardViewModel
{
    private readonly IStocktakeService _service;
    private readonly Action _onChanged;
    private readonly Func<Task> _recheck;

    public UncostedCheckViewModel(IStocktakeService service, Action onChanged, Func<Task> recheck)
    {
        _service = service;
        _onChanged = onChanged;
        _recheck = recheck;
    }

    /// <summary>The uncosted items, which the stocktake leaves out.</summary>
    public ObservableCollection<InventoryPreviewItem> Items { get; } = [];

    protected override string ResultSummary => Items.Count == 0
        ? "Every item has a cost"
        : $"{Plural.Count(Items.Count, "item")} with no cost will be left out";

    public async Task RunAsync(StocktakeFilterCriteria? criteria)
    {
        Applicable = true;
        BeginRun();
        try
        {
            var report = await _service.GetUncostedInventoryPreviewAsync(criteria ?? new StocktakeFilterCriteria());
            Items.Clear();
            foreach (var item in StoreScope.Apply(InventoryPreviewMapper.Map(report), criteria))
                Items.Add(item);
            FinishRun(Items.Count == 0);
        }
        catch (Exception ex)
        {
            Items.Clear();
            AppLog.Error("Stocktake setup: uncosted item check failed", ex);
            FailureMessage = $"Couldn't check costs. {ex.Message}";
            State = CheckCardState.Failed;
        }
        _onChanged();
    }

    [RelayCommand]
    private Task RecheckAsync() => _recheck();
}
