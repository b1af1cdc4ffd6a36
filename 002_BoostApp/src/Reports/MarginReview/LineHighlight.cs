namespace Boost.App.Reports.MarginReview;

/// <summary>
/// UI/detail highlight tier for a transaction line, ranked by data-quality severity:
/// NegativeCost (sale ≤ 0) &gt; CostNoSale (cost &gt; 0 but sale = 0) &gt;
/// DiscountOnly (sale &gt; 0 but discount ≥ sale). None = none of these.
/// The unit-margin band (LowCritical..High) is computed separately and never
/// paired with a highlight.
/// </summary>
public enum LineHighlight
{
    /// <summary>
    /// Highlights are ranked by severity; None means no data-quality issue was found.
    /// </summary>
    None,
    NegativeCost,
    CostNoSale,
    DiscountOnly
}
