namespace Boost.App.Stocktake;

/// <summary>
/// The organisation's stocktake-wide settings, organisation-wide for every
/// stocktake this organisation runs rather than for one. Pure so the carried-
/// forward/dirty bookkeeping can be unit tested without the application's
/// <c>ObservableObject</c> base. The Setup page holds one of these and
/// binds its fields to it.
/// </summary>
public class OrgSettingsTracker
{
    private bool _baselinePremises;
    private ResolutionDefaultsData _baselineResolutionDefaults = new();
    private string _tier1Label = "Aisle";
    private string _tier2Label = "Bay";

    public string Tier1Label
    {
        get => _tier1Label;
        // Blank input restores the default label rather than storing an empty one, so the labels
        // are never empty.
        set => _tier1Label = string.IsNullOrWhiteSpace(value) ? "Aisle" : value.Trim();
    }

    public string Tier2Label
    {
        get => _tier2Label;
        set => _tier2Label = string.IsNullOrWhiteSpace(value) ? "Bay" : value.Trim();
    }

    public decimal RollTolerance { get; set; } = 0.1m;

    public decimal ItemTolerance { get; set; }

    public bool StoresAreSeparatePremises { get; private set; }

    public ResolutionDefaultsData ResolutionDefaults { get; private set; } = new();

    /// <summary>
    /// Adopts the organisation's stored values as both the live values and the
    /// baseline the dirty flags compare against, so opening the page and
    /// revisiting it don't pretend anything was changed.
    /// </summary>
    public void Load(StocktakeOrgSettingsData data)
    {
        Tier1Label = string.IsNullOrWhiteSpace(data.LocationTier1Label) ? "Aisle" : data.LocationTier1Label;
        Tier2Label = string.IsNullOrWhiteSpace(data.LocationTier2Label) ? "Bay" : data.LocationTier2Label;
        // A missing roll tolerance falls back to 0.1, the same as the property's initial value. A
        // missing item tolerance falls back to 0.
        RollTolerance = data.DefaultRollTolerance ?? 0.1m;
        ItemTolerance = data.DefaultItemTolerance ?? 0m;
        StoresAreSeparatePremises = data.StoresAreSeparatePremises;
        _baselinePremises = data.StoresAreSeparatePremises;
        // A clone is held so that editing the live defaults cannot change the loaded data object,
        // nor the baseline taken below.
        ResolutionDefaults = data.ResolutionDefaults?.Clone() ?? new ResolutionDefaultsData();
        // The date rule is put through parse and format before the baseline is taken. Otherwise an
        // equivalent rule written differently would compare as changed and be sent on the first
        // save.
        ResolutionDefaults.AdjustmentDateRule = global::Boost.App.Stocktake.ResolutionDefaults.FormatDateRule(
            global::Boost.App.Stocktake.ResolutionDefaults.ParseDateRule(ResolutionDefaults.AdjustmentDateRule));
        _baselineResolutionDefaults = ResolutionDefaults.Clone();
    }

    public void SetStoresAreSeparatePremises(bool value) => StoresAreSeparatePremises = value;

    public void SetResolutionDefaults(ResolutionDefaultsData value)
        => ResolutionDefaults = value.Clone();

    /// <summary>
    /// Builds the partial-update request. The labels and tolerances are always
    /// sent; the premises flag and the resolution defaults are sent only when
    /// they differ from what was loaded, and are otherwise left untouched.
    /// </summary>
    public UpdateOrgSettingsRequest BuildRequest()
        => new()
        {
            LocationTier1Label = Tier1Label,
            LocationTier2Label = Tier2Label,
            DefaultRollTolerance = Math.Max(0m, RollTolerance),
            DefaultItemTolerance = Math.Max(0m, ItemTolerance),
            StoresAreSeparatePremises = StoresAreSeparatePremises != _baselinePremises ? StoresAreSeparatePremises : null,
            ResolutionDefaults = ResolutionDefaults.ValueEquals(_baselineResolutionDefaults) ? null : ResolutionDefaults.Clone()
        };

    /// <summary>Marks the current values as the saved baseline, after a successful upload.</summary>
    public void AcceptSaved()
    {
        // Only the premises flag and the resolution defaults have baselines, because the labels
        // and tolerances are always sent.
        _baselinePremises = StoresAreSeparatePremises;
        _baselineResolutionDefaults = ResolutionDefaults.Clone();
    }
}
