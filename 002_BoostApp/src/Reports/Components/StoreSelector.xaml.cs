using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.UI.Controls;

namespace Boost.App.Reports.Components;

/// <summary>
/// Store selector — loads the organisation's stores from the Organization API, as
/// <see cref="JobTypeSelector"/> loads job types. Values are store codes; the GUI store
/// code and the store name are looked up from the loaded list.
/// </summary>
public partial class StoreSelector : UserControl
{
    private IOrganizationApiClient? _apiClient;
    private List<StoreInfo> _stores = [];
    private string? _pendingStoreSelection;
    private bool _storesLoaded;

    public StoreSelector()
    {
        InitializeComponent();
        Loaded += (_, _) => ApplyPendingSelectionIfNeeded();
    }

    public new bool IsInitialized { get; private set; }

    public void Initialize(IOrganizationApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        IsInitialized = true;
    }

    /// <summary>Loads the stores once; a later call only applies a held selection.</summary>
    public async Task LoadStoresAsync()
    {
        if (!IsInitialized || _apiClient == null)
            throw new InvalidOperationException("StoreSelector is not initialized. Call Initialize() first.");
        if (_storesLoaded && FilterGrid.ItemsSource is { Count: > 0 })
        {
            ApplyPendingSelectionIfNeeded();
            return;
        }

        var stores = await _apiClient.GetStoresAsync();
        await Dispatcher.InvokeAsync(() =>
        {
            _stores = stores.OrderBy(s => s.StoreCode).ToList();
            FilterGrid.ItemsSource = new ObservableCollection<SelectableFilterItem>(
                _stores.Select(s => new SelectableFilterItem { Value = s.StoreCode.ToString(), DisplayText = $"{s.GuiStore} - {s.StoreName}" }));
            _storesLoaded = true;
            ApplyPendingSelectionIfNeeded();
        });
    }

    /// <summary>Reset cached state so the next load re-fetches from the API.</summary>
    public void Reset()
    {
        _storesLoaded = false;
        _pendingStoreSelection = null;
        FilterGrid.ItemsSource = null;
        _stores = [];
    }

    public void SelectAll() => FilterGrid.SelectAll();

    public int AssignTabOrder(int startIndex) => FilterGrid.AssignTabOrder(startIndex);

    /// <summary>Selects stores by their codes (comma-separated); held until the stores have loaded.</summary>
    public void SelectStoresByValue(string storeValues)
    {
        if (string.IsNullOrEmpty(storeValues) || !IsInitialized) return;
        _pendingStoreSelection = storeValues;
        ApplyPendingSelectionIfNeeded();
    }

    /// <summary>Comma-separated codes of the selected stores (a held selection before the stores load).</summary>
    public string GetSelectedStoreValues()
    {
        if (!IsInitialized) return string.Empty;
        if (!_storesLoaded && !string.IsNullOrEmpty(_pendingStoreSelection)) return _pendingStoreSelection;
        return string.Join(",", FilterGrid.GetSelectedValues());
    }

    /// <summary>Comma-separated GUI store codes of the selected stores, for report headers.</summary>
    public string GetSelectedGuiStoreValues()
    {
        if (!IsInitialized || !_storesLoaded) return string.Empty;
        var selected = new HashSet<string>(FilterGrid.GetSelectedValues());
        return string.Join(", ", _stores.Where(s => selected.Contains(s.StoreCode.ToString())).Select(s => s.GuiStore));
    }

    public bool AreAllStoresSelected() => IsInitialized && _storesLoaded && FilterGrid.AreAllSelected;

    /// <summary>The GUI store code and name of a store code; an unknown code reads as itself with no name.</summary>
    public (string guiStore, string storeName) LookupStoreDisplay(string storeCode)
    {
        var store = _stores.FirstOrDefault(s => s.StoreCode.ToString() == storeCode.Trim());
        return store == null ? (storeCode, string.Empty) : (store.GuiStore, store.StoreName);
    }

    private void ApplyPendingSelectionIfNeeded()
    {
        if (string.IsNullOrEmpty(_pendingStoreSelection) || !_storesLoaded) return;
        FilterGrid.SetSelectedValues(_pendingStoreSelection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        _pendingStoreSelection = null;
    }
}
