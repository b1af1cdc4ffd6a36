namespace Boost.App.Reports.MarginReview;

/// <summary>
/// Storage abstraction for the Margin Review settings (SKU overrides, class
/// exceptions, gross min/max).
/// </summary>
public interface IMarginRulesRepository
{
    /// <summary>
    /// Loads the SKU overrides, class exceptions and gross min/max limits.
    /// </summary>
    Task<MarginRulesData> LoadAsync();
    Task SaveAsync(MarginRulesData data);
}
