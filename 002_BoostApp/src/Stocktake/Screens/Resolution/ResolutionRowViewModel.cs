using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Boost.App.Stocktake.Screens.Resolution;

/// <summary>
/// Wraps a <see cref="ResolutionData"/> with UI-specific state: selection,
/// in-progress flag, and the resolution the operator currently has set.
/// Status label is computed against the live <see cref="SelectedResolution"/>
/// so the badge updates as soon as the operator picks a different option.
/// </summary>
public class ResolutionRowViewModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _lastAttemptFailed;
    private bool _manualReviewed;
    private string _selectedResolution;

    // Keep this aligned with ResolutionLabels. Ready/NotReady are statuses,
    // not selectable resolution values, so they are intentionally absent.
    private static readonly HashSet<string> KnownResolutions = new(StringComparer.OrdinalIgnoreCase)
    {
        ResolutionData.ResMove,
        ResolutionData.ResMoveQtyAdjustment,
        ResolutionData.ResHandledOnPrimary,
        ResolutionData.ResQtyAdjustment,
        ResolutionData.ResWriteOff,
        ResolutionData.ResFoundInventoryAddNewRecord,
        ResolutionData.ResMiscAdjust
    };

    public ResolutionRowViewModel(ResolutionData data)
    {
        Data = data;
        OriginalSystemComment = data.SystemComment ?? string.Empty;
        var variance = data.VarianceType ?? string.Empty;
        // A MOVE-QTY-SRC row whose pair is also its adjustment transaction is treated as a landed
        // move, which limits its choices to the move-with-quantity adjustment or MANUAL.
        var moveLanded = string.Equals(variance, "MOVE-QTY-SRC", System.StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(data.PairedResolutionId)
            && string.Equals(data.PairedResolutionId, data.AdjustResolutionTransId, System.StringComparison.OrdinalIgnoreCase);
        AvailableResolutions = BuildAvailableResolutions(variance, moveLanded);

        // Stored normalized so an old OTHER-ADJ default starts out as MANUAL and is recognized.
        _selectedResolution = NormalizeResolution(data.DefaultResolution);
    }

    public ResolutionData Data { get; }

    /// <summary>
    /// Captured at construction time. Used by the manual-override apply path to restore the
    /// ORIGINAL system-generated message when the operator picks a different (non-MANUAL)
    /// resolution — without relying on a stale UI control. Including this on the ViewModel
    /// (instead of an unrelated dictionary on the screen) means VM identity tracks the row,
    /// so refreshes that re-fetch ResolutionData and rebuild VMs naturally reset this too.
    /// </summary>
    public string OriginalSystemComment { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool LastAttemptFailed
    {
        get => _lastAttemptFailed;
        set
        {
            // The status badge also depends on the failure flag, so both computed status
            // properties must be re-raised.
            if (SetField(ref _lastAttemptFailed, value))
            {
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusBucket));
            }
        }
    }

    /// <summary>
    /// Which user-facing group this row is filtered under. Computed once at
    /// load time from <c>VarianceType</c> (and, for MOVE-DEST, the paired
    /// SOURCE row's <c>VarianceType</c>) so changing the operator's
    /// <see cref="SelectedResolution"/> doesn't move the row between sections.
    /// </summary>
    public ResolutionClassGroup ClassGroup { get; set; }

    /// <summary>
    /// Maps the retired OTHER-ADJ code to MANUAL so already-loaded rows apply
    /// cleanly. New submissions never produce OTHER-ADJ.
    /// </summary>
    public static string? NormalizeResolution(string? resolution)
        => string.Equals(resolution, "OTHER-ADJ", System.StringComparison.OrdinalIgnoreCase)
            ? ResolutionData.ResMiscAdjust
            : resolution;

    public string SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (SetField(ref _selectedResolution, value))
            {
                // Cascade — every dependent value is computed off SelectedResolution
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsConfigurable));
                OnPropertyChanged(nameof(IsManualReviewApplicable));
                OnPropertyChanged(nameof(NeedsManualReview));
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusBucket));
            }
        }
    }

    /// <summary>
    /// Review is only asked for when MANUAL is both the system default and the current choice on an
    /// unsubmitted row; picking MANUAL over a different default needs no review.
    /// </summary>
    public bool IsManualReviewApplicable =>
        !Data.SuccessfulSubmit &&
        CanonicalSelection == ResolutionData.ResMiscAdjust &&
        string.Equals(NormalizeResolution(Data.DefaultResolution), ResolutionData.ResMiscAdjust, System.StringComparison.OrdinalIgnoreCase);

    public bool IsManualReviewed => _manualReviewed;
    public bool NeedsManualReview => IsManualReviewApplicable && !_manualReviewed;

    public void SetManualReviewed(bool reviewed)
    {
        // No-op on an unchanged value, so callers can set it repeatedly without re-raising every
        // status property.
        if (_manualReviewed == reviewed) return;
        _manualReviewed = reviewed;
        RefreshStatus();
    }

    /// <summary>
    /// True when SelectedResolution is a Boost-defined processing value (or the
    /// MANUAL placeholder).
    /// </summary>
    public bool IsRecognized => KnownResolutions.Contains(SelectedResolution);

    /// <summary>
    /// True when the currently-selected resolution has enough data to submit to
    /// ZENLAVO without further user input. Compound resolutions (WRITE-OFF,
    /// QTY-ADJ, MOVE-QTY, FOUND-ADD-NEW-RECORD) are NOT ready when the
    /// corresponding data block is missing — the operator must click Configure
    /// and fill it in. MANUAL selections that still need a review are not ready.
    /// </summary>
    public bool IsReady
    {
        get
        {
            // An unrecognized value, such as a null or unknown default, is never ready.
            if (!IsRecognized) return false;
            return CanonicalSelection switch
            {
                // Plain — always ready if recognized
                ResolutionData.ResMove or ResolutionData.ResHandledOnPrimary => true,

                // Adjustment-based resolutions only require the Adjustment block.
                ResolutionData.ResMoveQtyAdjustment or
                ResolutionData.ResWriteOff or
                ResolutionData.ResQtyAdjustment => Data.ResolutionConfig?.Adjustment is not null,
                ResolutionData.ResFoundInventoryAddNewRecord => Data.ResolutionConfig?.FoundInventory is not null,
                ResolutionData.ResMiscAdjust => !NeedsManualReview,

                _ => true
            };
        }
    }

    /// <summary>
    /// True only for resolutions that have a Configure flow (show a Configure
    /// button). Plain resolutions don't appear as configurable.
    /// </summary>
    public bool IsConfigurable => CanonicalSelection switch
    {
        ResolutionData.ResFoundInventoryAddNewRecord => true,
        ResolutionData.ResQtyAdjustment or ResolutionData.ResWriteOff => true,
        ResolutionData.ResMoveQtyAdjustment => true,
        _ => false
    };

    public string StatusLabel
    {
        get
        {
            // Order sets precedence: a submitted row stays SUBMITTED even if a later attempt
            // failed, and a pending review outranks a failure. StatusBucket below must keep the
            // same order.
            if (Data.SuccessfulSubmit) return "SUBMITTED";
            if (NeedsManualReview) return "NOT READY - Review";
            if (LastAttemptFailed) return "FAILED";
            if (!IsRecognized) return "NOT RECOGNIZED";
            // Configurable resolutions get the "- Configure" suffix so the converter and badge can
            // point the operator at the Configure button.
            if (IsConfigurable)
                return IsReady ? "READY - Configure" : "NOT READY - Configure";
            return IsReady ? "READY" : "NOT READY";
        }
    }

    public ResolutionStatusBucket StatusBucket
    {
        get
        {
            if (Data.SuccessfulSubmit) return ResolutionStatusBucket.Submitted;
            // Pending review is filed with NotReady, as no bucket of its own exists.
            if (NeedsManualReview) return ResolutionStatusBucket.NotReady;
            if (LastAttemptFailed) return ResolutionStatusBucket.Failed;
            if (!IsRecognized) return ResolutionStatusBucket.NotRecognized;
            return IsReady ? ResolutionStatusBucket.Ready : ResolutionStatusBucket.NotReady;
        }
    }

    public bool HasSystemComment => !string.IsNullOrEmpty(Data.SystemComment);

    public List<ResolutionOption> AvailableResolutions { get; }

    public string DefaultResolutionLabel => ResolutionLabels.ForResolution(Data.DefaultResolution);
    public string VarianceTypeLabel => ResolutionLabels.ForVarianceType(Data.VarianceType);

    /// <summary>
    /// Column-friendly displays. <c>Location</c> maps to "Bin" in ZENLAVO. Empty
    /// strings render as blank cells in the DataGrid rather than nulls.
    /// </summary>
    public string LocationDisplay => Data.Location;
    public string ProdCodeDisplay => Data.ProdCode;
    public string RollItemNumDisplay => Data.RollItemNum;
    public string StyleDescDisplay => Data.StyleDesc;
    public string ColorDisplay => Data.Color;
    public string SupplierDisplay => Data.Supplier;
    public string UnitDisplay => Data.Unit;
    public decimal ExpectedQty => Data.ExpectedQty;
    public decimal CountedQty => Data.CountedQty;
    public decimal? OriginalCost => Data.OriginalCost;
    public decimal? VarianceDollars => Data.VarianceDollars;
    public decimal? SubmittedQty => Data.SubmittedQty;

    // Package conversion (Expected Pkgs / Counted Pkgs). Units per package from
    // the variance's own unit conversion. Blank (not zero) when unknown, so the
    // column renders empty.
    public decimal? UnitConversion => Data.UnitConversion;
    public decimal? UpdatedGrossValue => Data.UpdatedGrossValue;

    /// <summary>
    /// Blank when there is no package quantity for this product. Example: ExpectedQty 120 with
    /// UnitConversion 12 shows roughly 10.00, depending on UnitPackageMath; the format keeps two
    /// decimals and shows up to four.
    /// </summary>
    public string ExpectedPkgsDisplay => UnitPackageMath.HasPackageQuantity(Data.ProdCode, Data.UnitConversion)
        ? UnitPackageMath.UnitsToPackages(Data.ExpectedQty, Data.UnitConversion!.Value).ToString("#,##0.00##")
        : string.Empty;

    public string CountedPkgsDisplay => UnitPackageMath.HasPackageQuantity(Data.ProdCode, Data.UnitConversion)
        ? UnitPackageMath.UnitsToPackages(Data.CountedQty, Data.UnitConversion!.Value).ToString("#,##0.00##")
        : string.Empty;

    /// <summary>
    /// Re-fires every computed property in the binding chain — call this after
    /// any state change that should update the badge without changing the
    /// underlying property (e.g. <see cref="SetManualReviewed"/>).
    /// </summary>
    public void RefreshStatus()
    {
        // Also re-raises LastAttemptFailed and HasSystemComment, which SelectedResolution's own
        // cascade leaves out.
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsConfigurable));
        OnPropertyChanged(nameof(IsManualReviewApplicable));
        OnPropertyChanged(nameof(IsManualReviewed));
        OnPropertyChanged(nameof(NeedsManualReview));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusBucket));
        OnPropertyChanged(nameof(HasSystemComment));
        OnPropertyChanged(nameof(LastAttemptFailed));
    }

    private static List<ResolutionOption> BuildAvailableResolutions(string varianceType, bool moveLanded)
    {
        // Checked before the variance switch because a landed move is itself MOVE-QTY-SRC and must
        // get its own list.
        if (moveLanded)
        {
            return
            [
                Option(ResolutionData.ResMoveQtyAdjustment),
                Option(ResolutionData.ResMiscAdjust)
            ];
        }

        // Exact, case-sensitive match: a variance type in another case falls to the default and
        // offers MANUAL only. MOVE-DEST alone offers no MANUAL, since it is handled on the primary
        // row.
        return varianceType switch
        {
            "MOVE-SRC" =>
            [
                Option(ResolutionData.ResMove),
                Option(ResolutionData.ResMiscAdjust)
            ],
            "MOVE-DEST" =>
            [
                Option(ResolutionData.ResHandledOnPrimary)
            ],
            "MOVE-QTY-SRC" =>
            [
                Option(ResolutionData.ResMoveQtyAdjustment),
                Option(ResolutionData.ResMiscAdjust)
            ],
            "SPLIT-A" =>
            [
                Option(ResolutionData.ResQtyAdjustment),
                Option(ResolutionData.ResMiscAdjust)
            ],
            "SPLIT-B" or "FOUND" =>
            [
                Option(ResolutionData.ResFoundInventoryAddNewRecord),
                Option(ResolutionData.ResMiscAdjust)
            ],
            "NOT-FOUND" =>
            [
                Option(ResolutionData.ResWriteOff),
                Option(ResolutionData.ResMiscAdjust)
            ],
            "QTY" =>
            [
                Option(ResolutionData.ResQtyAdjustment),
                Option(ResolutionData.ResMiscAdjust)
            ],
            _ =>
            [
                Option(ResolutionData.ResMiscAdjust)
            ]
        };
    }

    private static ResolutionOption Option(string resolution)
        => new(resolution, ResolutionLabels.ForResolution(resolution));

    // The known spelling of the selection when it matches one ignoring case; otherwise the selection as is.
    private string CanonicalSelection =>
        SelectedResolution is not null && KnownResolutions.TryGetValue(SelectedResolution, out var known)
            ? known
            : SelectedResolution;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false when nothing changed, so the dependent-property cascades in the setters
        // only fire on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// One row in a resolution ComboBox. Disabled entries surface in the dropdown
/// but can't be selected — they document why a resolution exists upstream
/// without flooding the operator with the full enum every time.
/// </summary>
public class ResolutionOption(string value, string displayLabel, bool isEnabled = true)
{
    public string Value { get; } = value;
    public string DisplayLabel { get; } = displayLabel;
    public bool IsEnabled { get; } = isEnabled;
}
