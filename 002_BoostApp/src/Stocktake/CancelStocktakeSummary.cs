namespace Boost.App.Stocktake;

/// <summary>
/// The three figures a canceled-from-Resolution stocktake is ended with, and the
/// plain language that goes with them, so the cancel prompt, its wait wording,
/// and the description written onto the stocktake all say the same thing.
/// </summary>
public sealed record CancelStocktakeSummary(int ProcessedCount, int NotProcessedCount, int PartialCount)
{
    /// <summary>
    /// This states the consequence of canceling and how to build a correct
    /// report, and is the whole of the cancel confirmation's detail. The counts
    /// under it tell the operator what to expect, so it does not repeat them.
    /// </summary>
    public const string Explanation =
        "This stocktake has reached the Resolution stage, so canceling it does not "
        + "discard it. It is completed as an aborted stocktake: resolutions already "
        + "processed stay in ZENLAVO, the rest are recorded as Not Processed, and the "
        + "reports are generated. This cannot be undone.";

    /// <summary>
    /// The processed, not processed, and partial lines the prompt reads and the
    /// completion log records. The partial count is added only when some rows
    /// are partial, so that it does not ask about rows the stocktake does not
    /// have, and so a restated line is never shown a second time.
    /// </summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            var lines = new List<string>
            {
                $"Resolutions processed: {ProcessedCount:N0}",
                $"Not processed: {NotProcessedCount:N0}"
            };

            // Partial rows are an extra category beside the processed and not-processed counts, so
            // with none the prompt shows exactly two lines.
            if (PartialCount > 0)
            {
                // N0 groups thousands with the current culture's separator, so 1234 reads as
                // "1,234" in an English culture.
                lines.Add($"Move successful; adjustment not processed: {PartialCount:N0}");
            }

            return lines;
        }
    }
}
