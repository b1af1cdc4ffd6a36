/*
 * Declares the dialogs the resolution flow opens. Configure turns a request into a
 * ResolutionConfig, and ReviewManual returns whether the user cancelled, marked an item reviewed
 * or undid a review. The enums name adjustment kinds, dialog entry modes and dialog steps.
 */
using Boost.App.Stocktake.Dialogs;

namespace Boost.App.Stocktake.Dialogs
{
    public interface IResolutionConfigDialogLauncher
    {
        ResolutionConfig Configure(ResolutionConfigRequest request);
        ManualReviewOutcome ReviewManual(ManualReviewRequest request);
    }

    public enum AdjustmentKind
    {
        Standard,
        WriteOff
    }

    public enum ManualReviewOutcome
    {
        Cancel,
        MarkReviewed,
        UndoReview
    }

    public enum ResolutionDialogEntryMode
    {
        FoundInventory,
        AdjustmentOnly
    }

    public enum ResolutionDialogStep
    {
        Summary,
        ColorSelect,
        ProductSearch,
        ReceiveForm,
        Adjustment
    }
}
