/*
 * Builds the menu tree once and enables each item from the access-control status of its feature
 * code. It then restores pinned favourites from the user's Navigation settings. Navigating runs
 * the main window's CanNavigateTo veto, then a server session check, and only then moves the
 * single selection, updates CurrentFeatureCode and raises OnNavigationChanged. A change of
 * authentication state re-applies access to the same item objects on the thread that created the
 * service, so selection and pins survive sign-in changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;

namespace Boost.App.Core.Services;

/// <summary>Raised when the user navigates; a null item means home.</summary>
public class NavigationChangedEventArgs : EventArgs
{
    public NavigationItem? NavigationItem { get; init; }
}

/// <summary>
/// The main window's menu: one item per target it can show, each gated by the feature code that
/// licenses it, plus the user's pinned favourites (kept in the user's settings). Navigating asks
/// the main window whether it may leave the current content and checks the session with the server.
/// </summary>
public sealed class NavigationService : INotifyPropertyChanged
{
    private const string SettingsName = "Navigation";
    private const string PinnedItemsKey = "PinnedItems";

    private readonly UserSettingsManager _settings;
    private readonly IAccessControlService _accessControl;
    private readonly IAuthenticationService _authService;
    private NavigationItem? _selected;

    public NavigationService(UserSettingsManager settings, IAccessControlService accessControl, IAuthenticationService authService)
    {
        _settings = settings;
        _accessControl = accessControl;
        _authService = authService;
        // Access is applied and pins are loaded only after the tree exists, because both walk its
        // items.
        NavigationStructure = BuildStructure();
        ApplyAccess();
        LoadPins();
        // Sign-in can change away from the UI thread; the menu is refreshed on the thread that built it.
        var uiContext = SynchronizationContext.Current;
        _authService.AuthenticationStateChanged += (_, _) =>
        {
            // With no context captured, the refresh runs on whichever thread raised the event.
            // Send blocks that thread until the UI thread has finished the refresh.
            if (uiContext is null || SynchronizationContext.Current == uiContext) RefreshAccess();
            else uiContext.Send(_ => RefreshAccess(), null);
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<NavigationChangedEventArgs>? OnNavigationChanged;
    /// <summary>
    /// Raised instead of navigating when the server rejects the session; the selection stays where
    /// it was.
    /// </summary>
    public event EventHandler<SessionValidationResult>? SessionValidationFailed;

    public ObservableCollection<NavigationItem> NavigationStructure { get; }

    public ObservableCollection<NavigationItem> PinnedItems { get; } = new();

    /// <summary>Set by the main window: false keeps the current content (e.g. a report still running).</summary>
    public Func<NavigationItem, bool>? CanNavigateTo { get; set; }

    /// <summary>The feature code of the item navigated to last, null at home.</summary>
    public string? CurrentFeatureCode { get; private set; }

    public async Task NavigateToAsync(NavigationItem item)
    {
        // An unset CanNavigateTo allows navigation; only an explicit false vetoes it.
        if (!item.IsEnabled || CanNavigateTo?.Invoke(item) == false)
            return;

        // Every navigation costs a round trip to the server, even a move back to the current item.
        var session = await _authService.ValidateSessionAsync();
        if (!session.IsValid)
        {
            SessionValidationFailed?.Invoke(this, session);
            return;
        }

        // Selection and CurrentFeatureCode change before OnNavigationChanged fires, so its
        // handlers see the new state. An item whose RequiredFeature is null, such as
        // Documentation, leaves CurrentFeatureCode null, just as home does.
        Select(item);
        CurrentFeatureCode = item.RequiredFeature;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFeatureCode)));
        OnNavigationChanged?.Invoke(this, new NavigationChangedEventArgs { NavigationItem = item });
    }

    public void NavigateHome()
    {
        Select(null);
        CurrentFeatureCode = null;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFeatureCode)));
        OnNavigationChanged?.Invoke(this, new NavigationChangedEventArgs());
    }

    public void TogglePin(NavigationItem item)
    {
        if (!item.CanBePinned) return;
        item.IsPinned = !item.IsPinned;
        if (item.IsPinned) PinnedItems.Add(item);
        else PinnedItems.Remove(item);
        // The whole list is rewritten on each toggle as ids joined by commas in pin order, e.g.
        // "GPcomparison,Stocktake". This relies on no id containing a comma.
        _settings.SaveWindowSettings(SettingsName, new Dictionary<string, object?>
        {
            [PinnedItemsKey] = string.Join(",", PinnedItems.Select(p => p.Id)),
        });
    }

    private void LoadPins()
    {
        // No saved value gives an empty string and so no pins. Empty entries from stray commas are
        // dropped.
        var ids = UserSettingsManager.GetValue(_settings.LoadWindowSettings(SettingsName), PinnedItemsKey, string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Ids must be unique across the whole tree, or ToDictionary throws and the service cannot
        // be built.
        var items = Flatten(NavigationStructure).ToDictionary(i => i.Id);
        foreach (var id in ids)
        {
            // Ids no longer in the menu are skipped, and a repeated id is pinned only once. Pins
            // are restored whether or not the item is enabled.
            if (items.TryGetValue(id, out var item) && item.CanBePinned && !item.IsPinned)
            {
                item.IsPinned = true;
                PinnedItems.Add(item);
            }
        }
    }

    private void Select(NavigationItem? item)
    {
        // At most one item is selected at a time; passing null clears the selection.
        if (_selected is not null) _selected.IsSelected = false;
        _selected = item;
        if (item is not null) item.IsSelected = true;
    }

    private void RefreshAccess()
    {
        ApplyAccess();
        // The collection instance is unchanged; this notification tells listeners that the items'
        // enabled flags may have changed. Pins are not re-checked, so an item that loses its
        // licence stays pinned.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NavigationStructure)));
    }

    /// <summary>Enables each gated item by its licence; a group is enabled while any of its items is.</summary>
    private void ApplyAccess()
    {
        foreach (var item in NavigationStructure)
            ApplyAccess(item);
    }

    private bool ApplyAccess(NavigationItem item)
    {
        if (item.HasChildren)
        {
            var anyEnabled = false;
            // The compound assignment keeps visiting every child after one is enabled, so each
            // leaf's flag and reason are updated.
            foreach (var child in item.Children)
                anyEnabled |= ApplyAccess(child);
            // The group named Favorites is enabled here even when none of its items is.
            item.IsEnabled = anyEnabled || item.Name == "Favorites";
            return item.IsEnabled;
        }

        var status = _accessControl.GetFeatureStatus(item.RequiredFeature);
        // Only Accessible enables an item. For example, Expired disables it and sets the
        // expired-licence reason, while any status other than Expired or Unlicensed leaves the
        // reason null.
        item.IsEnabled = status == FeatureAccessStatus.Accessible;
        item.DisabledReason = status switch
        {
            FeatureAccessStatus.Expired => "Your licence for this feature has expired.",
            FeatureAccessStatus.Unlicensed => "Your organisation is not licensed for this feature.",
            _ => null!,
        };
        return item.IsEnabled;
    }

    /// <summary>Every item of the tree, each before its children.</summary>
    internal static IEnumerable<NavigationItem> Flatten(IEnumerable<NavigationItem> items) =>
        items.SelectMany(i => Flatten(i.Children).Prepend(i));

    private static ObservableCollection<NavigationItem> BuildStructure()
    {
        // Report items carry a feature code and Action items set none. Groups get their children
        // as a new collection.
        static NavigationItem Report(string target, string name, string feature, string icon = "FileChart") => new()
        {
            Id = target, Name = name, Type = NavigationItemType.Report, TargetContent = target, RequiredFeature = feature, Icon = icon,
        };
        static NavigationItem Action(string target, string name, string icon) => new()
        {
            Id = target, Name = name, Type = NavigationItemType.Action, TargetContent = target, Icon = icon,
        };
        static NavigationItem Group(string id, string name, string icon, params NavigationItem[] children)
        {
            var group = new NavigationItem { Id = id, Name = name, Type = NavigationItemType.Module, Icon = icon, Children = new(children) };
            // Children link back to their group; top-level items get no parent here.
            foreach (var child in children) child.Parent = group;
            return group;
        }

        // Top-level items appear in this order. Stocktake, Auto-AP and the other entries outside a
        // group are leaves at the top level.
        return
        [
            Group("Favorites", "Favorites", "Star"),
            Group("Reports", "Reports", "ChartBar",
                Report("GPcomparison", "GP Comparison", BoostFeatures.GpComparison),
                Report("QuoteConversion", "Quote Conversion", BoostFeatures.QuoteConversion),
                Report("SuppliersReport", "Supplier Summary", BoostFeatures.SupplierSummary),
                Report("HRdeductions", "HR Deductions", BoostFeatures.HrDeductions),
                Report("RescheduledJobs", "Rescheduled Jobs", BoostFeatures.RescheduledJobs),
                Report("AdjustmentsReport", "Inventory Adjustments", BoostFeatures.InvAdjustments),
                Report("MonthEndInventoryBalance", "Month End Inventory Balance", BoostFeatures.MonthEndInventoryBalance)),
            Group("QuanedorCustom", "Custom Modules", "Puzzle",
                Report("EnterpriseManager", "Enterprise Manager Security", BoostFeatures.QuanedorEmSecurity),
                Report("MarginReview", "Margin Review", BoostFeatures.QuanedorMarginReview),
                Report("CwFpPurchases", "CW FP Purchases", BoostFeatures.QuanedorCwFpReport),
                Report("CwFpPurchasesPriv", "CW FP Purchases (Private)", BoostFeatures.QuanedorCwFpPriv)),
            Report("Stocktake", "Stocktake", BoostFeatures.Stocktake, "ClipboardCheck"),
            Group("Tools", "Tools", "Tools",
                Report("UpdateCosts", "Update Costs", BoostFeatures.UpdateCosts, "CurrencyUsd"),
                Report("InventoryMaintenance", "Inventory Maintenance", BoostFeatures.InventoryMaintenance, "Broom")),
            Report("AutoAp", "Auto-AP", BoostFeatures.AutoAp, "FileDocument"),
            Report("Samples", "Samples", BoostFeatures.Samples, "Flask"),
            Report("EomReports", "Web Reports", BoostFeatures.EomReports, "Web"),
            Report("AiAssistant", "AI Assistant", BoostFeatures.AiAssistant, "Robot"),
            Report("Documentation", "Documentation", null!, "BookOpenVariant"),
            Group("Administration", "Administration", "Cog",
                Action("ResetDataGrids", "Reset Grid Layouts", "TableRefresh"),
                Action("RegionalSettings", "Regional Settings", "Earth"),
                Action("ChangePassword", "Change Password", "LockReset"),
                Action("Logout", "Log Out", "Logout")),
        ];
    }
}
