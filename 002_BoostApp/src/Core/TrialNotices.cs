/*
 * Builds the trial-expiry sentences shown to the user from lists of trial entitlement records. For
 * picks the trials that apply to one feature code, matching Code case-insensitively and finding
 * parents through BoostFeatures.ParentCodeOf. Text and Summary turn a list into one sentence that
 * names the trial ending first, with its local end date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Boost.App.Core.Models;

namespace Boost.App.Core;

public static class TrialNotices
{
    // Active trials for the code itself, or, among the module trials, for its parent module.
    public static IReadOnlyList<TrialEntitlementInfo> For(
        string? code,
        IReadOnlyList<TrialEntitlementInfo> trialFeatures,
        IReadOnlyList<TrialEntitlementInfo> trialSubFeatures)
    {
        if (string.IsNullOrWhiteSpace(code))
            return Array.Empty<TrialEntitlementInfo>();
        // For example, BOOST.CCNZCUSTOM.EMSECURITY has the parent BOOST.CCNZCUSTOM, so a module
        // trial with that code is included. A sub-feature trial must match the code itself.
        var parent = BoostFeatures.ParentCodeOf(code);
        // Sub-feature matches come first in the returned list, followed by module matches.
        return trialSubFeatures.Where(t => Matches(t, code))
            .Concat(trialFeatures.Where(t => Matches(t, code)
                || (parent is not null && Matches(t, parent))))
            .ToList();
    }

    /// <summary>
    /// Returns null for an empty list; when several trials share the earliest ExpiresAt, the first
    /// one in list order wins.
    /// </summary>
    public static TrialEntitlementInfo? Soonest(IReadOnlyList<TrialEntitlementInfo> trials) =>
        trials.MinBy(t => t.ExpiresAt);

    public static string DisplayName(TrialEntitlementInfo trial) =>
        string.IsNullOrWhiteSpace(trial.Name) ? trial.Code : trial.Name!;

    // Null when there is nothing active; otherwise the shared sentence naming the one
    // that ends first.
    public static string? Text(IReadOnlyList<TrialEntitlementInfo> trials)
    {
        var soonest = Soonest(trials);
        return soonest is null ? null
            : $"{(trials.Count == 1 ? $"Your trial of {DisplayName(soonest)} ends on {EndDate(soonest)}."
                : $"The first of your {trials.Count} trials, {DisplayName(soonest)}, ends on {EndDate(soonest)}.")} Contact support to continue using it after that date.";
    }

    public static string? Summary(
        IReadOnlyList<TrialEntitlementInfo> trialFeatures,
        IReadOnlyList<TrialEntitlementInfo> trialSubFeatures)
    {
        var all = trialFeatures.Concat(trialSubFeatures).ToList();
        // With zero or one trial this falls back to Text, which gives null or the single-trial
        // sentence. Two or more trials get the count-based summary.
        if (all.Count <= 1)
            return Text(all);
        var soonest = Soonest(all)!;
        return $"You have {all.Count} active trials; the first, {DisplayName(soonest)}, ends on {EndDate(soonest)}.";
    }

    private static bool Matches(TrialEntitlementInfo trial, string code) =>
        string.Equals(trial.Code, code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats with the invariant culture: day without a leading zero, abbreviated English month
    /// name, four-digit year.
    /// </summary>
    private static string EndDate(TrialEntitlementInfo trial) =>
        trial.ExpiresAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
}
