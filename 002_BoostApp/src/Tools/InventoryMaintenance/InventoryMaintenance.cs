/*
 * Immutable records hold a maintenance run's before and after quantities for each roll and each
 * item, grouped under MaintenanceRunDetail. They also hold admin login credentials whose generated
 * ToString hides the password.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Boost.App.Tools.InventoryMaintenance;

public sealed record RollChange(
    string  RollNum,
    string  FixRule,
    string  Reason,
    string? Outcome,
    double  BegLength,
    double  OldUsed,
    double? NewUsed,
    double  OldResv,
    double? NewResv,
    double  OldAvail,
    double? NewAvail,
    double? HistUsed,
    double? LineResv);

public sealed record ItemChange(
    int     SystemRefNum,
    string  ItemNum,
    string  Units,
    string  FixRule,
    string  Reason,
    string? Outcome,
    double  OldRcvd,
    double? NewRcvd,
    double  OldUsed,
    double? NewUsed,
    double  OldResv,
    double? NewResv,
    double  OldAvail,
    double? NewAvail);

public sealed record MaintenanceRunDetail(
    MaintenanceRunInfo            Run,
    IReadOnlyList<RollChange>     Rolls,
    IReadOnlyList<ItemChange>     Items);

public sealed record AdminCredentials(
    bool    UseWindowsAuth,
    string? UserName,
    string? Password)
{
    /// <summary>
    /// Replaces the record's generated member printer, so ToString shows the user name but masks
    /// the password. Returning true tells ToString that members were written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("UseWindowsAuth = ").Append(UseWindowsAuth);
        builder.Append(", UserName = ").Append(UserName);
        builder.Append(", Password = ***");
        return true;
    }
}
