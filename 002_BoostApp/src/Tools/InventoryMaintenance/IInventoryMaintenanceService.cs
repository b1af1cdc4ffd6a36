/*
 * Declares inventory maintenance operations. It reads permissions and other sessions, runs
 * maintenance under a Windows user name and a Boost user name, grants access with admin
 * credentials, and reads run history and detail.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Boost.App.Tools.InventoryMaintenance
{
    public interface IInventoryMaintenanceService
    {
        Task<MaintenancePermissions> GetPermissionsAsync();

        Task<OtherSessionsResult> GetOtherSessionsAsync();

        Task<MaintenanceRunResult> RunAsync(string windowsUser, string boostUser);

        Task<MaintenanceRunInfo?> GetLastAppliedRunAsync();

        Task<IReadOnlyList<MaintenanceRunInfo>> GetRunHistoryAsync();

        Task<MaintenanceRunDetail> GetRunDetailAsync(int runId);

        Task<GrantResult> GrantAsync(AdminCredentials credentials);
    }
}
