using System;
using System.Collections.Generic;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Permissions the caller has.
/// </summary>
public sealed record MaintenancePermissions(
  bool CanUpdateRolls,
  bool CanUpdateItems,
  bool CanViewServerState)
{
  /// <summary>
  /// Inventory changes need both rights together. A caller with only roll rights, or only item
  /// rights, gets false. CanViewServerState plays no part here.
  /// </summary>
  public bool CanUpdateInventory => CanUpdateRolls && CanUpdateItems;
}

/// <summary>One other Boost session, for the maintenance concurrency warning.</summary>
public sealed record OtherSession(string HostName, string ProgramName);

/// <summary>The "other users" check result. CouldCheck=false means the check itself failed.</summary>
public sealed record OtherSessionsResult(
  bool CouldCheck,
  IReadOnlyList<OtherSession> Sessions);

/// <summary>Recent or historical maintenance run data for a control/status view.</summary>
public sealed record MaintenanceRunInfo(
  int RunId,
  DateTime StartedAt,
  DateTime? CompletedAt,
  string? WindowsUser,
  string? BoostUser,
  string? ZenlavoDb,
  MaintenanceRunStatus Status,
  int? ErrorNumber,
  string? ErrorMessage,
  int RollsChanged,
  int ItemsChanged,
  int ReviewCount,
  int SkippedCount);

/// <summary>
/// Outcome of one maintenance run.
/// </summary>
public sealed record MaintenanceRunResult(
  int RunId,
  MaintenanceRunStatus Status,
  int? ErrorNumber,
  string? ErrorMessage)
{
  /// <summary>True if the refresh could not start because ZENLAVO was busy.</summary>
  public bool IsZenlavoBusy => MaintenanceErrors.IsZenlavoBusy(ErrorNumber);
}

/// <summary>Error numbers that identify the ZENLAVO-busy outcome.</summary>
public static class MaintenanceErrors
{
  /// <summary>
  /// True for 1205 (deadlock) and 1222 (lock request timeout).
  /// </summary>
  public static bool IsZenlavoBusy(int? errorNumber)
  {
    // Deadlock (1205) and lock timeout (1222) count as busy, not as failures. A null number, or
    // any other number, gives false, so those runs show as errors. The same test backs IsZenlavoBusy
    // on the run result.
    return errorNumber is 1205 or 1222;
  }
}
