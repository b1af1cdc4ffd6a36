using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Shared date handling for an adjustment step: the adjustment date, the
/// closed-through date it is checked against, and the inline validation
/// message the dialog binds to. The concrete step view-models extend this base.
/// </summary>
public abstract partial class AdjustmentDateFormBase : ObservableObject
{
    [ObservableProperty]
    private DateTime? adjustmentDate;

    // Checked together with the adjustment date by AdjustmentDateRules.
    [ObservableProperty]
    private DateOnly? closedThrough;

    /// <summary>
    /// Inline validation message for the adjustment date, or null when valid.
    /// The concrete steps expose their own date property, so the dialog binds
    /// to this rather than reaching into the step.
    /// </summary>
    public string? DateValidationMessage =>
        AdjustmentDateRules.InlineMessage(AdjustmentDate, ClosedThrough);

    /// <summary>
    /// Full date error for the dialog's save-time guard, or null when valid.
    /// </summary>
    protected string? ValidateDate() => AdjustmentDateRules.Validate(AdjustmentDate, ClosedThrough);

    partial void OnAdjustmentDateChanged(DateTime? value)
    {
        // DateValidationMessage is computed, so it has to be raised by hand whenever either of its
        // inputs changes.
        OnPropertyChanged(nameof(DateValidationMessage));
    }

    partial void OnClosedThroughChanged(DateOnly? value)
    {
        OnPropertyChanged(nameof(DateValidationMessage));
    }
}

/// <summary>
/// One selectable adjustment type in the type dropdown. SEQ_NUM is the real
/// ZENLAVO identity (AdjReasonSeqNum), so there is no id invention here.
/// </summary>
public sealed class AdjustmentTypeChoice
{
    public AdjustmentTypeChoice(int seqNum, string description)
    {
        SeqNum = seqNum;
        Description = description;
        // Upper-cased with the invariant culture, so the display text does not vary with the
        // user's locale.
        DisplayDescription = description.ToUpperInvariant();
    }

    public int SeqNum { get; }

    public string Description { get; }

    /// <summary>
    /// Upper-case rendering of <see cref="Description"/> for display.
    /// </summary>
    public string DisplayDescription { get; }
}

/// <summary>
/// View-model for an adjustment step. A standard step carries a single amount
/// field alongside a DIR = INCREASE/DECREASE toggle; a write-off step removes
/// everything on hand.
/// </summary>
public sealed partial class AdjustmentStepViewModel : AdjustmentDateFormBase
{
    private readonly ResolutionData _resolution;
    private readonly ResolutionDefaults? _defaults;

    // Echoed from the saved AdjustmentConfig when this step is restored. Matched
    // on SEQ_NUM rather than on description text.
    private readonly int? _savedTypeSeqNum;

    // Guards the two-way amount/package sync against re-entry.
    private bool _isSyncingQuantities;

    [ObservableProperty]
    private bool isIncrease;

    [ObservableProperty]
    private AdjustmentTypeChoice selectedAdjustmentType = null!;

    [ObservableProperty]
    private string amountText = "";

    [ObservableProperty]
    private string packageText = "";

    [ObservableProperty]
    private string amountOnHandText = "";

    [ObservableProperty]
    private List<AdjustmentTypeChoice> adjustmentTypes = new List<AdjustmentTypeChoice>();

    public AdjustmentStepViewModel(
        ResolutionData resolution,
        AdjustmentKind kind,
        decimal? overrideAdjustmentAmount = null,
        string? contextMessage = null,
        ResolutionDefaults? defaults = null,
        AdjustmentConfig? saved = null,
        // The other step's saved note, shown read-only beside this one.
        string? counterNote = null)
    {
        _resolution = resolution;
        _defaults = defaults;

        Kind = kind;
        // Blank or whitespace-only text is stored as null, so the dialog can hide the line by
        // checking for null alone.
        ContextMessage = string.IsNullOrWhiteSpace(contextMessage) ? null : contextMessage;
        CounterNote = string.IsNullOrWhiteSpace(counterNote) ? null : counterNote;
        UnitLabel = resolution.Unit;

        HasPackageQuantity = UnitPackageMath.HasPackageQuantity(resolution.ProdCode, resolution.UnitConversion);
        // For example, a conversion of 12.5 with unit "SF" shows "1 package holds 12.50 SF"; the
        // format keeps at least two decimals and at most four.
        PackageInfoText = HasPackageQuantity
            ? $"1 package holds {resolution.UnitConversion:#,##0.00##} {resolution.Unit}"
            : string.Empty;

        // Echo the saved config back only when its mode matches this step's kind -
        // never paint one step's amount or direction onto the other.
        var echoed = saved is not null
            && string.Equals(saved.Mode, ModeFor(kind), StringComparison.OrdinalIgnoreCase)
                ? saved
                : null;

        _savedTypeSeqNum = echoed?.AdjustmentTypeSeqNum;

        // The derived values serve as a fallback, and the standard step replaces them with the
        // saved ones below.
        var (seededAmount, seededDirection) = ResolutionConfigBuilders.DeriveAdjustment(resolution, ModeFor(kind), overrideAdjustmentAmount);

        // Only the standard step takes back the saved amount and direction; a
        // write-off keeps the derived values.
        if (echoed is not null && kind == AdjustmentKind.Standard)
        {
            seededAmount = echoed.Amount;
            seededDirection = echoed.IsIncrease;
        }

        // Seeds the backing fields rather than the properties, so OnIsIncreaseChanged does not run
        // and move the type dropdown before AdjustmentTypes has been filled.
        amountText = seededAmount.ToString("G", CultureInfo.InvariantCulture);
        isIncrease = seededDirection;

        if (HasPackageQuantity && TryParse(amountText, out var seeded))
        {
            packageText = UnitPackageMath.UnitsToPackages(seeded, resolution.UnitConversion!.Value)
                .ToString("G", CultureInfo.InvariantCulture);
        }

        // Saved date first, then the configured default, then today.
        var savedDate = ResolutionConfigBuilders.ParseStoredAdjustmentDate(echoed?.AdjustmentDate);

        // Set through the property so the DateValidationMessage notification fires for the
        // starting date.
        AdjustmentDate = savedDate ?? defaults?.ResolveDate(DateTime.Today) ?? DateTime.Today;

        // Called by hand because the seeded amount and direction went into backing fields and so
        // raised no change that would recalculate.
        RecalculateOnHand();
    }

    public AdjustmentKind Kind { get; }

    /// <summary>
    /// One line under the item header, naming the variance this adjustment
    /// corrects so the operator can see what informed the default values.
    /// Null when the step carries no such context.
    /// </summary>
    public string? ContextMessage { get; }

    /// <summary>
    /// The other step's saved note, shown as a second read-only line so both
    /// operator notes stay visible while editing. Null when the other step is
    /// not configured or carried no note.
    /// </summary>
    public string? CounterNote { get; }

    /// <summary>
    /// False when the item has no package conversion, so the step shows one
    /// quantity rather than two.
    /// </summary>
    public bool HasPackageQuantity { get; }

    /// <summary>
    /// The package/unit reminder shown beside the fields, or an empty string
    /// when there is no package quantity to show. Bound directly rather than
    /// through a converter to keep the dialog's WPF surface small.
    /// </summary>
    public string PackageInfoText { get; }

    public string UnitLabel { get; }

    /// <summary>
    /// WRITE-OFF removes everything on hand, so its amount cannot be changed.
    /// </summary>
    public bool AmountLocked => Kind == AdjustmentKind.WriteOff;

    /// <summary>
    /// WRITE-OFF always removes stock, so its DIR cannot be changed.
    /// </summary>
    public bool DirectionLocked => Kind == AdjustmentKind.WriteOff;

    /// <summary>
    /// Picks the adjustment type to show in the dropdown by precedence: the row
    /// the saved SEQ_NUM names, else the one <see cref="ResolutionDefaults"/>
    /// names for this direction, else the last-used row, else the first row.
    /// </summary>
    public AdjustmentTypeChoice InitialTypeChoice(List<AdjustmentTypeChoice> choices, int lastUsedSeqNum)
    {
        // An empty list returns null, which Validate reports as "Choose an adjustment type."
        if (choices.Count == 0) return null!;

        var defaultSeqNum = _defaults?.TypeFor(ModeFor(Kind), IsIncrease);

        return
            choices.FirstOrDefault(t => t.SeqNum == _savedTypeSeqNum && _savedTypeSeqNum.HasValue)
            ?? choices.FirstOrDefault(t => t.SeqNum == defaultSeqNum && defaultSeqNum.HasValue)
            ?? choices.FirstOrDefault(t => t.SeqNum == lastUsedSeqNum)
            ?? choices[0];
    }

    // Flips the type dropdown to the configured default for the new direction
    // on a standard step; leaves the selection alone when no such row exists.
    private void FollowDirectionDefault(bool isIncrease)
    {
        if (Kind != AdjustmentKind.Standard || _defaults == null)
        {
            return;
        }

        // Only the standard step reaches this line, so the literal matches ModeFor(Kind).
        var target = _defaults.TypeFor("Standard", isIncrease);
        // A null target matches no row, so the selection stays as it is.
        var match = AdjustmentTypes.FirstOrDefault(t => t.SeqNum == target);

        if (match != null)
        {
            SelectedAdjustmentType = match;
        }
    }

    private void RecalculateOnHand()
    {
        // Empty or unparsable text clears the on-hand display instead of showing a value from
        // stale input.
        if (!TryParse(AmountText, out var amount))
        {
            AmountOnHandText = string.Empty;
            return;
        }

        // WRITE-OFF removes everything on hand no matter what the amount or DIR
        // checkbox says, so its corrected amount on hand is zero outright.
        var corrected = Kind == AdjustmentKind.WriteOff
            ? 0m
            : IsIncrease
                ? _resolution.ExpectedQty + amount
                : _resolution.ExpectedQty - amount;

        AmountOnHandText = corrected.ToString("G", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns an inline validation message, or null when the fields are
    /// valid.
    /// </summary>
    public string? Validate()
    {
        if (SelectedAdjustmentType == null)
        {
            return "Choose an adjustment type.";
        }

        // Rejects zero and negative amounts; direction is carried by IsIncrease, never by the
        // sign.
        if (!TryParse(AmountText, out var amount) || amount <= 0)
        {
            return "Enter an adjustment amount greater than zero.";
        }

        if (_resolution.InventorySeqNum == null)
        {
            // No ZENLAVO inventory record exists for this item, so there is
            // nothing to adjust.
            return "This item has no ZENLAVO inventory record to adjust.";
        }

        // Runs the same date rules as the inline DateValidationMessage, so save-time and inline
        // checks agree.
        var dateError = ValidateDate();
        if (dateError != null)
        {
            return dateError;
        }

        // A decrease on the standard step must not go below zero. WRITE-OFF
        // removes everything by design, so it does not fall under this guard.
        if (Kind == AdjustmentKind.Standard && !IsIncrease && _resolution.ExpectedQty - amount < 0)
        {
            return "The adjustment would take the amount on hand below zero.";
        }

        return null;
    }

    /// <summary>
    /// The adjustment mode for a step kind: "WriteOff" for a write-off,
    /// otherwise "Standard".
    /// </summary>
    public static string ModeFor(AdjustmentKind kind) =>
        kind == AdjustmentKind.WriteOff ? "WriteOff" : "Standard";

    public AdjustmentConfig BuildConfig()
    {
        var mode = ModeFor(Kind);

        // Round to 4dp here, so a fractional entry is persisted on a fixed
        // quantum. Read invariant, since the box takes '.' as the decimal
        // separator.
        var amount = Math.Round(
            decimal.Parse(
                AmountText,
                NumberStyles.Number,
                CultureInfo.InvariantCulture),
            4,
            MidpointRounding.AwayFromZero);
        var isIncrease = IsIncrease;
        // Throws if no type is selected; Validate covers that case.
        var typeSeqNum = SelectedAdjustmentType.SeqNum;
        var date = AdjustmentDate ?? throw new InvalidOperationException(
            "The adjustment step has no adjustment date. Validate before building the config.");
        return ResolutionConfigBuilders.BuildAdjustmentConfig(mode, amount, isIncrease, typeSeqNum, date);
    }

    private static bool TryParse(string text, out decimal value) =>
        // Read invariant, never culture - the box takes '.' as the decimal
        // separator, and a culture that reads '.' as a group separator would
        // reject valid input or shift its scale.
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    // Two-way sync between the amount box and the package box. The guard flag
    // keeps each edit to a single pass.
    partial void OnAmountTextChanged(string value)
    {
        // The amount drives the corrected amount on hand, so it recalculates on
        // every change regardless of whether this item has a package at all -
        // hence in front of the HasPackageQuantity guard below.
        RecalculateOnHand();

        // The return is taken while the package handler is writing AmountText, so a package edit
        // never recomputes PackageText from its own derived amount.
        if (_isSyncingQuantities || !HasPackageQuantity)
        {
            return;
        }
        _isSyncingQuantities = true;
        if (TryParse(value, out var amount))
        {
            // A parse failure that is not empty leaves PackageText as it was, so half-typed input
            // such as "1." or "-" does not wipe the other box.
            PackageText = UnitPackageMath.UnitsToPackages(amount, _resolution.UnitConversion!.Value)
                .ToString("G", CultureInfo.InvariantCulture);
        }
        else if (string.IsNullOrEmpty(value))
        {
            PackageText = string.Empty;
        }
        _isSyncingQuantities = false;
    }

    // The reverse direction of the same sync: a package edit sets the amount.
    partial void OnPackageTextChanged(string value)
    {
        if (_isSyncingQuantities || !HasPackageQuantity)
        {
            return;
        }
        _isSyncingQuantities = true;
        if (TryParse(value, out var packages))
        {
            // Setting AmountText here re-enters OnAmountTextChanged, which recalculates on hand
            // but skips the package write-back because the guard flag is still set.
            AmountText = UnitPackageMath.PackagesToUnits(packages, _resolution.UnitConversion!.Value)
                .ToString("G", CultureInfo.InvariantCulture);
        }
        else if (string.IsNullOrEmpty(value))
        {
            AmountText = string.Empty;
        }
        _isSyncingQuantities = false;
    }

    // A DIR toggle flips the on-hand display between adding and removing, and
    // moves the type dropdown to the new direction's default.
    partial void OnIsIncreaseChanged(bool value)
    {
        RecalculateOnHand();
        // Runs after the recalculation; it may change the selected type but does not touch the
        // amount.
        FollowDirectionDefault(value);
    }
}
