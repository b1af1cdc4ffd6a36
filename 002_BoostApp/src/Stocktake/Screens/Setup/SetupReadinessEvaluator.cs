using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Boost.App.Stocktake.Services;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Runs the pre-flight assessment of a new stocktake setup on demand.  The calls - the local
/// starting-readiness probe, master locations, org settings and the existing session lists - are
/// awaited sequentially through <see cref="IStocktakeService"/>.
/// </summary>
public sealed class SetupReadinessEvaluator
{
	private IStocktakeService _service;

	public SetupReadinessEvaluator(IStocktakeService service)
	{
		_service = service;
	}

	public async Task<SetupReadiness> EvaluateAsync()
	{
		// Both values are assigned inside the try; every path past the catch returns, so they are
		// definitely assigned afterwards.
		StocktakeStartReadiness startReadiness;
		List<StocktakeMasterLocations> masterLocations;

		try
		{
			startReadiness = await _service.GetStartReadinessAsync();
			masterLocations = await _service.GetAllMasterLocationsAsync();
		}
		catch (Exception ex)
		{
			return new SetupReadiness
			{
				State = SetupReadinessState.LoadFailed,
				BlockedMessage = $"Couldn't read the local stocktake configuration. {ex.Message}",
			};
		}

		// The probe result is checked only after both calls succeed, so a thrown exception from
		// either call reports LoadFailed before any probe reason is considered.
		if (startReadiness.ProbeFailed)
		{
			return new SetupReadiness
			{
				State = SetupReadinessState.LoadFailed,
				BlockedMessage = startReadiness.Reason ?? "Couldn't read the local stocktake configuration.",
			};
		}

		if (!startReadiness.ServiceCodeConfigured)
		{
			return new SetupReadiness
			{
				State = SetupReadinessState.ServiceCodeNotConfigured,
				BlockedMessage = startReadiness.Reason ?? "The starting service code could not be read from the ZENLAVO database. Contact support for assistance.",
			};
		}

		StocktakeOrgSettingsData? orgSettingsData;

		try
		{
			orgSettingsData = await _service.GetOrgSettingsAsync();
		}
		catch (Exception)
		{
			// Any failure to load the settings is treated the same as having none.
			orgSettingsData = null;
		}

		// Reached both when the service returns null and when it throws, so either case blocks
		// setup with the same connection message.
		if (orgSettingsData == null)
		{
			return new SetupReadiness
			{
				State = SetupReadinessState.OrgSettingsUnavailable,
				BlockedMessage = "Couldn't reach the stocktake service to load your organization's settings. Check your connection and try again.",
			};
		}

		// A failure to list existing sessions isn't fatal - it just degrades to nothing
		// rather than blocking setup.
		IReadOnlyList<string> existingSessionNames = await LoadExistingSessionNamesAsync();

		// Only active locations contribute names; inactive ones are dropped here rather than
		// blocking readiness.
		var readiness = new SetupReadiness
		{
			State = SetupReadinessState.Ready,
			OrgSettings = orgSettingsData,
			MasterLocationNames = masterLocations.Where(l => l.IsActive).Select(l => l.ZenlavoLocationName).ToList(),
			StoresAreSeparatePremises = orgSettingsData.StoresAreSeparatePremises,
			ExistingSessionNames = existingSessionNames,
		};

		return readiness;
	}

	/// <summary>
	/// Open sessions come first, then drafts; duplicates are kept. Each call fails independently,
	/// so a failed open-session lookup still lets drafts through, and if both fail the list is
	/// empty.
	/// </summary>
	private async Task<IReadOnlyList<string>> LoadExistingSessionNamesAsync()
	{
		var names = new List<string>();

		try
		{
			SessionDiscoveryResult openResult = await _service.GetOpenSessionsFromCloudAsync();
			names.AddRange(openResult.Sessions.Select(s => s.Name));
		}
		catch (Exception)
		{
		}

		try
		{
			var drafts = await _service.GetDraftSessionsFromCloudAsync();
			names.AddRange(drafts.Select(s => s.Name));
		}
		catch (Exception)
		{
		}

		return names;
	}
}
