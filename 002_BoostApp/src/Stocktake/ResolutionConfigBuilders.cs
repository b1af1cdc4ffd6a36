using System.Collections.Generic;
using System.Globalization;

namespace Boost.App.Stocktake;

/// <summary>
/// Pure helpers for the resolution-configuration dialog: assembling the
/// cloud-side adjustment configuration, auto-applying a resolution's
/// default, and parsing stored config values. No HTTP, DB, WPF, or
/// settings-file dependencies, so every decision stays unit-testable.
/// </summary>
public static class ResolutionConfigBuilders
{
    /// <summary>
    /// Mode strings are compared with ordinal equality everywhere below, so callers must pass these
    /// constants exactly; any other value is treated as Standard.
    /// </summary>
    public const string ModeStandard = "Standard";
    public const string ModeWriteOff = "WriteOff";

    /// <summary>
    /// Formats an adjustment date as the yyyy-MM-dd string the cloud stores.
    /// </summary>
    public static string FormatAdjustmentDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a stored yyyy-MM-dd adjustment date; null when absent or invalid.
    /// </summary>
    public static DateTime? ParseStoredAdjustmentDate(string? value)
    {
        // A null or whitespace-only value fails TryParseExact, so absent and blank both yield
        // null. Trimming lets " 2024-03-31 " parse while "2024-3-31" does not.
        if (!DateTime.TryParseExact(value?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed))
            return null;
        return parsed;
    }

    /// <summary>
    /// Whether a saved resolution is safe to resume. Qty-based resolutions
    /// derive live from the found-color list; a saved product with rows but
    /// no matching saved color would create a match-qty change from empty,
    /// so the caller must fall back to defaults instead.
    /// </summary>
    public static bool IsSavedProductResumable(int productColorCount, bool savedColorFound) =>
        productColorCount == 0 || savedColorFound;

    /// <summary>
    /// Builds an adjustment configuration. WriteOff forces Decrease; an
    /// adjustment always uses its absolute magnitude (the cloud rejects a
    /// zero or negative amount). The type is required by the cloud
    /// validator, so the caller must pass a resolved, active type.
    /// </summary>
    public static AdjustmentConfig BuildAdjustmentConfig(string mode, decimal amount, bool isIncrease,
        int adjustmentTypeSeqNum, DateTime adjustmentDate) => new()
    {
        Mode = mode,
        Amount = Math.Abs(amount),
        IsIncrease = mode != ModeWriteOff && isIncrease,
        AdjustmentTypeSeqNum = adjustmentTypeSeqNum,
        AdjustmentDate = FormatAdjustmentDate(adjustmentDate)
    };

    /// <summary>
    /// Derives the adjustment magnitude and direction for a qty-based
    /// resolution. WriteOff removes the full expected quantity; otherwise the
    /// magnitude is the count difference, overridable at configuration time.
    /// Direction follows the override's sign, or the count difference when
    /// there is no override.
    /// </summary>
    public static (decimal Amount, bool IsIncrease) DeriveAdjustment(ResolutionData resolution, string mode,
        decimal? overrideAmount = null)
    {
        // WriteOff ignores the override and the variance entirely and always decreases by the full
        // expected quantity, e.g. expected 12.5 gives (12.5, false).
        if (mode == ModeWriteOff)
            return (resolution.ExpectedQty, false);

        // A missing VarianceQty counts as zero, which later makes the default builder return null.
        // An override replaces the variance magnitude but keeps its sign for the direction test
        // below.
        var countDiff = overrideAmount ?? Math.Abs(resolution.VarianceQty ?? 0m);
        // An override of zero counts as a decrease, and with no override equal counted and
        // expected quantities also count as a decrease; either way the amount is zero.
        var isIncrease = overrideAmount.HasValue
            ? overrideAmount.Value > 0m
            : resolution.CountedQty > resolution.ExpectedQty;
        // The magnitude is always non-negative, so an override of -3 yields (3, false) and one of
        // 3 yields (3, true).
        return (Math.Abs(countDiff), isIncrease);
    }

    /// <summary>
    /// Maps a resolution display label to its adjustment mode. Mirrors the
    /// WriteOff detection in the configuration dialog, so the dialog and the
    /// auto-default path agree on which resolutions are reductions.
    /// </summary>
    public static string ModeForResolution(string selectedResolution) =>
        selectedResolution.Equals("WRITE-OFF", StringComparison.OrdinalIgnoreCase)
            ? ModeWriteOff
            : ModeStandard;

    /// <summary>
    /// Resolutions that defer to the configured org defaults: Quantity
    /// Adjustment, Write Off and Move Inventory (Qty Diff). Every other
    /// resolution opens its task settings directly.
    /// </summary>
    public static bool IsAutoDefaultable(string selectedResolution) =>
        selectedResolution.Equals("QTY-ADJ", StringComparison.OrdinalIgnoreCase)
        || selectedResolution.Equals("WRITE-OFF", StringComparison.OrdinalIgnoreCase)
        || selectedResolution.Equals("MOVE-QTY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the configured org default for a resolution, or null when the
    /// task settings dialog should open instead (no default for the branch,
    /// or the amount did not assemble into a valid config).
    /// </summary>
    public static AdjustmentConfig? BuildDefaultAdjustmentConfig(ResolutionData resolution,
        string selectedResolution, decimal? overrideAmount, ResolutionDefaults defaults,
        IReadOnlySet<int> availableTypeSeqNums, DateTime today)
    {
        if (!IsAutoDefaultable(selectedResolution))
            return null;

        // Skip the auto-default when the variance carries no inventory
        // identifier; the dialog's own warning still applies when it opens.
        if (resolution.InventorySeqNum == null)
            return null;

        // Only the exact WRITE-OFF label becomes WriteOff; QTY-ADJ and MOVE-QTY both use Standard.
        var mode = ModeForResolution(selectedResolution);
        var (amount, isIncrease) = DeriveAdjustment(resolution, mode, overrideAmount);
        // Rounding happens before the zero check, so a difference like 0.00004 rounds to 0 and
        // opens the dialog instead of producing a zero adjustment. Example: 2.34565 becomes
        // 2.3457.
        amount = Math.Round(amount, 4, MidpointRounding.AwayFromZero);
        if (amount <= 0m)
            return null;

        // A standard decrease that would drive the expected quantity negative
        // has nothing safe to default, so the dialog opens.
        if (mode == ModeStandard && !isIncrease && resolution.ExpectedQty - amount < 0m)
            return null;

        // The default type must be positive and in the caller's active set; a configured but
        // inactive type falls back to the dialog rather than sending an adjustment the cloud
        // validator would reject.
        var typeSeqNum = defaults.TypeFor(mode, isIncrease);
        if (typeSeqNum is null or <= 0 || !availableTypeSeqNums.Contains(typeSeqNum.Value))
            return null;

        return BuildAdjustmentConfig(mode, amount, isIncrease, typeSeqNum.Value,
            defaults.ResolveDate(today));
    }
}

/// <summary>
/// Org-configured adjustment-type defaults: the product owner sets these in
/// Boost Web so the org consistently uses the same types. The selected
/// resolution's default is auto-applied; the user is steered to settings only
/// when none is configured.
/// </summary>
public sealed class ResolutionDefaults
{
    public const string CurrentDateRule = "CurrentDate";
    public const string EndOfPreviousMonthRule = "EndOfPreviousMonth";

    /// <summary>
    /// Shared empty instance: every type is null, so TypeFor always returns null and no
    /// auto-default is ever built from it.
    /// </summary>
    public static readonly ResolutionDefaults None = new();

    public int? QtyIncreaseAdjTypeSeqNum { get; init; }
    public int? QtyReductionAdjTypeSeqNum { get; init; }
    public int? WriteOffAdjTypeSeqNum { get; init; }
    public AdjustmentDateRule DateRule { get; init; }

    public static ResolutionDefaults FromData(ResolutionDefaultsData? data) => data is null
        ? None
        : new ResolutionDefaults
        {
            QtyIncreaseAdjTypeSeqNum = data.QtyIncreaseAdjTypeSeqNum,
            QtyReductionAdjTypeSeqNum = data.QtyReductionAdjTypeSeqNum,
            WriteOffAdjTypeSeqNum = data.WriteOffAdjTypeSeqNum,
            DateRule = ParseDateRule(data.AdjustmentDateRule)
        };

    /// <summary>
    /// Anything other than EndOfPreviousMonth, including null or an unknown rule, resolves to
    /// CurrentDate, so a stored value the client does not recognise silently uses today.
    /// </summary>
    public static AdjustmentDateRule ParseDateRule(string? value) =>
        string.Equals(value, EndOfPreviousMonthRule, StringComparison.OrdinalIgnoreCase)
            ? AdjustmentDateRule.EndOfPreviousMonth
            : AdjustmentDateRule.CurrentDate;

    /// <summary>
    /// Round-trips with ParseDateRule: every enum value other than EndOfPreviousMonth is written as
    /// CurrentDate.
    /// </summary>
    public static string FormatDateRule(AdjustmentDateRule rule) => rule == AdjustmentDateRule.EndOfPreviousMonth
        ? EndOfPreviousMonthRule
        : CurrentDateRule;

    /// <summary>
    /// For EndOfPreviousMonth, the last day of the month preceding
    /// <paramref name="today"/>'s month; otherwise <paramref name="today"/>'s date.
    /// </summary>
    public static DateTime ResolveDate(AdjustmentDateRule rule, DateTime today) =>
        rule == AdjustmentDateRule.EndOfPreviousMonth
            ? new DateTime(today.Year, today.Month, 1).AddDays(-1)
            : today.Date;

    /// <summary>
    /// For EndOfPreviousMonth, a today of 15 March 2024 resolves to 29 February 2024, and a today
    /// in January resolves to 31 December of the previous year.
    /// </summary>
    public DateTime ResolveDate(DateTime today) => ResolveDate(DateRule, today);

    /// <summary>
    /// The configured adjustment type for a mode and direction; null when
    /// none is configured for that branch.
    /// </summary>
    public int? TypeFor(string mode, bool isIncrease) => mode == ResolutionConfigBuilders.ModeWriteOff
        ? WriteOffAdjTypeSeqNum
        : isIncrease ? QtyIncreaseAdjTypeSeqNum : QtyReductionAdjTypeSeqNum;
}
