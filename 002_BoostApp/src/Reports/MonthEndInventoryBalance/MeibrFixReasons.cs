namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// The fixes the corrected report (Boost) applies, each with its code, labels and marker letter.
///
/// A corrected row carries a comma-joined list of codes, so a line corrected by two fixes lists both;
/// <see cref="Parse" /> splits it.
/// </summary>
public static class MeibrFixReasons
{
    /// <summary>
    /// One fix: its code, the short label a cell is flagged with, the full explanation, and its marker letter.
    /// </summary>
    private sealed record Reason(string Code, string ShortLabel, string FullText, string Marker);

    /// <summary>Every fix the app applies, corrected report (Boost) only.</summary>
    private static readonly Reason[] Reasons =
    [
        new(
            "ADJ_REVERSED",
            "Later adjustment reversed",
            "Includes a stock adjustment dated after the report date that the ZENLAVO report does not reverse",
            "A"),
        new(
            "STORE_AT_DATE",
            "Store at month end",
            "Shown under the store that held it at the report date; it moved store later",
            "B"),
        new(
            "RESV_AT_DATE",
            "Reserved at month end",
            "Reserved quantity as at the report date, not today",
            "C"),
        new(
            "ERRM_NO_DELTKT",
            "ERRM line without delivery ticket",
            "ERRM line job-costed without a delivery ticket; counted out of stock from its cut date",
            "D"),
        new(
            "LINES_AT_DATE",
            "On hand at month end",
            "Quantity on hand at the report date counted the way the inventory value lines count it: an order line" +
                " leaves stock when delivered (ERRM) or cut, not when stock was allocated to it",
            "E"),
        new(
            "ADJ_IN_RCVD",
            "Received excludes adjustments",
            "Received quantity without the stock adjustments the ZENLAVO report added to it, so stock written off" +
                " is not subtracted as uncosted",
            "F"),
    ];

    /// <summary>Every code the app knows, in marker order.</summary>
    public static IReadOnlyList<string> KnownCodes { get; } =
        [.. Reasons.Select(r => r.Code)];

    /// <summary>The codes a row's FixReason carries, in order; empty when it carries none.</summary>
    public static IReadOnlyList<string> Parse(string? fixReason) =>
        string.IsNullOrWhiteSpace(fixReason)
            ? []
            : fixReason.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The short label a corrected cell is flagged with; the code itself if the app does not know it.</summary>
    public static string ShortLabel(string code) => Find(code)?.ShortLabel ?? code;

    /// <summary>The full explanation of the fix; the code itself if the app does not know it.</summary>
    public static string FullText(string code) => Find(code)?.FullText ?? code;

    /// <summary>The marker letter of this fix; the code itself if the app does not know it.</summary>
    public static string Marker(string code) => Find(code)?.Marker ?? code;

    /// <summary>
    /// The match is exact and case-sensitive, so a code differing only in case counts as unknown
    /// and its lookups return the code itself.
    /// </summary>
    private static Reason? Find(string code) => Reasons.FirstOrDefault(r => r.Code == code);
}
