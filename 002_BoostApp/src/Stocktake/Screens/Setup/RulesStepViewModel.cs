using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Boost.App.UI.Controls;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>Rules step &mdash; the stocktake's location enforcement and tolerance settings.</summary>
public sealed partial class RulesStepViewModel : ObservableObject
{
    private IReadOnlyList<string> _masterLocationNames = Array.Empty<string>();
    private bool _hasProductTypesFilter;

    /// <summary>Roll tolerance; falls back to 0.100 when no organisation default is set.</summary>
    [ObservableProperty] private decimal _rollTolerance = 0.100m;
    /// <summary>Item tolerance; falls back to 0.0 when no organisation default is set.</summary>
    [ObservableProperty] private decimal _itemTolerance;

    /// <summary>Count by Location.</summary>
    [ObservableProperty] private bool _locationEnforcement;

    /// <summary>Multi-select over master list names: the locations that <see cref="VerifyEmptyLocations"/> checks.</summary>
    [ObservableProperty] private ObservableCollection<SelectableFilterItem> _scopeLocations = new();

    /// <summary>Assign locations; only kept while Count by Location is on and the master list has entries.</summary>
    [ObservableProperty] private bool _assignLocations;

    /// <summary>Verify empty locations.</summary>
    [ObservableProperty] private bool _verifyEmptyLocations;

    /// <summary>False when enforcement is not available; the toggle renders disabled with a reason.</summary>
    [ObservableProperty] private bool _enforcementAvailable = true;
    [ObservableProperty] private string? _enforcementUnavailableReason;

    /// <summary>Whether the Verify Empty Locations toggle is available.</summary>
    [ObservableProperty] private bool _verifyEmptyAvailable;
    [ObservableProperty] private string? _verifyEmptyUnavailableReason;

    [ObservableProperty] private string? _validationMessage;

    /// <summary>Caller loads the master list names; the view model never queries the database.</summary>
    public void SetMasterLocations(IReadOnlyList<string> names)
    {
        _masterLocationNames = names;
        // Selections from the current list are carried over by value, ignoring case, so reloading
        // the master list keeps what the user had ticked. Names no longer in the list drop out.
        var previous = new HashSet<string?>(ScopeLocations.Where(i => i.IsSelected).Select(i => i.Value), StringComparer.OrdinalIgnoreCase);
        var items = new ObservableCollection<SelectableFilterItem>();
        foreach (var name in names)
        {
            items.Add(new SelectableFilterItem { Value = name, DisplayText = name, IsSelected = previous.Contains(name) });
        }
        // The whole collection is replaced rather than edited in place. Setting the property
        // raises change notification for bindings to ScopeLocations.
        ScopeLocations = items;
        // Enforcement availability and section visibility depend on whether the master list is
        // empty, so they are recomputed after every reload.
        RefreshRestrictions();
    }

    /// <summary>New mode default pre-fill from the organisation settings.</summary>
    public void SeedDefaults(StocktakeOrgSettingsData orgSettings)
    {
        RollTolerance = orgSettings.DefaultRollTolerance ?? 0.100m;
        ItemTolerance = orgSettings.DefaultItemTolerance ?? 0.0m;
        AssignLocations = false;
        VerifyEmptyLocations = false;
        // Count by Location starts on only when the master list has at least one entry. With an
        // empty list it starts off.
        LocationEnforcement = _masterLocationNames.Count > 0;
        RefreshRestrictions();
    }

    /// <summary>Create-mode pre-fill from a draft session's options; scope locations match by value (case-insensitive).</summary>
    public void PrefillFrom(CloudStocktakeSession session)
    {
        // A draft's enforcement is dropped if there is no master list now, even when the session
        // had it on.
        LocationEnforcement = session.LocationEnforcement && _masterLocationNames.Count > 0;
        AssignLocations = session.AssignLocations;
        RollTolerance = session.RollTolerance;
        ItemTolerance = session.ItemTolerance;
        VerifyEmptyLocations = session.VerifyEmptyLocations;
        // A null scope list counts as no selection. Saved names missing from the current master
        // list are ignored.
        var selected = new HashSet<string?>(session.ScopeLocations ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var item in ScopeLocations)
        {
            // Every item is set explicitly, so selections not in the draft are cleared.
            item.IsSelected = selected.Contains(item.Value);
        }
        RefreshRestrictions();
    }

    /// <summary>Called whenever the item type filter changes.</summary>
    public void UpdateRestrictions(bool hasProductTypesFilter)
    {
        _hasProductTypesFilter = hasProductTypesFilter;
        RefreshRestrictions();
    }

    public StocktakeSessionOptions BuildOptions() => new()
    {
        LocationEnforcement = LocationEnforcement,
        AssignLocations = AssignLocations,
        RollTolerance = RollTolerance,
        ItemTolerance = ItemTolerance,
        VerifyEmptyLocations = VerifyEmptyLocations,
        ScopeLocations = VerifyEmptyLocations
            ? ScopeLocations.Where(i => i.IsSelected).Select(i => i.Value).ToList()
            : null
    };

    /// <summary>Validates the live options; LocationEnforcement requires at least one selected scope location.</summary>
    /// <returns>True when valid</returns>
    public bool Validate(IReadOnlyCollection<string> masterListLocations, bool hasLocationsFilter,
        bool hasProductTypesFilter, int selectedLocationCount)
    {
        // This message comes from the selected location count, separately from the options
        // validator. Both must be empty for the step to pass.
        LocationsValidationMessage = LocationEnforcement && selectedLocationCount == 0
            ? "Select at least one location to count when using Count by Location."
            : null;

        // The validator checks the same options that would be saved, as built by BuildOptions.
        var issues = StocktakeSessionOptionsValidator.Validate(BuildOptions(),
            hasLocationsFilter, hasProductTypesFilter, masterListLocations);
        ValidationMessage = issues.Count > 0 ? string.Join(" ", issues) : null;
        return LocationsValidationMessage == null && ValidationMessage == null;
    }

    [ObservableProperty] private bool _assignLocationsSectionVisible;
    [ObservableProperty] private bool _verifyEmptySectionVisible;
    [ObservableProperty] private string? _locationsValidationMessage;

    public void ClearLocationsValidation() => LocationsValidationMessage = null;

    private void RefreshRestrictions()
    {
        // Restrictions depend on three inputs: whether a master list exists, whether enforcement
        // is on, and whether a product types filter is set.
        var restrictions = StocktakeSessionOptionsValidator.DescribeRestrictions(
            _masterLocationNames.Count > 0, LocationEnforcement, _hasProductTypesFilter);
        EnforcementAvailable = restrictions.EnforcementAvailable;
        EnforcementUnavailableReason = restrictions.EnforcementUnavailableReason;
        VerifyEmptyAvailable = restrictions.VerifyEmptyAvailable;
        VerifyEmptyUnavailableReason = restrictions.VerifyEmptyUnavailableReason;
        // Visibility is computed from enforcement before any toggle is cleared below.
        VerifyEmptySectionVisible = LocationEnforcement && _masterLocationNames.Count > 0;
        AssignLocationsSectionVisible = LocationEnforcement && _masterLocationNames.Count > 0;
        // Turning enforcement off here raises OnLocationEnforcementChanged, which calls this
        // method again. The nested pass sees enforcement off, and each reset below only ever moves
        // a flag from true to false, so the recursion settles.
        if (!restrictions.EnforcementAvailable && LocationEnforcement) LocationEnforcement = false;
        if (!restrictions.VerifyEmptyAvailable && VerifyEmptyLocations) VerifyEmptyLocations = false;
        // Assign Locations cannot stay on while its section is hidden, which happens when
        // enforcement is off or the master list is empty.
        if (!AssignLocationsSectionVisible && AssignLocations) AssignLocations = false;
    }

    partial void OnLocationEnforcementChanged(bool value)
    {
        // Stale messages from an earlier Validate call are cleared as soon as the rule they judged
        // changes.
        LocationsValidationMessage = null;
        ValidationMessage = null;
        RefreshRestrictions();
    }

    partial void OnVerifyEmptyLocationsChanged(bool value)
    {
        ValidationMessage = null;
        RefreshRestrictions();
    }

    /// <summary>
    /// Any tolerance edit clears the validator message until the next Validate call.
    /// </summary>
    partial void OnRollToleranceChanged(decimal value) => ValidationMessage = null;
    partial void OnItemToleranceChanged(decimal value) => ValidationMessage = null;
}
