using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Boost.App.Stocktake.Api;
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Converters;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Settings;

public sealed partial class SettingsScreenViewModel : ScreenViewModelBase
{
	/// <summary>Converter used for the "last synced" caption.</summary>
	private static readonly UtcToLocalDateTimeConverter CacheSyncedAtConverter = new UtcToLocalDateTimeConverter();

	/// <summary>Formats one cache timestamp (UTC) for the "last synced" caption.
	/// The timestamp is null when that cache has never been populated.</summary>
	private static string FormatCacheSyncedAt(DateTime? syncedAtUtc)
	{
		// MinValue is treated like null, because a timestamp that was never set may arrive as
		// default(DateTime).
		if (syncedAtUtc == null || syncedAtUtc == DateTime.MinValue)
		{
			return "an unknown date";
		}
		else
		{
			// If the converter returns something other than a string, the same fallback caption is
			// used.
			return CacheSyncedAtConverter.Convert(syncedAtUtc.Value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string ?? "an unknown date";
		}
	}

	private readonly ISettingsScreenData _data;

	private readonly IStocktakeDialogs _dialogs;

	private readonly IStocktakeNavigator _navigator;

	/// <summary>
	/// Shown in place of the starting service code when it could not be read.
	/// The caption below is keyed on this value.
	/// </summary>
	private const string StartingServiceCodeUnavailable = "Not available";

	public string StartingServiceCodeCaption =>
		StartingServiceCode == StartingServiceCodeUnavailable
			? "Read from your ZENLAVO configuration when Boost starts. Check the starting service code setting in ZENLAVO and restart Boost."
			: "Read from your ZENLAVO configuration when Boost starts.";

	/// <summary>The captured org settings plus everything this screen edits.</summary>
	private readonly OrgSettingsTracker _orgSettings = new OrgSettingsTracker();

	private bool _suppressDirty;

	/// <summary>Whether the last load finished without an exception. Gates the
	/// operator-facing "Settings Saved" message so a save that was followed by a
	/// failed reload does not claim a clean success.</summary>
	private bool _lastLoadSucceeded = true;

	[ObservableProperty]
	private bool _isBusy;

	/// <summary>Whether the cloud's settings endpoints are reachable. When false the
	/// screen runs read-only off the local cache.</summary>
	[ObservableProperty]
	private bool _isApiAvailable = true;

	/// <summary>Whether the organisation fields show values from the local cache.</summary>
	[ObservableProperty]
	private bool _isShowingCachedOrgValues;

	/// <summary>Whether the last load failed.</summary>
	[ObservableProperty]
	private bool _loadFailed;

	/// <summary>Local cache-last-synced captions shown when the cloud is unreachable.</summary>
	[ObservableProperty]
	private string _cacheSyncStatusText = "";

	/// <summary>The organisation's starting service code, loaded from the server
	/// configuration. Display only; never editable.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StartingServiceCodeCaption))]
	private string _startingServiceCode = "";

	[ObservableProperty]
	private string _tier1Label = "Aisle";

	[ObservableProperty]
	private string _tier2Label = "Bay";

	[ObservableProperty]
	private decimal _rollTolerance = 1.0m;

	[ObservableProperty]
	private decimal _itemTolerance;

	[ObservableProperty]
	private bool _storesAreSeparatePremises;

	[ObservableProperty]
	private bool _hasPendingChanges;

	/// <summary>Adjustment-type choices for the resolution defaults, loaded from the
	/// organisation's enabled adjustment types. Always starts with the
	/// "(No default)" entry.</summary>
	[ObservableProperty]
	private List<AdjustmentTypeOption> _adjustmentTypeOptions =
		new List<AdjustmentTypeOption> { AdjustmentTypeOption.None };

	/// <summary>Adjustment type applied when a stocktake is resolved as a below-cap
	/// quantity increase. None means no default is saved.</summary>
	[ObservableProperty]
	private AdjustmentTypeOption _qtyIncreaseType = AdjustmentTypeOption.None;

	/// <summary>Adjustment type applied when a stocktake is resolved as a below-cap
	/// quantity reduction. None means no default is saved.</summary>
	[ObservableProperty]
	private AdjustmentTypeOption _qtyReductionType = AdjustmentTypeOption.None;

	/// <summary>Adjustment type applied when a stocktake is resolved by writing it
	/// off. None means no default is saved.</summary>
	[ObservableProperty]
	private AdjustmentTypeOption _writeOffType = AdjustmentTypeOption.None;

	/// <summary>Whether adjustments are posted on the last calendar day of the month
	/// before the stocktake ran rather than the stocktake day.</summary>
	[ObservableProperty]
	private bool _useEndOfPreviousMonth;

	/// <summary>Whether the adjustment-type list loaded so the defaults can be edited.
	/// False while the cloud is unreachable or when no adjustment types were returned.</summary>
	[ObservableProperty]
	private bool _areResolutionDefaultsAvailable;

	/// <summary>Why the defaults are disabled, shown under the panel.</summary>
	[ObservableProperty]
	private string _resolutionDefaultsCaption = "";

	/// <summary>The resolution defaults as this screen currently edits them. A
	/// "(No default)" selection and a blank rule mean nothing is saved.</summary>
	private ResolutionDefaultsData CurrentResolutionDefaults()
	{
		return new ResolutionDefaultsData
		{
			QtyIncreaseAdjTypeSeqNum = QtyIncreaseType.SeqNum,
			QtyReductionAdjTypeSeqNum = QtyReductionType.SeqNum,
			WriteOffAdjTypeSeqNum = WriteOffType.SeqNum,
			AdjustmentDateRule = ResolutionDefaults.FormatDateRule(
				UseEndOfPreviousMonth ? AdjustmentDateRule.EndOfPreviousMonth : AdjustmentDateRule.CurrentDate),
		};
	}

	/// <summary>
	/// Fills the defaults controls from the organisation's adjustment types and the
	/// stored defaults. A saved selection that is no longer in the list is added as a
	/// disabled "Not available" entry rather than being silently dropped, so opening
	/// and saving this screen cannot erase a default that still exists in the cloud.
	/// </summary>
	private void ApplyResolutionDefaultOptions(AdjustmentTypesResult types, ResolutionDefaultsData stored)
	{
		var options = new List<AdjustmentTypeOption> { AdjustmentTypeOption.None };
		if (types.Types != null)
		{
			// The descriptions are upper-cased for display only. Matching goes by SeqNum.
			options.AddRange(types.Types.Select(t =>
				new AdjustmentTypeOption(t.SeqNum, t.Description.ToUpperInvariant())));
		}

		AdjustmentTypeOption Pick(int? seqNum)
		{
			// Zero, a negative code or null all mean no default. The None entry has a null SeqNum,
			// so a stored 0 will compare as a change after the next edit and is saved as null.
			if (!seqNum.HasValue || seqNum.Value <= 0)
			{
				return AdjustmentTypeOption.None;
			}

			var match = options.FirstOrDefault(o => o.SeqNum == seqNum);
			if (match != null)
			{
				return match;
			}

			// The unavailable entry keeps the stored code in the list, so
			// CurrentResolutionDefaults returns it unchanged and OrgFieldsChanged stays false
			// unless the operator picks something else.
			var unavailable = AdjustmentTypeOption.Unavailable(seqNum.Value);
			options.Add(unavailable);
			return unavailable;
		}

		var qtyIncrease = Pick(stored.QtyIncreaseAdjTypeSeqNum);
		var qtyReduction = Pick(stored.QtyReductionAdjTypeSeqNum);
		var writeOff = Pick(stored.WriteOffAdjTypeSeqNum);

		// The list is assigned before the selections so each selected option already exists in the
		// bound items. Otherwise a ComboBox could reject the selection and push None back.
		AdjustmentTypeOptions = options;
		QtyIncreaseType = qtyIncrease;
		QtyReductionType = qtyReduction;
		WriteOffType = writeOff;
		UseEndOfPreviousMonth = ResolutionDefaults.ParseDateRule(stored.AdjustmentDateRule) ==
			AdjustmentDateRule.EndOfPreviousMonth;
		// Editing needs both a reachable cloud and a returned type list. When the cached path
		// passes a null list, the stored defaults still show but stay locked.
		AreResolutionDefaultsAvailable = IsApiAvailable && types.Types != null;
		ResolutionDefaultsCaption = types.UnavailableReason ?? "";
	}

	public IStocktakeNavigator Navigator => _navigator;

	public MasterLocationEditorViewModel Locations { get; }

	public IAsyncRelayCommand LoadCommand { get; }

	public IAsyncRelayCommand SaveChangesCommand { get; }

	public SettingsScreenViewModel(
		ISettingsScreenData data,
		IStocktakeDialogs dialogs,
		IStocktakeNavigator navigator)
	{
		_data = data;
		_dialogs = dialogs;
		_navigator = navigator;
		Locations = new MasterLocationEditorViewModel();
		LoadCommand = new AsyncRelayCommand(LoadAsync);
		// CanSave is the CanExecute check, so the button follows IsBusy only after OnIsBusyChanged
		// raises NotifyCanExecuteChanged.
		SaveChangesCommand = new AsyncRelayCommand(SaveAsync, CanSave);
		Locations.PropertyChanged += OnLocationsPropertyChanged;
	}

	public override Task OnNavigatedToAsync() => LoadCommand.ExecuteAsync(null);

	// Back out without saving, asking first when there are unsaved changes.
	[RelayCommand]
	private void BackToHome()
	{
		if (HasPendingChanges &&
			!_dialogs.Confirm(
				"You have unsaved changes. Leave without saving them?",
				"Unsaved Changes",
				BoostMessageBoxType.Warning))
		{
			return;
		}
		_navigator.ShowHome();
	}

	private bool CanSave() => !IsBusy;

	// ----------------------------------------------------------------------
	// Load / save
	// ----------------------------------------------------------------------

	private async Task LoadAsync()
	{
		IsBusy = true;
		// While loading, each property assignment below fires its Changed hook. Suppression stops
		// those hooks from comparing half-loaded fields against _orgSettings and flashing a
		// pending change.
		_suppressDirty = true;
		_lastLoadSucceeded = true;
		LoadFailed = false;
		CacheSyncStatusText = "";
		try
		{
			// The service code is a server setting and is loaded before the
			// organisation settings, which supply the editable fields once the
			// cloud is reachable.
			var config = await _data.GetConfigurationAsync();
			StartingServiceCode = string.IsNullOrWhiteSpace(config.StartingServiceCode)
				? StartingServiceCodeUnavailable
				: config.StartingServiceCode;

			var response = await _data.GetAdminLocationsAsync();
			// A null response means the cloud could not be reached. This is not treated as an
			// exception, so the screen falls back to the cache instead of showing a load failure.
			IsApiAvailable = response != null;

			if (response != null)
			{
				_orgSettings.Load(response.Settings);
				IsShowingCachedOrgValues = false;
				Locations.IsReadOnly = false;
				Locations.LoadFromApi(response.Locations);
				ApplyResolutionDefaultOptions(
					await _data.GetQuantityAdjustmentTypesAsync(),
					_orgSettings.ResolutionDefaults);
			}
			else
			{
				var cachedSettings = await _data.GetCachedOrgSettingsAsync();
				if (cachedSettings != null)
				{
					_orgSettings.Load(cachedSettings);
				}
				// With no cached settings, _orgSettings keeps its previous values, or its defaults
				// on a first open. The fields below copy those values without marking them as
				// cached.
				IsShowingCachedOrgValues = cachedSettings != null;
				Locations.IsReadOnly = true;
				Locations.LoadFromCache(await _data.GetCachedMasterLocationsAsync());
				// The cloud is unreachable, so the adjustment types cannot be loaded
				// either; the stored defaults still show so the operator can see what
				// is in effect, but they cannot be changed until the cloud returns.
				ApplyResolutionDefaultOptions(
					new AdjustmentTypesResult(null, "Adjustment types are not available while the cloud is unreachable."),
					_orgSettings.ResolutionDefaults);

				// A cache that has never been populated shows as an unknown date.
				var orgSettingsSyncedAt = await _data.GetOrgSettingsCacheSyncedAtAsync();
				var locationsSyncedAt = await _data.GetMasterLocationCacheSyncedAtAsync();
				CacheSyncStatusText = $"Settings were last synced on {FormatCacheSyncedAt(orgSettingsSyncedAt)}. " +
					$"The location list was last synced on {FormatCacheSyncedAt(locationsSyncedAt)}.";
			}

			// Both paths end here, so the editable fields always mirror _orgSettings. This makes
			// OrgFieldsChanged false straight after a load.
			Tier1Label = _orgSettings.Tier1Label;
			Tier2Label = _orgSettings.Tier2Label;
			RollTolerance = _orgSettings.RollTolerance;
			ItemTolerance = _orgSettings.ItemTolerance;
			StoresAreSeparatePremises = _orgSettings.StoresAreSeparatePremises;
		}
		catch (Exception ex)
		{
			_lastLoadSucceeded = false;
			LoadFailed = true;
			IsApiAvailable = false;
			AreResolutionDefaultsAvailable = false;
			Locations.IsReadOnly = true;
			// The finally block still runs after this return, so it clears suppression, resets
			// IsBusy and recomputes the flag from whatever was loaded before the failure.
			IsBusy = false;
			_dialogs.ShowMessage("The settings could not be loaded.", "Settings", BoostMessageBoxType.Error, ex);
			return;
		}
		finally
		{
			_suppressDirty = false;
			IsBusy = false;
			RecomputePendingChanges();
		}
	}

	private async Task SaveAsync()
	{
		if (!HasPendingChanges)
		{
			_dialogs.ShowMessage("There are no changes to save.", "Settings", BoostMessageBoxType.Information, null);
			return;
		}

		var problems = ValidateAll();
		if (problems.Count > 0)
		{
			_dialogs.ShowMessage(
				"Please fix the following before saving:\n\n" + string.Join("\n", problems),
				"Check Your Changes",
				BoostMessageBoxType.Warning,
				null);
			return;
		}

		IsBusy = true;

		string failureMessage = null;
		bool cloudMutationSucceeded = false;
		bool cacheSyncFailed = false;
		try
		{
			try
			{
				// Organisation settings are saved first; the location list is saved
				// only when they did not fail.
				if (IsApiAvailable)
				{
					// OrgFieldsChanged trims the labels, so a change in whitespace alone is not
					// saved. Otherwise the trimmed labels would be sent.
					if (OrgFieldsChanged())
					{
						// Capture the current values before the save, so a failed
						// save can restore them.
						var previousTier1 = _orgSettings.Tier1Label;
						var previousTier2 = _orgSettings.Tier2Label;
						var previousRollTolerance = _orgSettings.RollTolerance;
						var previousItemTolerance = _orgSettings.ItemTolerance;
						var previousPremises = _orgSettings.StoresAreSeparatePremises;
						// The defaults are cloned because SetResolutionDefaults may keep the same
						// object, and a later change to it would alter the restore point.
						var previousResolutionDefaults = _orgSettings.ResolutionDefaults.Clone();

						// The premises flag goes through its setter only when it actually changes.
						// RestoreOrgSettings follows the same pattern.
						if (StoresAreSeparatePremises != _orgSettings.StoresAreSeparatePremises)
						{
							_orgSettings.SetStoresAreSeparatePremises(StoresAreSeparatePremises);
						}

						_orgSettings.Tier1Label = Tier1Label;
						_orgSettings.Tier2Label = Tier2Label;
						_orgSettings.RollTolerance = RollTolerance;
						_orgSettings.ItemTolerance = ItemTolerance;
						_orgSettings.SetResolutionDefaults(CurrentResolutionDefaults());

						ApiCallResult<object> settingsResult;
						try
						{
							settingsResult = await _data.UpdateOrgSettingsAsync(_orgSettings.BuildRequest());
						}
						catch
						{
							// Put the captured values back before passing the failure on.
							RestoreOrgSettings(
								previousTier1, previousTier2, previousRollTolerance,
								previousItemTolerance, previousPremises, previousResolutionDefaults);
							// Rethrowing hands the failure to the outer catch, which turns
							// ex.Message into failureMessage. The location list is then not saved.
							throw;
						}
						if (settingsResult.Success)
						{
							_orgSettings.AcceptSaved();
							cloudMutationSucceeded = true;
						}
						else
						{
							RestoreOrgSettings(
								previousTier1, previousTier2, previousRollTolerance,
								previousItemTolerance, previousPremises, previousResolutionDefaults);
							failureMessage = StocktakeApiErrors.Describe(
								settingsResult.ErrorCode, settingsResult.Message, settingsResult.AdditionalInfo);
						}
					}

					// The location list is saved only when the org settings succeeded or did not
					// change.
					if (failureMessage == null)
					{
						var (locationsFailure, locationsMutationSucceeded) = await SaveLocationMutationsAsync();
						failureMessage = locationsFailure;
						// |= keeps the success from the org save even when the locations save
						// reports none.
						cloudMutationSucceeded |= locationsMutationSucceeded;
					}
				}
				else
				{
					failureMessage = "The cloud service is not available, so nothing could be saved. Check your connection and try again.";
				}
			}
			catch (Exception ex)
			{
				failureMessage = ex.Message;
			}

			// If the cloud accepted a change, bring the local cache back into line with the
			// server's copy before reloading.
			if (cloudMutationSucceeded)
			{
				try
				{
					await _data.SyncMasterLocationCacheAsync();
				}
				catch
				{
					// A failed cache refresh is reported with the success message
					// rather than as a save failure.
					cacheSyncFailed = true;
				}
			}

			// The reload runs only on full success. After a failure, a reload would replace the
			// operator's unsaved edits and row markers with the server copy.
			if (failureMessage == null)
			{
				await LoadAsync();
			}
		}
		finally
		{
			IsBusy = false;
		}

		if (failureMessage != null)
		{
			// Refresh the pending-changes flag for whatever is still unsaved.
			RecomputePendingChanges();

			var message = "Not all changes were saved:\n\n" + failureMessage;
			// Only point the operator at marked rows when there are any.
			bool anyRowMarked = Locations.Rows.Any(r => r.RowError != null);
			if (anyRowMarked)
			{
				message += "\n\nRows with problems are marked in the list. Fix them and save again.";
			}
			_dialogs.ShowMessage(message, "Save Problem", BoostMessageBoxType.Error, null);
		}
		// A failed reload has already shown its own message.
		else if (_lastLoadSucceeded)
		{
			// If the cache sync fails the cloud still holds the saved changes, but the
			// local cache may be out of date. Say so explicitly.
			if (cacheSyncFailed)
			{
				_dialogs.ShowMessage("Your changes have been saved. The local offline cache could not be refreshed and may be out of date until the app can reach the cloud again.", "Settings Saved", BoostMessageBoxType.Information, null);
			}
			else
			{
				_dialogs.ShowMessage("Your changes have been saved.", "Settings Saved", BoostMessageBoxType.Information, null);
			}
		}
	}

	/// <summary>
	/// Puts the captured org settings back to the values they had before a save was
	/// attempted. Used when the org-settings update fails or throws.
	/// </summary>
	private void RestoreOrgSettings(
		string tier1Label, string tier2Label, decimal rollTolerance,
		decimal itemTolerance, bool storesAreSeparatePremises, ResolutionDefaultsData resolutionDefaults)
	{
		_orgSettings.Tier1Label = tier1Label;
		_orgSettings.Tier2Label = tier2Label;
		_orgSettings.RollTolerance = rollTolerance;
		_orgSettings.ItemTolerance = itemTolerance;
		if (_orgSettings.StoresAreSeparatePremises != storesAreSeparatePremises)
		{
			_orgSettings.SetStoresAreSeparatePremises(storesAreSeparatePremises);
		}
		_orgSettings.SetResolutionDefaults(resolutionDefaults);
	}

	private List<string> ValidateAll()
	{
		var problems = new List<string>();

		// While offline, nothing is validated, and a save only reports the failure outcome above,
		// as nothing is sent.
		if (IsApiAvailable)
		{
			if (string.IsNullOrWhiteSpace(Tier1Label))
			{
				problems.Add("The tier 1 label is required.");
			}
			if (string.IsNullOrWhiteSpace(Tier2Label))
			{
				problems.Add("The tier 2 label is required.");
			}
			if (RollTolerance < 0 || RollTolerance > 100)
			{
				problems.Add("The roll goods tolerance must be between 0 and 100.");
			}
			if (ItemTolerance < 0 || ItemTolerance > 100)
			{
				problems.Add("The item goods tolerance must be between 0 and 100.");
			}

			// Trim is called on the labels without a null check. Their backing fields start
			// non-null and the required checks above run first.
			problems.AddRange(Locations.Validate(Tier1Label.Trim(), Tier2Label.Trim()));
		}

		return problems;
	}

	/// <summary>
	/// Applies queued deletions, edits and additions to the server, in that order:
	/// deletions first so a freed name can be reused by an added row, then edits,
	/// then additions. Stops at the first failure.
	///
	/// Returns the failure message (null when nothing failed) and whether at least
	/// one operation succeeded, so the caller knows the cloud holds committed changes.
	/// </summary>
	private async Task<(string Failure, bool AnySucceeded)> SaveLocationMutationsAsync()
	{
		bool anySucceeded = false;

		try
		{
			// ---- Deletions -------------------------------------------------------
			// A success, or LOCATION_NOT_FOUND (already gone is what was asked for),
			// clears the queued id; a real failure leaves it queued for the next try.
			foreach (long id in Locations.DeletedIds.ToList())
			{
				var deleteResult = await _data.DeleteMasterLocationAsync(id);
				// A null result means the service could not be reached. The null-conditional keeps
				// LOCATION_NOT_FOUND from dereferencing it.
				if ((deleteResult != null && deleteResult.Success) ||
					deleteResult?.ErrorCode == "LOCATION_NOT_FOUND")
				{
					Locations.RemoveDeletedId(id);
					anySucceeded = true;
				}
				else
				{
					// Stop here: the additions below may reuse the name this
					// deletion was meant to free.
					return (DescribeMutationFailure("delete a location", deleteResult), anySucceeded);
				}
			}

			// ---- Edits -----------------------------------------------------------
			foreach (var row in Locations.Rows.Where(r => !r.IsNew && r.IsDirty && r.Id > 0).ToList())
			{
				var editResult = await _data.UpdateMasterLocationAsync(row.Id, row.ToApiData());
				if (editResult != null && editResult.Success)
				{
					row.AcceptChanges();
					anySucceeded = true;
				}
				else
				{
					// The marker goes on this row only.
					row.RowError = DescribeMutationFailure($"update location '{row.ZenlavoLocationName}'", editResult);
					// Later edits and all additions are left queued for the next save.
					return (row.RowError, anySucceeded);
				}
			}

			// ---- Additions -------------------------------------------------------
			// Batched so the unique constraint can judge the whole set at once.
			var newRows = Locations.Rows.Where(r => r.IsNew).ToList();
			if (newRows.Count > 0)
			{
				// All new rows are sent in one call, so a failure leaves every one of them unsaved
				// and still marked new.
				var addResult = await _data.AddMasterLocationsAsync(newRows.Select(r => r.ToApiData()).ToList());
				if (addResult != null && addResult.Success)
				{
					foreach (var row in newRows)
					{
						row.AcceptChanges();
					}
					anySucceeded = true;
				}
				else
				{
					// Mark the rows the conflict names, or every new row when none is named.
					MarkDuplicateRows(newRows, addResult);
					return (DescribeMutationFailure("add the new locations", addResult), anySucceeded);
				}
			}

			return (null, anySucceeded);
		}
		catch (Exception ex)
		{
			// The connection itself failed; any success reported before it still stands.
			return ("Could not reach the cloud service: " + ex.Message, anySucceeded);
		}
	}

	private static void MarkDuplicateRows(List<MasterLocationEditItem> newRows, ApiResponse<object> response)
	{
		// Other error codes leave the rows unmarked. In that case the caller's hint about marked
		// rows is not shown.
		if (response?.ErrorCode != "DUPLICATE_LOCATION")
		{
			return;
		}

		var message = response.Message ?? "";

		var namedAny = false;
		foreach (var row in newRows)
		{
			var name = row.ZenlavoLocationName.Trim();
			// An empty name would match anywhere, so it is skipped.
			if (name.Length > 0 && MessageNamesLocation(message, name))
			{
				row.RowError = "A location with this name already exists in the master list.";
				namedAny = true;
			}
		}

		// If the message names no row, every new row is flagged, because the conflicting one
		// cannot be told apart.
		if (!namedAny)
		{
			foreach (var row in newRows)
			{
				row.RowError = "One of these locations already exists in the master list.";
			}
		}
	}

	private static bool MessageNamesLocation(string message, string name) =>
		Regex.IsMatch(
			message,
			@"(?<![A-Za-z0-9])" + Regex.Escape(name) + @"(?![A-Za-z0-9])",
			RegexOptions.IgnoreCase);

	/// <summary>Turns a failed mutation response into an operator-readable message.</summary>
	private static string DescribeMutationFailure(string action, ApiResponse<object> response)
	{
		if (response == null)
		{
			return $"Could not reach the cloud service to {action}. Check your connection and try again.";
		}

		return StocktakeApiErrors.Describe(
			string.IsNullOrWhiteSpace(response.ErrorCode) ? null : response.ErrorCode,
			string.IsNullOrWhiteSpace(response.Message) ? null : response.Message,
			response.AdditionalInfo);
	}

	// ----------------------------------------------------------------------
	// Dirty tracking
	// ----------------------------------------------------------------------

	private void OnLocationsPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MasterLocationEditorViewModel.HasPendingChanges))
		{
			RecomputePendingChanges();
		}
	}

	/// <summary>Whether any organisation field differs from the captured settings.</summary>
	private bool OrgFieldsChanged() =>
		Tier1Label.Trim() != _orgSettings.Tier1Label ||
		Tier2Label.Trim() != _orgSettings.Tier2Label ||
		RollTolerance != _orgSettings.RollTolerance ||
		ItemTolerance != _orgSettings.ItemTolerance ||
		StoresAreSeparatePremises != _orgSettings.StoresAreSeparatePremises ||
		!CurrentResolutionDefaults().ValueEquals(_orgSettings.ResolutionDefaults);

	private void RecomputePendingChanges()
	{
		if (_suppressDirty)
		{
			return;
		}
		// Organisation fields count only while online, since they cannot be saved from the cache.
		// Location changes count either way.
		HasPendingChanges = (IsApiAvailable && OrgFieldsChanged()) || Locations.HasPendingChanges;
	}

	partial void OnTier1LabelChanged(string value) => RecomputePendingChanges();

	partial void OnTier2LabelChanged(string value) => RecomputePendingChanges();

	partial void OnRollToleranceChanged(decimal value) => RecomputePendingChanges();

	partial void OnItemToleranceChanged(decimal value) => RecomputePendingChanges();

	partial void OnStoresAreSeparatePremisesChanged(bool value) => RecomputePendingChanges();

	/// <summary>The resolution defaults are part of the organisation settings record,
	/// so changing one is a pending change.</summary>
	partial void OnQtyIncreaseTypeChanged(AdjustmentTypeOption value) => RecomputePendingChanges();

	partial void OnQtyReductionTypeChanged(AdjustmentTypeOption value) => RecomputePendingChanges();

	partial void OnWriteOffTypeChanged(AdjustmentTypeOption value) => RecomputePendingChanges();

	partial void OnUseEndOfPreviousMonthChanged(bool value) => RecomputePendingChanges();

	partial void OnIsBusyChanged(bool value) =>
		// Save Changes is disabled while busy, so refresh its enabled state.
		SaveChangesCommand.NotifyCanExecuteChanged();

	/// <summary>One entry of an adjustment-type dropdown.</summary>
	/// <param name="SeqNum">The adjustment type's code, or null for "(No default)".</param>
	/// <param name="Display">Text shown in the dropdown.</param>
	public sealed record AdjustmentTypeOption(int? SeqNum, string Display)
	{
		public static readonly AdjustmentTypeOption None = new AdjustmentTypeOption(null, "(No default)");

		/// <summary>An entry for a value that is saved but is not an enabled type
		/// in this organisation at the moment.</summary>
		public static AdjustmentTypeOption Unavailable(int seqNum) =>
			new AdjustmentTypeOption(seqNum, $"Not available (code {seqNum})");
	}
}
