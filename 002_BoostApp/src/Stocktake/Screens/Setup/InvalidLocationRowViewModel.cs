using System.Collections.Generic;
using System.Linq;
using Boost.App.Stocktake.Api;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// One master-location option: the code that gets submitted, and the label the
/// location picker shows ("10-12" plus its display name when there is one).
/// </summary>
public sealed class LocationOption
{
    /// <summary>The value is the full ZENLAVO location name; the label adds the display name when there is one.</summary>
    public static LocationOption From(LocationHierarchyInfo location) => new()
    {
        Value = location.ZenlavoLocationName,
        Label = string.IsNullOrWhiteSpace(location.DisplayName)
            ? location.ZenlavoLocationName
            : $"{location.ZenlavoLocationName} - {location.DisplayName}"
    };

    public string Value { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;
}

/// <summary>
/// One inventory row whose location isn't on the location master list. Holds an
/// editable copy of the location: choosing a valid one and saving fixes the item.
/// </summary>
public sealed partial class InvalidLocationRowViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocationModified))]
    private string _location;

    [ObservableProperty] private string? _saveError;

    /// <param name="validLocations">Master list, used to build the picker options.</param>
    public InvalidLocationRowViewModel(InventoryPreviewItem item, IEnumerable<LocationHierarchyInfo> validLocations)
    {
        Item = item;
        // Captured once at construction. A saved change never updates it; the card reloads the
        // rows instead.
        OriginalLocation = item.Location;
        _location = item.Location;
        // The row's own location goes first so the picker can show the current value, blank
        // included, even though it isn't on the master list.
        var options = new List<LocationOption>
        {
            new()
            {
                Value = item.Location,
                Label = string.IsNullOrWhiteSpace(item.Location) ? "(no location)" : $"{item.Location} (not on master list)"
            }
        };
        // Master locations are added in the order the list gives, with no sorting and no removal
        // of duplicates.
        options.AddRange(validLocations.Select(LocationOption.From));
        LocationOptions = options;
    }

    public InventoryPreviewItem Item { get; }

    /// <summary>The location before any change here, so the card can roll back and disable save.</summary>
    public string OriginalLocation { get; }

    /// <summary>Options for the combo box editor: the current (invalid) location first, then master list locations.</summary>
    public List<LocationOption> LocationOptions { get; }

    /// <summary>
    /// Ordinal string comparison. Picking the first option again, or typing back the original text,
    /// clears the modified flag.
    /// </summary>
    public bool IsLocationModified => Location != OriginalLocation;
}
