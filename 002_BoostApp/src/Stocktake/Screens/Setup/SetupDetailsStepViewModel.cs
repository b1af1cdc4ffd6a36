using System.ComponentModel;
using Boost.App.UI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Combines the Scope and Rules steps into one scrolling page: session name and the three filter
/// panels on top, the allowed-actions toggles beneath. The two section view models are exposed
/// unchanged so the existing section views bind to them as before.
/// </summary>
public sealed partial class SetupDetailsStepViewModel : ObservableObject
{
    private readonly List<SelectableFilterItem> _watchedProductCodes = [];

    private readonly List<SelectableFilterItem> _watchedLocations = [];

    public SetupDetailsStepViewModel(ScopeStepViewModel scope, RulesStepViewModel rules)
    {
        Scope = scope;
        Rules = rules;

        // Both section view models are subscribed for this object's lifetime; nothing here
        // unsubscribes.
        Scope.PropertyChanged += OnScopePropertyChanged;
        Rules.PropertyChanged += OnRulesPropertyChanged;

        WatchProductCodes();
        WatchLocations();
        // Runs once up front so the location panel and its selection match the rules before any
        // change event fires.
        SyncLocationFilterVisibility();
    }

    public ScopeStepViewModel Scope { get; }

    public RulesStepViewModel Rules { get; }

    [ObservableProperty]
    public partial bool ShowLocationFilter { get; set; }

    private void OnScopePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new ProductCodes collection needs re-watching and a fresh push, since the old items'
        // events no longer reflect the list.
        if (e.PropertyName == nameof(ScopeStepViewModel.ProductCodes))
        {
            WatchProductCodes();
            PushProductFilterToRules();
            return;
        }

        if (e.PropertyName == nameof(ScopeStepViewModel.Locations))
        {
            // Only re-watch; location changes don't alter rule restrictions.
            WatchLocations();
        }
    }

    private void WatchLocations()
    {
        foreach (var item in _watchedLocations)
        {
            item.PropertyChanged -= OnLocationChanged;
        }

        _watchedLocations.Clear();

        foreach (var item in Scope.Locations)
        {
            item.PropertyChanged += OnLocationChanged;
            _watchedLocations.Add(item);
        }
    }

    private void OnLocationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableFilterItem.IsSelected))
        {
            // Changing a location dismisses the rules step's location message until it validates
            // again.
            Rules.ClearLocationsValidation();
        }
    }

    private void OnRulesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RulesStepViewModel.LocationEnforcement))
        {
            SyncLocationFilterVisibility();
        }
    }

    private void SyncLocationFilterVisibility()
    {
        ShowLocationFilter = Rules.LocationEnforcement;

        // Locations are only a question while the hard rule is on: collapsed, a previously picked
        // location would still be sent as a filter the operator could no longer see or change.
        if (!ShowLocationFilter)
        {
            foreach (var item in Scope.Locations)
            {
                // Setting IsSelected fires OnLocationChanged, which also clears the rules'
                // location message.
                item.IsSelected = true;
            }
        }
    }

    private void WatchProductCodes()
    {
        foreach (var item in _watchedProductCodes)
        {
            item.PropertyChanged -= OnProductCodeChanged;
        }

        _watchedProductCodes.Clear();

        foreach (var item in Scope.ProductCodes)
        {
            item.PropertyChanged += OnProductCodeChanged;
            _watchedProductCodes.Add(item);
        }
    }

    private void OnProductCodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableFilterItem.IsSelected))
        {
            // Every tick or untick re-evaluates whether scanning can be offered.
            PushProductFilterToRules();
        }
    }

    private void PushProductFilterToRules()
    {
        // Scanning is only offered once a real Product Types filter applies: with every type
        // still selected it covers the whole catalogue and narrows nothing.
        Rules.UpdateRestrictions(Scope.HasProductTypesFilter);
    }
}
