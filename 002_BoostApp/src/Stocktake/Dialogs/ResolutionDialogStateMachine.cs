using System;
using System.Collections.Generic;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Pure step navigation for <see cref="ResolutionConfigDialog"/>, split out so the routing decisions can be
/// checked without a window running.
/// </summary>
/// <remarks>
/// Which product the dialog is resolving controls which steps it runs: an item whose product and color are already
/// known skips straight to the receive form, and one whose product alone is known goes to the color step instead of
/// the product search. This class does no I/O.
/// </remarks>
public sealed class ResolutionDialogStateMachine
{
    private readonly ResolutionDialogEntryMode _entryMode;
    private bool _productKnown;
    private bool _colorKnown;
    private bool _productMissing;
    private bool _resumeSavedProduct;

    /// <summary>
    /// Builds the sequence one opening of the dialog will walk.
    /// </summary>
    public ResolutionDialogStateMachine(ResolutionDialogEntryMode entryMode, int? priceListSeqNum, int? colorSeqNum, int? savedPriceListSeqNum = null)
    {
        _entryMode = entryMode;
        // Zero and negative sequence numbers count as unknown, the same as null, so only a
        // positive number skips a step.
        _productKnown = priceListSeqNum.HasValue && priceListSeqNum.Value > 0;
        _colorKnown = colorSeqNum.HasValue && colorSeqNum.Value > 0;

        // Only the found-inventory opening can resume a saved product; for an adjustment-only
        // opening a saved sequence number is ignored.
        _resumeSavedProduct = entryMode == ResolutionDialogEntryMode.FoundInventory &&
            savedPriceListSeqNum.HasValue && savedPriceListSeqNum.Value > 0;
        // The adjustment-only opening starts on its one step and never visits the Summary.
        CurrentStep = entryMode == ResolutionDialogEntryMode.AdjustmentOnly
            ? ResolutionDialogStep.Adjustment
            : ResolutionDialogStep.Summary;
    }

    /// <summary>
    /// True when this opening should steer back onto a product saved with the resolution, while still letting the
    /// person choose differently.
    /// </summary>
    public bool ResumesSavedProduct => _resumeSavedProduct;

    /// <summary>
    /// Stops this opening steering back onto a product saved with the resolution. Called when that product no longer
    /// exists in ZENLAVO or is no longer active, so the dialog falls back to the ordinary unclassified sequence.
    /// </summary>
    public void DropSavedProduct() => _resumeSavedProduct = false;

    /// <summary>
    /// Marks the product and color as nothing ZENLAVO can use, for the dialog to steer off the screens that push them.
    /// </summary>
    public void ProductNotInZenlavo()
    {
        // Clearing both flags sends the Summary to the product search on its next move, because
        // the color cannot be kept once the product is dropped.
        _productKnown = false;
        _colorKnown = false;
        _productMissing = true;
    }

    /// <summary>
    /// The light note the Summary shows under the recognition banner, naming the screen it routes to.
    /// </summary>
    public string SummaryRoutingMessage
    {
        get
        {
            // Checked first, so a resolution saved before still shows the resume note even when
            // the product is also known or missing.
            if (_resumeSavedProduct)
            {
                return "This resolution was configured before. Select Next to review the saved receiving details.";
            }

            if (_productMissing)
            {
                return "ZENLAVO no longer has this item's product or color. Select Next to search for the product.";
            }

            if (_productKnown && _colorKnown)
            {
                return "ZENLAVO recognizes this product and color. Select Next to fill in the receiving details.";
            }

            if (_productKnown)
            {
                return "ZENLAVO recognizes this product but not the color. Select Next to choose a color.";
            }

            return "ZENLAVO does not recognize this product. Select Next to search for it.";
        }
    }

    /// <summary>
    /// The reason shown after the saved product turns out to be unusable, followed by where Next goes from here,
    /// as one message in full sentences.
    /// </summary>
    public string SavedProductUnusableMessage(bool colorProblem)
    {
        string reason = colorProblem
            ? "The color saved for this resolution is no longer on the product in ZENLAVO."
            : "The product saved for this resolution could not be loaded from ZENLAVO.";

        // Relies on the current step being the Summary or a step before the receive form; called
        // on a final step, PeekNext throws.
        return PeekNext() switch
        {
            ResolutionDialogStep.ColorSelect => $"{reason} Select Next to choose a color.",
            ResolutionDialogStep.ReceiveForm =>
                $"{reason} Select Next to continue with this item's product; the saved receiving details need to be entered again.",
            _ => $"{reason} {(colorProblem ? "Select Next to choose the product and color again." : "Select Next to choose the product again.")}"
        };
    }

    /// <summary>The step currently on screen.</summary>
    public ResolutionDialogStep CurrentStep { get; private set; }

    /// <summary>True on one of the two steps that carry the final confirmation button.</summary>
    public bool IsFinalStep => CurrentStep is ResolutionDialogStep.ReceiveForm or ResolutionDialogStep.Adjustment;

    /// <summary>
    /// True when Back is allowed. Not the same as "a previous step exists": the adjustment-only opening starts on its
    /// only step and cannot be walked anywhere from there.
    /// </summary>
    public bool CanGoBack => _entryMode == ResolutionDialogEntryMode.FoundInventory && CurrentStep != ResolutionDialogStep.Summary;

    /// <summary>
    /// The steps this opening actually runs, in order.
    /// </summary>
    public IReadOnlyList<ResolutionDialogStep> StepSequence
    {
        get
        {
            // Must list the same steps, in the same order, that PeekNext and MoveBack walk, or the
            // shown progress and the real route disagree.
            if (_entryMode == ResolutionDialogEntryMode.AdjustmentOnly)
            {
                return [ResolutionDialogStep.Adjustment];
            }

            if (_resumeSavedProduct)
            {
                // The product search stays in the sequence so that Back from the receive form can still replace
                // the saved product.
                return [ResolutionDialogStep.Summary, ResolutionDialogStep.ProductSearch, ResolutionDialogStep.ReceiveForm];
            }

            if (_productKnown && _colorKnown)
            {
                return [ResolutionDialogStep.Summary, ResolutionDialogStep.ReceiveForm];
            }

            if (_productKnown)
            {
                return [ResolutionDialogStep.Summary, ResolutionDialogStep.ColorSelect, ResolutionDialogStep.ReceiveForm];
            }

            return [ResolutionDialogStep.Summary, ResolutionDialogStep.ProductSearch, ResolutionDialogStep.ReceiveForm];
        }
    }

    /// <summary>The step Next would move to, without moving.</summary>
    public ResolutionDialogStep PeekNext()
    {
        return CurrentStep switch
        {
            ResolutionDialogStep.Summary when _resumeSavedProduct => ResolutionDialogStep.ReceiveForm,
            ResolutionDialogStep.Summary when _productKnown && _colorKnown => ResolutionDialogStep.ReceiveForm,
            ResolutionDialogStep.Summary when _productKnown => ResolutionDialogStep.ColorSelect,
            ResolutionDialogStep.Summary => ResolutionDialogStep.ProductSearch,
            ResolutionDialogStep.ColorSelect => ResolutionDialogStep.ReceiveForm,
            ResolutionDialogStep.ProductSearch => ResolutionDialogStep.ReceiveForm,
            _ => throw new InvalidOperationException($"There is no step after {CurrentStep}.")
        };
    }

    /// <summary>
    /// Moves forward to the step <see cref="PeekNext"/> names.
    /// </summary>
    public void MoveNext() => CurrentStep = PeekNext();

    /// <summary>
    /// Moves back, used only while <see cref="CanGoBack"/> is true. Backing out of an opened screen lands on
    /// whatever came before it, so the steps the item already recognized are still skipped on the way back.
    /// </summary>
    public void MoveBack()
    {
        // Mirrors the routes in PeekNext so Back retraces Next; the Summary and the Adjustment
        // step have nothing before them and throw.
        CurrentStep = CurrentStep switch
        {
            ResolutionDialogStep.ColorSelect => ResolutionDialogStep.Summary,
            ResolutionDialogStep.ProductSearch => ResolutionDialogStep.Summary,
            // Backing onto a saved product's receive form goes to whichever screen changes that product, so that a
            // different choice still replaces it rather than skipping straight past it.
            ResolutionDialogStep.ReceiveForm when _resumeSavedProduct => ResolutionDialogStep.ProductSearch,
            ResolutionDialogStep.ReceiveForm when _productKnown && _colorKnown => ResolutionDialogStep.Summary,
            ResolutionDialogStep.ReceiveForm when _productKnown => ResolutionDialogStep.ColorSelect,
            ResolutionDialogStep.ReceiveForm => ResolutionDialogStep.ProductSearch,
            _ => throw new InvalidOperationException($"There is no step before {CurrentStep}.")
        };
    }

    /// <summary>The title each step shows to the user.</summary>
    public static string TitleOf(ResolutionDialogStep step)
    {
        return step switch
        {
            ResolutionDialogStep.Summary => "Item details",
            ResolutionDialogStep.ColorSelect => "Choose a color",
            ResolutionDialogStep.ProductSearch => "Find the product",
            ResolutionDialogStep.ReceiveForm => "Receive the inventory",
            ResolutionDialogStep.Adjustment => "Adjust the quantity",
            _ => step.ToString()
        };
    }

    /// <summary>
    /// Maps the stocktake resolution code the page picked to the kind of entry the dialog offers.
    /// </summary>
    /// <remarks>
    /// Anything that is not the identified-inventory code falls through to the adjustment opening.
    /// </remarks>
    public static (ResolutionDialogEntryMode EntryMode, AdjustmentKind AdjustmentKind) MapEntry(string selectedResolution)
    {
        // Codes are compared without regard to case, so "found-add-new-record" also opens the
        // found-inventory sequence.
        if (IsCode(selectedResolution, "FOUND-ADD-NEW-RECORD"))
        {
            return (ResolutionDialogEntryMode.FoundInventory, AdjustmentKind.Standard);
        }

        // Every code other than found inventory, including unknown ones, opens the adjustment
        // step; only WRITE-OFF changes its kind.
        AdjustmentKind kind = IsCode(selectedResolution, "WRITE-OFF") ? AdjustmentKind.WriteOff : AdjustmentKind.Standard;
        return (ResolutionDialogEntryMode.AdjustmentOnly, kind);
    }

    /// <summary>
    /// Carries the note an adjustment-only resolution opened with into the Adjust the quantity screen.
    /// </summary>
    public static string? AdjustmentStepNote(ResolutionDialogEntryMode entryMode, string? note)
    {
        // A whitespace-only note counts as no note, and the found-inventory opening never carries
        // one into its steps.
        if (entryMode != ResolutionDialogEntryMode.AdjustmentOnly || string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        return note;
    }

    /// <summary>
    /// True when a resolution code is the one given, ignoring case.
    /// </summary>
    public static bool IsCode(string selectedResolution, string code)
    {
        // Throws when the code passed in is null, since Equals is called on it.
        return selectedResolution.Equals(code, StringComparison.OrdinalIgnoreCase);
    }
}
