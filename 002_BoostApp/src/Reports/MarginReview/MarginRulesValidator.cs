using System.Collections.Generic;
using System.Globalization;

using Boost.App.Core.Data;

namespace Boost.App.Reports.MarginReview;

/* MARGIN RULES VALIDATION
 *
 * The three maintenance pages (rules, store names, fee items) are ordinary
 * windows that edit plain row collections. The save gesture hands one of those
 * collections here before anything touches the workbook. A valid result is the
 * same MarginRulesData shape the builder consumes; an invalid one is the full
 * list of problems so the office user can fix them in one pass rather than one
 * error at a time.
 */

/// <summary>Validation of the three margin maintenance screens.</summary>
public static class MarginRulesValidator
{
    /*
     * Reviewable priorities, in display order. The rules engine reads these
     * exact words back, so the page offers only this list rather than taking
     * free text.
     */
    public static readonly string[] Priorities = ["High", "Standard", "Low"];

    /// <summary>
    /// Validate the three grids together. Returns the rows to save, or the
    /// problems found when there are any.
    /// </summary>
    public static (MarginRulesData? Data, List<string> Errors) Validate(MarginRulesEdit edit)
    {
        // Every check below appends to this one list, so a single save reports all problems across
        // the four grids instead of stopping at the first.
        var errors = new List<string>();

        var rules = Rules(edit.Rules, errors);
        var storeNames = StoreNames(edit.StoreNames, errors);
        var feeItems = Texts(edit.FeeItems, "Excluded fee items", errors,
            value => new MarginExcludedFeeItem { StyleItem = value });
        var customers = Texts(edit.Customers, "Excluded customers", errors,
            value => new MarginExcludedCustomer { NameContains = value });

        var data = new MarginRulesData(rules, storeNames, feeItems, customers);

        // Data is built even when errors exist, but only handed back when the list is empty; a
        // caller never sees a partial table alongside problems.
        return (errors.Count == 0 ? data : null, errors);
    }

    /* RULES */

    /// <summary>Validate every rule row, reporting each problem by row number.</summary>
    private static List<MarginRule> Rules(List<MarginRuleEditItem> items, List<string> errors)
    {
        var rules = new List<MarginRule>();
        var orders = new HashSet<int>();

        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // The error count is noted here so a row is dropped from the result when any of its
            // own checks failed, without undoing other rows' reports.
            var problems = errors.Count;
            var label = $"Rules row {index + 1}";

            if (!int.TryParse(item.RuleOrder.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var ruleOrder))
            {
                errors.Add($"{label}: Order must be a whole number.");
            }
            else
            {
                // Once the order reads, later messages name the rule by its Order rather than by
                // its grid position, since that is how users find it.
                label = $"Rule {ruleOrder}";
                // HashSet.Add returns false on a repeat, so the second and later rows sharing an
                // Order are reported; the first one is kept as the owner.
                if (!orders.Add(ruleOrder))
                {
                    errors.Add($"{label}: another rule already has this Order.");
                }
            }

            var classification = item.Classification.Trim();
            if (classification.Length == 0)
            {
                errors.Add($"{label}: Classification is required.");
            }
            // Blank and too long are checked separately; only one can fire for a given value, but
            // both use the trimmed text.
            if (classification.Length > 40)
            {
                errors.Add($"{label}: Classification exceeds 40 characters.");
            }

            /*
             * Priority is chosen from a fixed list in the screen, so a direct
             * comparison in addition is enough; the match is not case sensitive
             * because Excel cells are often retyped.
             */
            var priority = System.Array.Find(Priorities, candidate =>
                candidate.Equals(item.ReviewPriority.Trim(), System.StringComparison.OrdinalIgnoreCase));
            // Array.Find returns the canonical spelling from Priorities, so "high" typed in a cell
            // is stored as "High".
            if (priority is null)
            {
                errors.Add($"{label}: Review Priority must be High, Standard or Low.");
            }

            var lineStyleItem = item.LineStyleItem.Trim();
            if (lineStyleItem.Length > 100)
            {
                errors.Add($"{label}: Line StyleItem exceeds 100 characters.");
            }
            var notes = item.Notes.Trim();
            if (notes.Length > 200)
            {
                errors.Add($"{label}: Notes exceeds 200 characters.");
            }

            /*
             * The ranges are entered as displayed: dollars for Sales and Cost,
             * and a percentage for GP%. They are stored as a decimal fraction,
             * which is how the engine compares them against already stored
             * fractions. Keeping that conversion on input alone means the
             * maintenance table never shows raw fractions to an office user.
             */
            var salesMin = Bound(item.SalesMin, 1, "Sales From", label, errors);
            // Each bound is read even after an earlier one fails, so one pass reports every bad
            // bound in the row.
            var salesMax = Bound(item.SalesMax, 1, "Sales To", label, errors);
            var costMin = Bound(item.CostMin, 1, "Cost From", label, errors);
            var costMax = Bound(item.CostMax, 1, "Cost To", label, errors);
            // Divisor 100 turns an entered percentage into a fraction: 12.5 becomes 0.125.
            var gpMin = Bound(item.GPPercentMin, 100, "GP% From", label, errors);
            var gpMax = Bound(item.GPPercentMax, 100, "GP% To", label, errors);

            /*
             * A range whose start is above its end, or whose two ends are the
             * same while one of them excludes, can never match a line; it would
             * be a rule that silently never fires. Both are rejected rather than
             * stored, so the stored table keeps the guarantee the engine relies
             * on.
             */
            Range("Sales", salesMin, item.SalesMinInclusive, salesMax, item.SalesMaxInclusive, label, errors);
            // Range skips any side that is blank or failed to read, so an open-ended or already
            // reported bound adds no second message.
            Range("Cost", costMin, item.CostMinInclusive, costMax, item.CostMaxInclusive, label, errors);
            Range("GP%", gpMin, item.GPPercentMinInclusive, gpMax, item.GPPercentMaxInclusive, label, errors);

            // Any problem added since this row began means the row is left out of the saved rules.
            if (errors.Count > problems)
            {
                continue;
            }

            // Reaching here means the priority was found, so the null-forgiving operator holds;
            // blank optional texts are stored as null rather than empty.
            rules.Add(new MarginRule
            {
                RuleOrder = ruleOrder,
                Classification = classification,
                ReviewPriority = priority!,
                SalesMin = salesMin,
                SalesMinInclusive = item.SalesMinInclusive,
                SalesMax = salesMax,
                SalesMaxInclusive = item.SalesMaxInclusive,
                CostMin = costMin,
                CostMinInclusive = item.CostMinInclusive,
                CostMax = costMax,
                CostMaxInclusive = item.CostMaxInclusive,
                GPPercentMin = gpMin,
                GPPercentMinInclusive = item.GPPercentMinInclusive,
                GPPercentMax = gpMax,
                GPPercentMaxInclusive = item.GPPercentMaxInclusive,
                LineStyleItem = lineStyleItem.Length > 0 ? lineStyleItem : null,
                Active = item.Active,
                Notes = notes.Length > 0 ? notes : null
            });
        }

        return rules;
    }

    /// <summary>
    /// Read one dollar-or-percentage bound into a decimal fraction. Blank is no
    /// bound; an unreadable or unrounded value is reported, because the rest of
    /// the rule cannot be checked until this one reads cleanly.
    /// </summary>
    private static decimal? Bound(string text, int divisor, string name, string label, List<string> errors)
    {
        //Users type currency signs and percent signs as readily as bare digits, so strip them before reading
        var value = text.Replace("$", "").Replace("%", "").Trim();
        // A blank cell, including one holding only "$" or "%", means the range is open on this
        // side.
        if (value.Length == 0)
        {
            return null;
        }

        // Invariant culture fixes "." as the decimal point; NumberStyles.Number also accepts
        // thousands separators such as "1,250.00".
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var entered))
        {
            errors.Add($"{label}: {name} is not a number.");
            return null;
        }

        // For percentages 12.345 gives 0.12345, which fails the four-place check below; dollars
        // are divided by 1 and keep their own places.
        var fraction = entered / divisor;

        /*
         * The fraction carries four decimal places, two of them from the
         * percentage itself, so anything finer is unstorable and rejected rather
         * than rounded away behind the user's back.
         */
        if (fraction != decimal.Round(fraction, 4))
        {
            // Four places of fraction equal two places of percentage, hence the differing limit
            // named in the message.
            errors.Add($"{label}: {name} has more than {(divisor == 100 ? 2 : 4)} decimal places.");
            return null;
        }
        return fraction;
    }

    /// <summary>Check that a From bound does not sit above, or off, its To bound.</summary>
    private static void Range(string name, decimal? min, bool minInclusive, decimal? max, bool maxInclusive,
        string label, List<string> errors)
    {
        if (min is not { } lower || max is not { } upper)
        {
            return;
        }
        // Equal ends are allowed only when both are inclusive: 5 to 5 with >= and <= matches
        // exactly 5, any other pairing matches nothing.
        if (lower > upper)
        {
            errors.Add($"{label}: {name} From is above {name} To.");
        }
        else if (lower == upper && !(minInclusive && maxInclusive))
        {
            errors.Add($"{label}: {name} From and To are the same, so they need >= and <= or the rule can never match.");
        }
    }

    /* STORE NAMES */

    /// <summary>
    /// Validate the user-maintained store names, reporting each problem by row
    /// number.
    /// </summary>
    private static List<MarginStoreName> StoreNames(List<MarginStoreNameEditItem> items, List<string> errors)
    {
        var names = new List<MarginStoreName>();
        var stores = new HashSet<int>();

        for (var index = 0; index < items.Count; index++)
        {
            var label = $"Store names row {index + 1}";
            var name = items[index].Name.Trim();
            // As with rules, a row joins the result only when it added no new errors.
            var problems = errors.Count;

            if (!int.TryParse(items[index].Store.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var store))
            {
                // An unreadable store leaves store at zero, but the row is then skipped, so zero
                // is never saved.
                errors.Add($"{label}: Store must be a store number.");
            }
            else if (!stores.Add(store))
            {
                errors.Add($"{label}: store {store} is listed twice.");
            }

            if (name.Length == 0)
            {
                errors.Add($"{label}: Name is required.");
            }
            if (name.Length > 100)
            {
                errors.Add($"{label}: Name exceeds 100 characters.");
            }

            if (errors.Count == problems)
            {
                names.Add(new MarginStoreName { Store = store, Name = name });
            }
        }
        return names;
    }

    /* EXCLUSION LISTS */

    /// <summary>
    /// Validate an exclusion list: one text column, no blanks, every value
    /// within the 100 characters the staging tables allow, and no value listed
    /// twice. The comparison the builder makes against these values is ordinal
    /// and case sensitive, so two values that differ only in case would both be
    /// kept here while only one of them ever matched; they are refused as
    /// duplicates rather than allowed to behave inconsistently.
    /// </summary>
    private static List<T> Texts<T>(List<MarginTextEditItem> items, string table,
        List<string> errors, System.Func<string, T> create)
    {
        var values = new List<T>();
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < items.Count; index++)
        {
            var label = $"{table} row {index + 1}";
            var value = items[index].Value.Trim();

            if (value.Length == 0)
            {
                errors.Add($"{label}: cannot be blank.");
                // Each failing row gets exactly one message; later checks are skipped so a blank
                // value is not also reported as a duplicate.
                continue;
            }
            if (value.Length > 100)
            {
                errors.Add($"{label}: exceeds 100 characters.");
                continue;
            }
            // The set ignores case, so "Acme" after "ACME" is refused as a repeat.
            if (!seen.Add(value))
            {
                errors.Add($"{label}: '{value}' is listed twice.");
                continue;
            }
            values.Add(create(value));
        }
        return values;
    }
}
