using System;
using System.Collections.Generic;
using System.Windows;
using Boost.App.Core.Interfaces;
using Boost.App.UI.Windows;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Owns the two dialogs a stocktake resolution opens through. The caller hands over a finished request and gets
/// back a finished configuration or the review outcome, so every owner window and result check lives in one
/// place instead of being pasted into each screen that needs one.
/// </summary>
public sealed class ResolutionConfigDialogLauncher : IResolutionConfigDialogLauncher
{
    private IStocktakeCloudApiClient api;
    private IOrganizationApiClient orgApi;

    public ResolutionConfigDialogLauncher(IStocktakeCloudApiClient apiClient, IOrganizationApiClient orgApiClient)
    {
        api = apiClient;
        orgApi = orgApiClient;
    }

    /// <summary>
    /// Opens the configuration dialog over the window that owns the caller. Null when it was cancelled.
    /// </summary>
    public ResolutionConfig? Configure(ResolutionConfigRequest request)
    {
        // The owner is resolved on every call, not cached in the constructor, so the dialog sits
        // over whichever window is current when the resolution is opened.
        Window owner = DialogOwner.Resolve();
        ResolutionConfigDialog dialog = new(request, api, orgApi) { Owner = owner };
        var confirmed = dialog.ShowDialog();
        // ShowDialog returns a nullable bool; closing with the window button gives false or null,
        // and both count as cancelled, so only an explicit true hands back the result.
        return confirmed != true ? null : dialog.Result;
    }

    /// <summary>
    /// Opens the manual review notice over the caller and returns what the reviewer did with it.
    /// </summary>
    public ManualReviewOutcome ReviewManual(ManualReviewRequest request)
    {
        Window owner = DialogOwner.Resolve();
        ManualReviewDialog dialog = new(request) { Owner = owner };
        // The return of ShowDialog is ignored here because the outcome is read from the dialog
        // itself, whether it was confirmed or closed.
        dialog.ShowDialog();
        return dialog.Outcome;
    }
}

/// <summary>
/// Everything <see cref="ResolutionConfigDialog"/> needs to resolve one item, except the API client itself.
/// </summary>
public sealed class ResolutionConfigRequest
{
    public required ResolutionData Resolution { get; init; }
    public required string SelectedResolution { get; init; }
    /// <summary>
    /// Defaults to empty rather than null so the dialog can use the session id and note without
    /// null checks when a caller sets neither.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public decimal? OverrideAdjustmentAmount { get; init; }
    public string? PairedMoveContext { get; init; }
    public decimal? ReceiveGrossCost { get; init; }
    public ResolutionDefaults Defaults { get; init; }
    public DateOnly? ClosedThrough { get; init; }

    /// <summary>
    /// Stores this stocktake may put the resolved inventory into.
    /// </summary>
    public IReadOnlyList<int> SessionStoreCodes { get; init; } = Array.Empty<int>();

    /// <summary>
    /// True when this dialog opens over a resolution that can no longer be changed.
    /// </summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    /// Why <see cref="ReadOnly"/> is set, for the dialog to display.
    /// </summary>
    public string? ReadOnlyReason { get; init; }

    /// <summary>
    /// The message shown once a purchase order has been saved in ZENLAVO and the stocktake can no longer be edited.
    /// </summary>
    public static string PurchaseOrderLockReason(string purchaseOrderNumber)
    {
        // A blank or whitespace number falls back to the wording without a number instead of
        // leaving a gap in the sentence, and a number with padding is trimmed before it is shown.
        if (string.IsNullOrWhiteSpace(purchaseOrderNumber))
        {
            return "A purchase order has been saved in ZENLAVO, so this configuration can no longer change.";
        }

        return $"Purchase order {purchaseOrderNumber.Trim()} has been saved in ZENLAVO, so this configuration can no longer change.";
    }
}

/// <summary>
/// Everything <see cref="ManualReviewDialog"/> needs to record that one item was looked at.
/// </summary>
public sealed class ManualReviewRequest
{
    /// <summary>The reason shown when the action has nothing recorded against the item yet.</summary>
    public const string GenericReason = "Boost set this row to Manual Adjustment. Nothing is written to ZENLAVO for it, so check the item and make any change in ZENLAVO yourself.";

    public required string ItemSummary { get; init; }

    /// <summary>
    /// The reason the action itself recorded against the item.
    /// </summary>
    public string SystemComment { get; init; } = string.Empty;

    /// <summary>
    /// True when the item has already been reviewed.
    /// </summary>
    public bool AlreadyReviewed { get; init; }

    /// <summary>
    /// A comment of only whitespace counts as nothing recorded and shows the generic reason; any
    /// other comment is shown trimmed.
    /// </summary>
    public string Reason => string.IsNullOrWhiteSpace(SystemComment) ? GenericReason : SystemComment.Trim();
}
