namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// Result of checking whether setup may start; BlockedMessage explains a blocked State.
/// </summary>
public sealed class SetupReadiness
{
    public required SetupReadinessState State { get; init; }

    public string? BlockedMessage { get; init; }

    public StocktakeOrgSettingsData? OrgSettings { get; init; }

    public IReadOnlyList<string> MasterLocationNames { get; init; } = [];

    /// <summary>Names of the org's existing sessions, used to keep the default session name unique.</summary>
    public IReadOnlyList<string> ExistingSessionNames { get; init; } = [];

    /// <summary>
    /// Passed to ScopeStepViewModel.Load to decide whether the store filter shows and is required.
    /// </summary>
    public bool StoresAreSeparatePremises { get; init; }
}
