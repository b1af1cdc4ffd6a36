using System;
using System.Collections.Generic;
using System.Linq;
using Boost.App.Core.Data;

namespace Boost.App.Reports.MarginReview
{
    /// <summary>
    /// The slice of one order that margin review judges: its header number,
    /// the group head it belongs to (null for an ordinary order),
    /// and its detail lines' sales, cost and item/style texts.
    /// </summary>
    public sealed record MarginOrder(
        int HeaderSeqNum,
        int? GroupHeadSeqNum,
        decimal Sales,
        decimal Cost,
        IReadOnlyCollection<string> StyleItems);

    public sealed record MarginClassification(
        string Classification,
        string ReviewPriority,
        int RuleOrder);

    /// <summary>
    /// Data-driven order classification. The thresholds live in the
    /// margin-rule table as plain sales/cost/GP columns; the first active
    /// rule in rule order that matches decides the classification.
    /// </summary>
    public static class MarginClassifier
    {
        // GP% is a share of sales. The signed-sales denominator classifies a
        // reversal (negative sales) the same way as the sale it reverses.
        public static decimal? GpPercent(decimal sales, decimal cost) =>
            sales == 0 ? null : (sales - cost) / sales;

        public static MarginClassification? Classify(
            IEnumerable<MarginRule> rules,
            decimal sales,
            decimal cost,
            IReadOnlyCollection<string> styleItems)
        {
            return ClassifyActive(ActiveInOrder(rules), sales, cost, styleItems);
        }

        // Ordering + Active filter shared by the classification paths —
        // sorted once, not per order.
        private static List<MarginRule> ActiveInOrder(IEnumerable<MarginRule> rules)
        {
            // Inactive rules drop out before ordering, so their rule order never affects which
            // rule wins.
            return rules.Where(r => r.Active).OrderBy(r => r.RuleOrder).ToList();
        }

        private static MarginClassification? ClassifyActive(
            List<MarginRule> activeRules,
            decimal sales,
            decimal cost,
            IReadOnlyCollection<string> styleItems)
        {
            decimal? gp = GpPercent(sales, cost);
            // The first matching active rule in rule order wins, so a broad rule placed early
            // shadows every narrower rule after it; null when no rule matches.
            MarginRule? match = activeRules.FirstOrDefault(r => Matches(r, sales, cost, gp, styleItems));
            return match is null ? null : new MarginClassification(match.Classification, match.ReviewPriority, match.RuleOrder);
        }

        public static Dictionary<int, MarginClassification> ClassifyOrders(
            IReadOnlyCollection<MarginRule> rules,
            IReadOnlyCollection<MarginOrder> orders)
        {
            List<MarginRule> active = ActiveInOrder(rules);
            var results = new Dictionary<int, MarginClassification>(orders.Count);

            // Orders with no group head are classified one by one on their own totals.
            foreach (var o in orders.Where(o => o.GroupHeadSeqNum == null))
                results[o.HeaderSeqNum] = ClassifyActive(active, o.Sales, o.Cost, o.StyleItems);

            // Group members are judged on summed sales and cost plus all their item texts, and
            // every member gets the same result, so one order's margin never stands alone inside
            // its group.
            foreach (var group in orders.Where(o => o.GroupHeadSeqNum != null).GroupBy(o => o.GroupHeadSeqNum))
            {
                List<MarginOrder> members = group.ToList();
                MarginClassification? g = ClassifyActive(
                    active,
                    members.Sum(o => o.Sales),
                    members.Sum(o => o.Cost),
                    members.SelectMany(o => o.StyleItems).ToList());

                foreach (MarginOrder m in members)
                    results[m.HeaderSeqNum] = g;
            }

            return results;
        }

        /// <summary>
        /// Trailing spaces and letter case are ignored, so "discount  " equals "DISCOUNT"; a null
        /// style item never matches.
        /// </summary>
        public static bool IsStyleItem(string? styleItem, string item) =>
            string.Equals(styleItem?.TrimEnd(), item.TrimEnd(), StringComparison.OrdinalIgnoreCase);

        private static bool Matches(MarginRule r, decimal sales, decimal cost, decimal? gp, IReadOnlyCollection<string> styleItems) =>
            Within(sales, r.SalesMin, r.SalesMinInclusive, r.SalesMax, r.SalesMaxInclusive)
            && Within(cost, r.CostMin, r.CostMinInclusive, r.CostMax, r.CostMaxInclusive)
            && Within(gp, r.GPPercentMin, r.GPPercentMinInclusive, r.GPPercentMax, r.GPPercentMaxInclusive)
            && (string.IsNullOrWhiteSpace(r.LineStyleItem)
                || styleItems.Any(s => IsStyleItem(s, r.LineStyleItem!)));

        private static bool Within(decimal? value, decimal? min, bool minInclusive, decimal? max, bool maxInclusive)
        {
            // A bound pair with neither end set matches anything, including a null GP% from zero
            // sales.
            if (min is null && max is null) return true;
            // With any bound set, a null value fails, so a GP% rule never matches a zero-sales
            // order.
            if (value is null) return false;
            // An exclusive minimum rejects a value equal to it; an inclusive one keeps it. With
            // min 0.20 exclusive, GP% 0.20 fails.
            if (min is not null && (minInclusive ? value < min : value <= min)) return false;
            if (max is not null && (maxInclusive ? value > max : value >= max)) return false;
            return true;
        }
    }
}
