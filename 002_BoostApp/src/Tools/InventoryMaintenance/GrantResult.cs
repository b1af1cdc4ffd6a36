namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// What the grant attempt left in place. The caller still re-checks the permissions afterwards,
/// because the grant script succeeding doesn't prove the SQL Server login has the permission.
/// </summary>
public sealed record GrantResult(bool InventoryGranted, bool ServerStateGranted, string? ErrorMessage);
