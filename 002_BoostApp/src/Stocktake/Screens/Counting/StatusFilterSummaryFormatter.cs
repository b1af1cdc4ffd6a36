/*
 * Builds the short text for the status filter button from the checked labels.
 */
namespace Boost.App.Stocktake.Screens.Counting;

internal static class StatusFilterSummaryFormatter
{
	private const int MaxLabelsShown = 2;

	public static string Format(
		IReadOnlyList<string> selectedLabels,
		int totalOptionCount,
		string allLabel = "All statuses")
	{
		// Example: 3 of 5 checked gives "A, B +1 more"; none checked or all checked gives
		// allLabel.
		if (selectedLabels.Count == 0 || selectedLabels.Count >= totalOptionCount)
		{
			return allLabel;
		}

		if (selectedLabels.Count <= MaxLabelsShown)
		{
			return string.Join(", ", selectedLabels);
		}

		var shown = string.Join(", ", selectedLabels.Take(MaxLabelsShown));
		var remaining = selectedLabels.Count - MaxLabelsShown;
		return $"{shown} +{remaining} more";
	}
}
