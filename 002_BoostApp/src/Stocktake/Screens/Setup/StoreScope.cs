namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>The preview rows inside the stores the criteria name; no stores named means every store.</summary>
public static class StoreScope
{
    public static IEnumerable<InventoryPreviewItem> Apply(IEnumerable<InventoryPreviewItem> items, StocktakeFilterCriteria? criteria) =>
        criteria is { StoreIds.Count: > 0 } ? items.Where(i => criteria.StoreIds.Contains(i.StoreCode)) : items;
}
