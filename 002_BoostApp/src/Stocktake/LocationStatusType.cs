/*
 * Statuses a stocktake location can hold, including recount, admin and approval holds.
 */
namespace Boost.App.Stocktake
{
    public enum LocationStatusType
    {
        Pending,
        InProgress,
        Completed,
        CompletedWithVariance,
        RecountRequired,
        RequiresAdmin,
        CompletedWithNotes,
        PendingAdmin,
        PendingApproval
    }
}
