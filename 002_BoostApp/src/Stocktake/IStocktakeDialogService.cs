namespace Boost.App.Stocktake;

public class StocktakeFilterCriteria
{
    /// <summary>
    /// True if all available product codes were selected (means no product code filter).
    /// </summary>
    public bool AllProductCodesSelected { get; init; }
    /// <summary>
    /// Empty lists mean no filter on that dimension; for product codes the AllProductCodesSelected
    /// flag carries the same meaning.
    /// </summary>
    public List<string> Locations { get; init; } = new();
    public List<string> ProductCodes { get; init; } = new();
    public List<int> StoreIds { get; init; } = new();
}

public class StocktakeSessionRequest
{
    public string Name { get; init; } = string.Empty;
    public StocktakeFilterCriteria FilterCriteria { get; init; } = new();
    public List<string> ExcludedItemCodes { get; set; } = new();
    public StocktakeSessionOptions Options { get; init; } = new();
}
