using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>One row of the final review list, with a checkbox that leaves the item out of the count.</summary>
public sealed partial class ReviewRowViewModel : ObservableObject
{
    private readonly Action onExclusionChanged;

    public ReviewRowViewModel(InventoryPreviewItem item, Action onExclusionChanged)
    {
        this.onExclusionChanged = onExclusionChanged;
        Item = item;
    }

    public InventoryPreviewItem Item { get; }

    [ObservableProperty] private bool _isExcluded;

    /// <summary>
    /// Runs for each change of the checkbox, so the owner can recount exclusions straight away.
    /// </summary>
    partial void OnIsExcludedChanged(bool value) => onExclusionChanged();
}
