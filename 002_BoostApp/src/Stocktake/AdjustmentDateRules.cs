using System;
using System.Globalization;

namespace Boost.App.Stocktake;

// A wizard must not commit an adjustment dated inside a closed ZENLAVO journal period.
public static class AdjustmentDateRules
{
    public const string InvalidDateMessage = "Enter a valid adjustment date.";
    public const string MissingDateMessage = "Enter an adjustment date.";

    /// <summary>
    /// Dates before this are treated as invalid entries rather than checked against the closed
    /// period.
    /// </summary>
    public static readonly DateTime MinimumDate = new DateTime(1980, 1, 2);

    // The message to show for a chosen adjustment date, or null when it is fine.
    public static string? Validate(DateTime? date, DateOnly? closedThrough)
    {
        if (date is not { } value) return MissingDateMessage;
        // Checked before the closed-period rule, which itself ignores dates this early.
        if (value < MinimumDate) return InvalidDateMessage;
        return ClosedPeriodMessage(value, closedThrough);
    }

    // The closed-period message for display alongside the date field, as the inline
    // sibling of Validate. Null when there is no date to check.
    public static string? InlineMessage(DateTime? date, DateOnly? closedThrough)
    {
        // A missing date gives no inline message; the missing-date text comes only from Validate.
        if (date is not { } value) return null;
        return ClosedPeriodMessage(value, closedThrough);
    }

    public static string? ClosedPeriodMessage(DateTime date, DateOnly? closedThrough)
    {
        // With no closed-through date known, every date is accepted.
        if (closedThrough is not { } closed || date < MinimumDate) return null;
        // Only the date part is compared, and the closed-through day itself is rejected: closed
        // through 31 Mar 2024 makes 31 Mar invalid and 1 Apr valid.
        if (DateOnly.FromDateTime(date) > closed) return null;
        return "The ZENLAVO journal is closed through " + Format(closed) + ". Choose a later date.";
    }

    // Shown when the default adjustment date is itself inside a closed period.
    public static string? DefaultDateClosedMessage(DateTime date, DateOnly? closedThrough)
    {
        // Non-null here implies closedThrough has a value, which makes the null-forgiving access
        // below hold.
        if (ClosedPeriodMessage(date, closedThrough) is null) return null;
        return "The default adjustment date falls in a closed ZENLAVO journal period (closed through " +
               Format(closedThrough!.Value) + "). Configure a later date.";
    }

    private static string Format(DateOnly date) => date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
}
