/*
 * Presents the session store's locations through a filtered collection view and runs assign and
 * unassign commands on the rows selected in the grid. Search text, the needs-attention and
 * to-count toggles, and the status checkboxes each refresh the view when they change, and
 * PassesFilter applies all of them to every row. Live filtering re-checks rows whose status,
 * attention flag or assignee text change in place. A handler on the store's collection prunes
 * SelectedLocations when rows disappear. The commands call the stocktake service, report outcomes
 * through the dialogs, and reload the store after a change so the rows reflect the server's state.
 */
namespace Boost.App.Stocktake.Screens.Counting;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Boost.App.Stocktake.Data;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

public sealed partial class LocationsViewModel : ObservableObject
{
	private readonly StocktakeSessionStore _store;
	private readonly IStocktakeService _service;
	private readonly ICountingInteractions _interactions;
	private readonly IStocktakeDialogs _dialogs;

	public ObservableCollection<LocationRow> SelectedLocations { get; } = [];

	[ObservableProperty] private string _searchText = string.Empty;
	[ObservableProperty] private bool _needsAttentionOnly;
	[ObservableProperty] private bool _toCountOnly;
	[ObservableProperty] private string _statusFilterSummary = "All statuses";
	/// <summary>
	/// Set by ClearFilters so that resetting several filters causes one Refresh instead of one per
	/// changed property.
	/// </summary>
	private bool _suppressRefresh;

	internal const string AllSkippedMessage =
		"The selected locations are already counted or waiting for an administrator count, so none were assigned.";

	internal const string NoCountersMessage =
		"No counters are set up for this organization. In the admin portal, grant the Inventory Counter subfeature to a user role (without Stocktake Administration) and assign it to the users who will count.";

	public LocationsViewModel(
		StocktakeSessionStore store,
		IStocktakeService service,
		ICountingInteractions interactions,
		IStocktakeDialogs? dialogs = null)
	{
		_store = store;
		_service = service;
		_interactions = interactions;
		// Dialogs fall back to StocktakeDialogService when none is injected.
		_dialogs = dialogs ?? new StocktakeDialogService();
		// Written to the field rather than the property so OnToCountOnlyChanged does not run; it
		// would call Refresh on LocationsView, which is not created yet.
		_toCountOnly = store.AssignLocations;

		// Builds one option per status value and hands each one OnStatusFilterChanged as its
		// callback.
		StatusOptions = Enum.GetValues<LocationStatusType>()
			.Select(s => new FilterOption<LocationStatusType>(
				s,
				LocationStatusMapper.ToDisplayString(s),
				OnStatusFilterChanged))
			.ToList();

		// Wraps the store's own collection, so rows the store adds or removes show up without
		// rebuilding the view.
		LocationsView = new CollectionViewSource { Source = store.Locations }.View;
		LocationsView.Filter = o => o is LocationRow row && PassesFilter(row);

		// Status, needs-attention, and user assignments can change in place without
		// changing the collection. Live filtering re-evaluates those rows on property change.
		if (LocationsView is ListCollectionView listView)
		{
			listView.IsLiveFiltering = true;
			listView.LiveFilteringProperties.Add(nameof(LocationRow.Status));
			listView.LiveFilteringProperties.Add(nameof(LocationRow.NeedsAttention));
			listView.LiveFilteringProperties.Add(nameof(LocationRow.AssignedUsersDisplay));
		}

		((INotifyCollectionChanged)store.Locations).CollectionChanged += OnStoreLocationsChanged;

		// Prune removed rows from the selection (the DataGrid updates it in place).
		void OnStoreLocationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// HasNoLocationsLoaded is computed from the store's count, so it is raised on every
			// kind of collection change.
			OnPropertyChanged(nameof(HasNoLocationsLoaded));

			if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
			{
				foreach (LocationRow removed in e.OldItems)
					SelectedLocations.Remove(removed);
			}
			else if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				// A Reset carries no OldItems, so the selection is checked against the rows that
				// remain. The loop runs backwards so RemoveAt does not shift rows that have not
				// been visited yet.
				var remaining = new HashSet<LocationRow>(store.Locations);
				for (int i = SelectedLocations.Count - 1; i >= 0; i--)
					if (!remaining.Contains(SelectedLocations[i]))
						SelectedLocations.RemoveAt(i);
			}
		}
	}

	public ICollectionView LocationsView { get; }

	public List<FilterOption<LocationStatusType>> StatusOptions { get; }

	/// <summary>True when the session assigns locations to counters, so the
	/// assign/unassign actions are shown on this screen.</summary>
	public bool ShowAssignmentActions => _store.AssignLocations;

	public bool HasNoLocationsLoaded => _store.Locations.Count == 0;

	private void RefreshView()
	{
		if (_suppressRefresh)
		{
			return;
		}

		LocationsView.Refresh();
	}

	private void OnStatusFilterChanged()
	{
		RecomputeStatusFilterSummary();
		RefreshView();
	}

	[RelayCommand]
	private void ClearFilters()
	{
		_suppressRefresh = true;
		try
		{
			SearchText = string.Empty;
			NeedsAttentionOnly = false;
			ToCountOnly = false;

			foreach (var option in StatusOptions)
			{
				option.IsChecked = false;
			}
		}
		finally
		{
			_suppressRefresh = false;
		}

		// Called directly because RefreshView was a no-op while the flag was set.
		LocationsView.Refresh();
	}

	private void RecomputeStatusFilterSummary()
	{
		var selectedLabels = StatusOptions
			.Where(o => o.IsChecked)
			.Select(o => o.Label)
			.ToList();

		StatusFilterSummary = StatusFilterSummaryFormatter.Format(
			selectedLabels,
			StatusOptions.Count,
			allLabel: "All statuses");
	}

	/// <summary>
	/// Tests run from the cheap flags to the search text, and any failure hides the row. For
	/// example, with ToCountOnly on, a counted row is hidden whatever the search says.
	/// </summary>
	public bool PassesFilter(LocationRow row)
	{
		if (ToCountOnly && row.IsCounted)
		{
			return false;
		}

		if (NeedsAttentionOnly && !row.NeedsAttention)
		{
			return false;
		}

		// An empty selection means "all statuses"; otherwise the row must match one selected option.
		var statusSelection = StatusOptions
			.Where(o => o.IsChecked)
			.Select(o => o.Value)
			.ToList();
		if (statusSelection.Count > 0 && !statusSelection.Contains(row.Status))
		{
			return false;
		}

		// A search of only spaces counts as empty. Otherwise the term matches case-insensitively
		// against the location or the assigned users, so "a1" matches "A12".
		var term = SearchText.Trim();
		if (term.Length == 0)
		{
			return true;
		}

		return ContainsIgnoreCase(row.Location, term) ||
			ContainsIgnoreCase(row.AssignedUsersDisplay, term);
	}

	/// <summary>
	/// A null field never matches.
	/// </summary>
	private static bool ContainsIgnoreCase(string? value, string term) =>
		value?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false;

	partial void OnSearchTextChanged(string value) => RefreshView();

	partial void OnNeedsAttentionOnlyChanged(bool value) => RefreshView();

	partial void OnToCountOnlyChanged(bool value) => RefreshView();

	[RelayCommand]
	private async Task AssignSelectedAsync()
	{
		// Takes a snapshot, because the store refresh after the awaits can prune SelectedLocations
		// while the loop's data is still needed.
		var rows = SelectedLocations.ToList();
		if (rows.Count == 0)
		{
			_dialogs.ShowMessage("Select one or more locations to assign.", "Assign Locations", BoostMessageBoxType.Warning);
			return;
		}

		var assignable = rows.Where(l => l.IsAssignable).ToList();
		// Rows held back locally are later added to the server's skipped count. For example, 5
		// selected with 2 not assignable gives 2 withheld; if the server skips 1 more, the message
		// reports 3 skipped.
		var withheldCount = rows.Count - assignable.Count;
		if (assignable.Count == 0)
		{
			_dialogs.ShowMessage(AllSkippedMessage, "Assign Locations", BoostMessageBoxType.Warning);
			return;
		}

		try
		{
			var usersResult = await _service.GetStocktakeUsersAsync();
			if (!usersResult.Success)
			{
				_dialogs.ShowMessage("The counter list could not be loaded: " + usersResult.UserMessage,
					"Assign Locations", BoostMessageBoxType.Error);
				return;
			}

			if (usersResult.Data.Count == 0)
			{
				_dialogs.ShowMessage(NoCountersMessage, "Assign Locations", BoostMessageBoxType.Warning);
				return;
			}

			var user = _interactions.PickUser(usersResult.Data);
			// A null pick ends the command without calling the service.
			if (user is null) return;

			var locationNames = assignable.Select(l => l.Location).ToList();
			var (success, result, error) = await _service.AssignLocationsToUserAsync(_store.Session.SessionId, user.Id, locationNames);
			if (!success || result is null)
			{
				_dialogs.ShowMessage("The locations could not be assigned: " + error, "Assign Locations", BoostMessageBoxType.Error);
				return;
			}

			var skippedCount = withheldCount + result.SkippedCount;
			// Success covers both fresh assignments and reassignments from other counters; the
			// skipped note is appended only when some rows were left out.
			if (result.AssignedCount > 0 || result.ReplacedCount > 0)
			{
				var message = result.ReplacedCount > 0
					? $"{result.AssignedCount} location(s) assigned to {user.FullName}. {result.ReplacedCount} location(s) were reassigned from other counters."
					: $"{result.AssignedCount} location(s) assigned to {user.FullName}.";
				if (skippedCount > 0)
				{
					message += $" {skippedCount} location(s) were skipped because they are already counted or waiting for an administrator count.";
				}

				_dialogs.ShowMessage(message, "Assign Locations", BoostMessageBoxType.Success);
				await _store.RefreshAsync();
			}
			else if (skippedCount > 0)
			{
				_dialogs.ShowMessage(
					"No locations were assigned because the selected locations are already counted or waiting for an administrator count.",
					"Assign Locations", BoostMessageBoxType.Warning);
				// Reloads only when the server itself skipped rows; rows withheld on the client
				// changed nothing on the server.
				if (result.SkippedCount > 0)
				{
					await _store.RefreshAsync();
				}
			}
			else
			{
				_dialogs.ShowMessage("No locations were assigned. Please try again.",
					"Assign Locations", BoostMessageBoxType.Warning);
			}
		}
		catch (System.Exception ex)
		{
			// Any exception from the service calls or the reload ends up here and is handed to the
			// dialog.
			_dialogs.ShowMessage("The locations could not be assigned.", "Assign Locations", BoostMessageBoxType.Error, ex);
		}
	}

	[RelayCommand]
	private async Task UnassignSelectedAsync()
	{
		// Sends every selected row with no assignability check. The success count is the number of
		// names sent.
		var rows = SelectedLocations.ToList();
		if (rows.Count == 0)
		{
			_dialogs.ShowMessage("Select one or more locations to unassign.", "Unassign Locations", BoostMessageBoxType.Warning);
			return;
		}

		try
		{
			var names = rows.Select(l => l.Location).ToList();
			var (success, error) = await _service.UnassignLocationsAsync(_store.Session.SessionId, names);
			if (success)
			{
				_dialogs.ShowMessage($"{names.Count} location(s) unassigned.", "Unassign Locations", BoostMessageBoxType.Success);
				await _store.RefreshAsync();
			}
			else
			{
				_dialogs.ShowMessage("The locations could not be unassigned: " + error, "Unassign Locations", BoostMessageBoxType.Error);
			}
		}
		catch (System.Exception ex)
		{
			_dialogs.ShowMessage("The locations could not be unassigned.", "Unassign Locations", BoostMessageBoxType.Error, ex);
		}
	}
}
