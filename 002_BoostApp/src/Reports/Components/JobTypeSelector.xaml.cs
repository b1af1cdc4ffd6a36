using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.UI.Controls;

namespace Boost.App.Reports.Components;

/// <summary>
/// Job type selector — loads types from the Organization API DTO.
///
/// INITIALIZATION PATTERN:
///   <code>
///   var selector = new JobTypeSelector();
///   selector.Initialize(apiClient);
///   </code>
///
///   Or with DI: <code>var selector = new JobTypeSelector(apiClient);</code>
/// </summary>
public partial class JobTypeSelector : UserControl
{
    private IOrganizationApiClient? _apiClient;
    private List<JobTypeModel>? _jobTypeList;
    private string? _pendingTypeSelection;
    private bool _typesLoaded;

    public JobTypeSelector()
    {
        InitializeComponent();
        Loaded += OnControlLoaded;
    }

    /// <summary>
    /// Convenience constructor with DI-injected API client.
    /// </summary>
    public JobTypeSelector(IOrganizationApiClient apiClient)
        : this()
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        // A client passed here counts as initialized, the same as calling Initialize.
        IsInitialized = true;
    }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Async API-first load.
    /// Calls <see cref="IOrganizationApiClient.GetJobTypesAsync"/> directly.
    /// </summary>
    public async Task LoadTypesAsync()
    {
        ValidateInitialization();
        // The cached path is taken only when a previous load filled the grid; a Reset or an empty
        // result sends the call back to the API.
        if (_typesLoaded && FilterGrid.ItemsSource is { Count: > 0 })
        {
            ApplyPendingSelectionIfNeeded();
            return;
        }
        await LoadTypesFromApiAsync();
    }

    /// <summary>
    /// Initialize with the API client.
    /// </summary>
    public void Initialize(IOrganizationApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        IsInitialized = true;
    }

    /// <summary>
    /// Reset cached state so the next load re-fetches from the API.
    /// </summary>
    public void Reset()
    {
        _typesLoaded = false;
        _pendingTypeSelection = null;
        FilterGrid.ItemsSource = null;
        // The list is cleared in place, and a null list is skipped.
        _jobTypeList?.Clear();
    }

    /// <summary>
    /// Select all job types.
    /// </summary>
    public void SelectAll()
    {
        FilterGrid.SelectAll();
    }

    /// <summary>
    /// Assign tab order indices starting from startIndex.
    /// </summary>
    public int AssignTabOrder(int startIndex)
    {
        return FilterGrid.AssignTabOrder(startIndex);
    }

    /// <summary>
    /// Get comma-separated selected type codes.
    /// </summary>
    public string GetSelectedTypes()
    {
        // Returns an empty string rather than throwing when no client has been set.
        if (!IsInitialized) return string.Empty;

        // Before the list arrives, saved codes are echoed back unchanged so a save made before
        // loading does not lose them.
        if (!_typesLoaded && !string.IsNullOrEmpty(_pendingTypeSelection))
            return _pendingTypeSelection;

        return string.Join(",", FilterGrid.GetSelectedValues());
    }

    /// <summary>
    /// Get comma-separated selected type display names.
    /// </summary>
    public string GetSelectedTypeNames()
    {
        if (!IsInitialized) return string.Empty;

        // Names cannot be resolved until the list is loaded, so an empty string is returned rather
        // than the raw codes.
        if (!_typesLoaded && !string.IsNullOrEmpty(_pendingTypeSelection))
            return string.Empty;

        var selected = new HashSet<string>(FilterGrid.GetSelectedValues());
        var names = (_jobTypeList ?? [])
            .Where(j => selected.Contains(j.JobType))
            .Select(j => j.JobTypeName);
        return string.Join(", ", names);
    }

    /// <summary>
    /// Check if all job types are selected.
    /// </summary>
    public bool AreAllTypesSelected()
    {
        // Returns false until a load completes, even if the grid would report otherwise.
        if (!IsInitialized || !_typesLoaded) return false;
        return FilterGrid.AreAllSelected;
    }

    /// <summary>
    /// Select job types by value (e.g. loading saved config values).
    /// </summary>
    public void SelectTypesByValue(string typeValues)
    {
        // An empty value is ignored and does not clear a pending or current selection.
        if (string.IsNullOrEmpty(typeValues) || !IsInitialized) return;

        if (!_typesLoaded)
        {
            // Only the latest value is kept; a second call before loading replaces the first
            // rather than merging with it.
            _pendingTypeSelection = typeValues;
            return;
        }

        FilterGrid.SetSelectedValues(
            typeValues.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private void OnControlLoaded(object sender, RoutedEventArgs e)
    {
        // This covers a selection that was queued before the control entered the visual tree.
        ApplyPendingSelectionIfNeeded();
    }

    private void ValidateInitialization()
    {
        if (!IsInitialized)
            throw new InvalidOperationException("JobTypeSelector is not initialized. Call Initialize() first.");
        if (_apiClient == null)
            throw new InvalidOperationException("Cannot load job types: API client is not initialized. Call Initialize() first.");
    }

    /// <summary>
    /// API-first load: Organization API → JobTypeModel list → filter items.
    /// </summary>
    private async Task LoadTypesFromApiAsync()
    {
        var jobTypes = await _apiClient!.GetJobTypesAsync();
        // Ordering by id fixes the display order. For example, ids 3, 1, 2 are shown as 1, 2, 3,
        // and the codes become the strings "1", "2", "3".
        _jobTypeList = jobTypes
            .OrderBy(j => j.JobTypeId)
            .Select(j => new JobTypeModel { JobType = j.JobTypeId.ToString(), JobTypeName = j.JobTypeName })
            .ToList();

        // The grid must be touched on the UI thread, because the await above may resume elsewhere.
        await Dispatcher.InvokeAsync(() =>
        {
            FilterGrid.ItemsSource = new ObservableCollection<SelectableFilterItem>(
                _jobTypeList.Select(j => new SelectableFilterItem { Value = j.JobType, DisplayText = j.JobTypeName }));
            // This flag is set before the pending selection is applied, because the apply step
            // returns early while it is false.
            _typesLoaded = true;
            ApplyPendingSelectionIfNeeded();
        });
    }

    /// <summary>
    /// Simple model for job type items.
    /// </summary>
    public class JobTypeModel
    {
        public string JobType { get; init; } = string.Empty;
        public string JobTypeName { get; init; } = string.Empty;
    }

    private void ApplyPendingSelectionIfNeeded()
    {
        if (string.IsNullOrEmpty(_pendingTypeSelection) || !_typesLoaded)
            return;

        try
        {
            FilterGrid.SetSelectedValues(
                _pendingTypeSelection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // The pending value is cleared only after a successful apply, so a failed attempt is
            // retried from the Loaded handler or the next LoadTypesAsync call.
            _pendingTypeSelection = null;
        }
        catch (Exception)
        {
            // Ignore errors if grid not ready yet
        }
    }
}
