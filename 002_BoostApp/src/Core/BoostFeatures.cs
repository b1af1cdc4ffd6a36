using System;
using System.Collections.Generic;

namespace Boost.App.Core;

/// <summary>
/// Feature codes; the <c>BOOST.REPORTS.*</c> codes below (e.g. <see cref="GpComparison"/>)
/// each gate a report.
/// </summary>
public static class BoostFeatures
{
    /// <summary>
    /// Each report code sits directly under BOOST.REPORTS, so ResolveAccessEntry maps it to that
    /// module as a sub-feature.
    /// </summary>
    public const string GpComparison = "BOOST.REPORTS.GPCOMPARISON";
    public const string QuoteConversion = "BOOST.REPORTS.QC";
    public const string SupplierSummary = "BOOST.REPORTS.SUPPSUMM";
    public const string HrDeductions = "BOOST.REPORTS.HRDEDUCT";
    public const string RescheduledJobs = "BOOST.REPORTS.RESCHEDJOBS";
    public const string InvAdjustments = "BOOST.REPORTS.INVADJ";
    public const string MonthEndInventoryBalance = "BOOST.REPORTS.MEIBR";

    public const string QuanedorCustom = "BOOST.CCNZCUSTOM";
    public const string QuanedorCwFpReport = "BOOST.CCNZCUSTOM.CWFPREPORT";
    public const string QuanedorCwFpPriv = "BOOST.CCNZCUSTOM.CWFPPRIV";
    public const string QuanedorEmSecurity = "BOOST.CCNZCUSTOM.EMSECURITY";
    public const string QuanedorMarginReview = "BOOST.CCNZCUSTOM.MARGINREVIEW";
    public const string QuanedorMarginRules = "BOOST.CCNZCUSTOM.MARGINRULES";

    /// <summary>
    /// The parent BOOST.STOCKTAKE is listed; ADMIN resolves as a sub-feature of it.
    /// </summary>
    public const string Stocktake = "BOOST.STOCKTAKE.ADMIN";
    public const string AiAssistant = "BOOST.AI";

    public const string AutoAp = "BOOST.AUTOAP";
    public const string Samples = "BOOST.SAMPLES";

    /// <summary>
    /// BOOST.REPORTS.EOM resolves under Reports as a sub-feature, though IsHostedPortalFeature
    /// treats it on its own.
    /// </summary>
    public const string EomReports = "BOOST.REPORTS.EOM";

    public const string UpdateCosts = "BOOST.TOOLS.UPDATECOSTS";
    public const string InventoryMaintenance = "BOOST.TOOLS.INVTRYCLEANUP";

    /// <summary>
    /// Resolves a code to the entry it is listed under: a code that is itself in
    /// <see cref="FeatureDisplayNames"/> resolves to that feature with no sub-feature;
    /// otherwise, when its parent code is listed, to the parent with the code as the
    /// sub-feature. Blank or unknown codes resolve to <c>null</c>.
    /// </summary>
    public static (string Feature, string? SubFeature)? ResolveAccessEntry(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;
        // Lookup uses the dictionary's default ordinal, case-sensitive comparer, so codes must
        // match exactly in case.
        if (FeatureDisplayNames.ContainsKey(code))
            return (code, null);

        // Only one level is climbed: "A.B.C.D" resolves only if "A.B.C" is listed, never "A.B".
        var parent = ParentCodeOf(code);
        return parent is not null && FeatureDisplayNames.ContainsKey(parent)
            ? (parent, code)
            : null;
    }

    /// <summary>True for the Auto-AP, Samples and EOM reports features.</summary>
    public static bool IsHostedPortalFeature(string? feature) =>
        feature is AutoAp or Samples or EomReports;

    /// <summary><c>BOOST.CCNZCUSTOM.EMSECURITY</c> → <c>BOOST.CCNZCUSTOM</c>;
    /// <c>BOOST.REPORTS.QC</c> → <c>BOOST.REPORTS</c>;
    /// <c>BOOST</c> (no dot) → <c>null</c>. Purely lexical: the split is at the last dot.</summary>
    public static string? ParentCodeOf(string code)
    {
        var dot = code.LastIndexOf('.');
        // dot > 0 rather than >= 0, so a leading dot like ".X" yields null instead of an empty
        // parent.
        return dot > 0 ? code[..dot] : null;
    }

    /// <summary>
    /// Module code → display name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FeatureDisplayNames = new Dictionary<string, string>
    {
        ["BOOST.REPORTS"] = "Reports",
        ["BOOST.CCNZCUSTOM"] = "QUANEDOR Custom Modules",
        ["BOOST.STOCKTAKE"] = "Stocktake",
        ["BOOST.TOOLS"] = "Tools",
        ["BOOST.AI"] = "AI Assistant",
        ["BOOST.AUTOAP"] = "Auto-AP",
        ["BOOST.SAMPLES"] = "Samples",
    };
}
