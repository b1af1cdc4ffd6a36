using System;

namespace Boost.App.Reports.MarginReview
{
    /// <summary>
    /// Pure-logic helpers: single-line highlight classification and its
    /// display labels.
    /// </summary>
    public static class MarginHighlight
    {
        public const string Discount = "DISCOUNT";

        /// <summary>
        /// Single-line highlight (applied to the Highlight column and the whole
        /// row). A discount line that is the order's only line outranks the
        /// cost-based kinds; a zero sale with positive cost is checked before
        /// negative cost.
        /// </summary>
        public static LineHighlight ForLine(decimal sale, decimal cost, string? styleItem, int linesOnOrder)
        {
            // Only a lone discount line counts; a discount beside other lines falls through to the
            // cost checks.
            if (linesOnOrder == 1 && MarginClassifier.IsStyleItem(styleItem, Discount))
                return LineHighlight.DiscountOnly;

            // Checked before negative cost, so with zero sale a positive cost is reported as cost
            // without a sale; a negative cost with zero sale still reaches the next check.
            if (sale == 0m && cost > 0m)
                return LineHighlight.CostNoSale;

            if (cost < 0m)
                return LineHighlight.NegativeCost;

            return LineHighlight.None;
        }

        /// <summary>
        /// None and any unlisted kind show as an empty label.
        /// </summary>
        public static string Label(LineHighlight highlight) => highlight switch
        {
            LineHighlight.NegativeCost => "Negative cost",
            LineHighlight.CostNoSale => "Cost, no sale",
            LineHighlight.DiscountOnly => "Discount only",
            _ => "",
        };

        /// <summary>
        /// True when only one order of a multi-member group is in range.
        /// </summary>
        public static bool IsPartialGroup(int ordersInRange, int groupMembers) =>
            ordersInRange == 1 && groupMembers > 1;
    }

    /// <summary>
    /// One billing group for the download builder: its name, band, lines,
    /// and its order and line counts.
    /// </summary>
    public sealed record MarginBillingGroup(
        string Name,
        string Band,
        System.Data.DataTable Lines,
        int OrderCount,
        int LineCount);

}
