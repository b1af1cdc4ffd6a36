/*
 * Declares the dialogs an inventory maintenance run uses. They block the run, request a grant,
 * confirm other sessions through a recheck callback, confirm the run, run work behind a progress
 * message, and show failures, summaries and export results. The enum tracks run status.
 */
using System.Threading.Tasks;

namespace Boost.App.Tools.InventoryMaintenance
{
    public interface IInventoryMaintenanceDialogs
    {
        void ShowBlocked(string reason);

        Task<GrantResult?> RequestGrantAsync(MaintenancePermissions current);

        Task<bool> ConfirmOtherSessionsAsync(OtherSessionsResult sessions, System.Func<Task<OtherSessionsResult>> recheck);

        bool ConfirmRun();

        Task<T> RunWithProgressAsync<T>(string message, System.Func<Task<T>> work);

        void ShowFailure(string message);

        void ShowSummary(MaintenanceRunDetail detail);

        string? PickExportPath(string defaultFileName);

        void ShowExportError(string message);
    }

    public enum MaintenanceRunStatus
    {
        InProgress,
        Applied,
        Failed,
        Unknown
    }
}
