namespace Boost.App.Stocktake.Reporting;

/// <summary>
/// One resolution that actually landed — the input to the summary report.
/// </summary>
public sealed record CommittedResolution
{
    /// <summary>
    /// Required, like AcceptedResolution, CountedQty and SuccessfulSubmit; the nullable members may
    /// be left unset. Equality covers every member, so two resolutions for one item that differ
    /// only in SuccessfulSubmit compare unequal.
    /// </summary>
    public required string ItemId { get; init; } = string.Empty;
    /// <summary>The resolution vocabulary value (Qty/Sidemark/Location).</summary>
    public required string AcceptedResolution { get; init; } = string.Empty;
    /// <summary>What the count spreadsheet said.</summary>
    public required decimal CountedQty { get; init; }
    /// <summary>What the physical scan saw — null when the item was never scanned.</summary>
    public decimal? SubmittedQty { get; init; }
    /// <summary>counted − expected; null when either leg is unknown.</summary>
    public decimal? VarianceQty { get; init; }
    /// <summary>The destination Location for a Location resolution; null otherwise.</summary>
    public string? DestinationLocation { get; init; }
    /// <summary>Set for a Spreadsheet1↔Spreadsheet2 duplicate divergence; null otherwise. Surfaced in the audit.</summary>
    public string? PairedResolutionId { get; init; }
    /// <summary>
    /// False when the ScanningInventory POST (or its response read) failed
    /// even if the resolution committed. Recorded, not blocking.
    /// </summary>
    public required bool SuccessfulSubmit { get; init; }
}
