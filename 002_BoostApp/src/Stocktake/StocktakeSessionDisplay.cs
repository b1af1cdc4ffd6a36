/*
 * Turns store codes into badge labels: duplicate codes are dropped, and a code with no non-blank
 * display mapping is shown as its number; null input gives an empty list.
 */
namespace Boost.App.Stocktake;

public static class StocktakeSessionDisplay
{
    public static List<string> FormatStoreBadges(
        IEnumerable<int>? storeCodes,
        IReadOnlyDictionary<int, string> displayCodesByStoreCode) =>
        storeCodes?
            .Distinct()
            .Select(code => displayCodesByStoreCode.TryGetValue(code, out var display) && !string.IsNullOrWhiteSpace(display)
                ? display
                : code.ToString())
            .ToList() ?? [];
}
