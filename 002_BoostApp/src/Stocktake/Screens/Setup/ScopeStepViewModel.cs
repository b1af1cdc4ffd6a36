/*
 * Holds the scope step's state: a session name and three selectable filter lists for stores,
 * locations and product codes. Load puts the option items into new collections with every item
 * selected, and fills in a default name only while the name is blank. PrefillFrom then narrows the
 * selection to a cloud session's saved criteria. Replacing Stores or ProductCodes rewires item
 * handlers, so toggling an item clears the filter message, and editing the name clears the name
 * message. Static helpers build unique default and copy names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Boost.App.UI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>Step 1: store/location/product filters and the session name.</summary>
public sealed partial class ScopeStepViewModel : ObservableObject
{
    public const int MaxSessionNameLength = 100;

    /// <summary>
    /// Items currently subscribed to OnFilterItemChanged, kept so their handlers can be detached
    /// when a collection is replaced; Locations items are never added here.
    /// </summary>
    private readonly List<SelectableFilterItem> _watchedFilterItems = [];

    [ObservableProperty]
    public partial string SessionName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowStoresFilter { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<SelectableFilterItem> Stores { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SelectableFilterItem> Locations { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SelectableFilterItem> ProductCodes { get; set; } = [];

    [ObservableProperty]
    public partial string? ValidationMessage { get; set; }

    [ObservableProperty]
    public partial string? FiltersValidationMessage { get; set; }

    /// <summary>
    /// Set only by Load; it also decides whether Validate requires a selected store.
    /// </summary>
    private bool _storesAreSeparatePremises;

    /// <summary>True when the Product Types filter narrows the product list at all.</summary>
    public bool HasProductTypesFilter =>
        ProductCodes.Any(i => !i.IsSelected);

    public bool StoresAreSeparatePremises => _storesAreSeparatePremises;

    public static string DefaultSessionName(DateTime now) =>
        $"Stocktake {now:yyyy-MM-dd}";

    /// <summary>
    /// Today's default name, suffixed ("-2", "-3"…) when a session with that name already exists.
    /// </summary>
    public static string DefaultSessionName(DateTime now, IEnumerable<string> existingNames)
    {
        var baseName = DefaultSessionName(now);
        // Blank names are dropped and the rest are trimmed and compared ignoring case, so "
        // STOCKTAKE x " blocks "Stocktake x".
        var taken = new HashSet<string>(
            existingNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(baseName))
        {
            return baseName;
        }

        // Tries suffixes -2 through -99; if all 98 are taken, the bare base name is returned
        // unchanged.
        for (var n = 2; n < 100; n++)
        {
            var candidate = $"{baseName}-{n}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        return baseName;
    }

    /// <summary>
    /// Name for a stocktake copied from <paramref name="sourceName"/>: "(copy)", then "(copy 2)",
    /// "(copy 3)"… until unique. The source name is shortened first so that it and the suffix
    /// together fit within <paramref name="maxLength"/>.
    /// </summary>
    public static string CopySessionName(string sourceName, IEnumerable<string> existingNames, int maxLength = MaxSessionNameLength)
    {
        // Same normalisation as DefaultSessionName: blank names skipped, others trimmed, case
        // ignored.
        var taken = new HashSet<string>(
            existingNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var trimmedSource = sourceName.Trim();

        // n = 1 gives " (copy)" (7 characters); later passes give " (copy n)", up to n = 99.
        for (var n = 1; n < 100; n++)
        {
            var suffix = n == 1 ? " (copy)" : $" (copy {n})";
            // With maxLength 100 and " (copy 2)" (9 characters), baseMax is 91, so a 95-character
            // source is cut to 91 and its trailing spaces are removed. Math.Max keeps at least one
            // character when the suffix is longer than maxLength.
            var baseMax = Math.Max(1, maxLength - suffix.Length);
            var baseName = trimmedSource.Length > baseMax
                ? trimmedSource[..baseMax].TrimEnd()
                : trimmedSource;

            var candidate = baseName + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        // Reached only when all 99 suffixed names are taken: the source is returned without a
        // suffix, cut to maxLength.
        return trimmedSource.Length <= maxLength
            ? trimmedSource
            : trimmedSource[..maxLength];
    }

    /// <summary>
    /// With no existing names, the default name is always the plain dated base.
    /// </summary>
    public void Load(StocktakeFilterOptions options, bool storesAreSeparatePremises)
    {
        Load(options, storesAreSeparatePremises, []);
    }

    public void Load(StocktakeFilterOptions options, bool storesAreSeparatePremises, IEnumerable<string> existingSessionNames)
    {
        _storesAreSeparatePremises = storesAreSeparatePremises;
        ShowStoresFilter = storesAreSeparatePremises;

        // Each new collection raises its change hook, and for Stores and ProductCodes that
        // re-subscribes the items. The passed items themselves are marked selected.
        Stores = BuildSelected(options.Stores);
        Locations = BuildSelected(options.Locations);
        ProductCodes = BuildSelected(options.ProductCodes);

        // A name already set, typed or prefilled, survives a later Load.
        if (string.IsNullOrWhiteSpace(SessionName))
        {
            SessionName = DefaultSessionName(DateTime.Now, existingSessionNames);
        }
    }

    /// <summary>Pre-selects the filters a cloud session used (offer-and-override).</summary>
    public void PrefillFrom(CloudStocktakeSession session)
    {
        // The name is copied even when the session has no filter criteria.
        SessionName = session.Name;

        if (session.FilterCriteria is not { } criteria)
        {
            return;
        }

        var filter = criteria.ToFilterCriteria();
        // Store ids are turned into strings so they can match item values the same way as the
        // other filters.
        ApplySelection(Stores, filter.StoreIds.Select(id => id.ToString()).ToList());
        ApplySelection(Locations, filter.Locations);
        ApplySelection(ProductCodes, filter.ProductCodes);
    }

    /// <summary>
    /// Returns false when something needed to run a count is missing: a session name, a selected
    /// product type, or — when stores are separate premises — a selected store.
    /// </summary>
    public bool Validate()
    {
        ValidationMessage = string.IsNullOrWhiteSpace(SessionName)
            ? "Give this stocktake a name before continuing."
            : null;

        // The product-type check comes first, so at most one filter message shows. Stores are
        // checked only for separate premises.
        FiltersValidationMessage = !ProductCodes.Any(i => i.IsSelected)
            ? "Select at least one product type to count."
            : _storesAreSeparatePremises && !Stores.Any(i => i.IsSelected)
                ? "Select at least one store to count."
                : null;

        return ValidationMessage == null && FiltersValidationMessage == null;
    }

    private void WatchFilterItems()
    {
        // Detaching first stops items from a replaced collection calling back here, and stops an
        // item from being subscribed twice.
        foreach (var item in _watchedFilterItems)
        {
            item.PropertyChanged -= OnFilterItemChanged;
        }

        _watchedFilterItems.Clear();

        foreach (var item in Stores.Concat(ProductCodes))
        {
            item.PropertyChanged += OnFilterItemChanged;
            _watchedFilterItems.Add(item);
        }
    }

    private void OnFilterItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes clear the message; other item property changes are ignored.
        if (e.PropertyName == nameof(SelectableFilterItem.IsSelected))
        {
            FiltersValidationMessage = null;
        }
    }

    private static ObservableCollection<SelectableFilterItem> BuildSelected(IEnumerable<SelectableFilterItem> source)
    {
        // Default to everything selected.
        var result = new ObservableCollection<SelectableFilterItem>();

        foreach (var item in source)
        {
            item.IsSelected = true;
            result.Add(item);
        }

        return result;
    }

    private static void ApplySelection(ObservableCollection<SelectableFilterItem> target, IReadOnlyCollection<string> selected)
    {
        // An empty saved selection means no restriction, so every item is selected.
        if (selected.Count == 0)
        {
            foreach (var item in target)
            {
                item.IsSelected = true;
            }

            return;
        }

        var set = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);

        foreach (var item in target)
        {
            // Any item whose Value is not in the saved list becomes unselected.
            item.IsSelected = set.Contains(item.Value);
        }
    }

    /// <summary>
    /// Editing the name clears its error at once, before the next Validate.
    /// </summary>
    partial void OnSessionNameChanged(string value)
    {
        ValidationMessage = null;
    }

    /// <summary>
    /// Runs on each assignment of a new collection, including the ones made in Load.
    /// </summary>
    partial void OnStoresChanged(ObservableCollection<SelectableFilterItem> value)
    {
        WatchFilterItems();
    }

    partial void OnProductCodesChanged(ObservableCollection<SelectableFilterItem> value)
    {
        WatchFilterItems();
    }
}
