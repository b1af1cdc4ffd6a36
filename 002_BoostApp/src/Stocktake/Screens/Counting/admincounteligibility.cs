/*
 * Decides whether an admin count can be entered. The session must be in the admin stage for its
 * mode, and the item's status must be one of three eligible values, all compared ignoring case.
 */
using System;

namespace Boost.App.Stocktake.Screens.Counting
{
    public static class AdminCountEligibility
    {
        /// <summary>
        /// With location enforcement the admin stage is Active, and without it Reviewing. For
        /// example, (false, "reviewing") is open and (true, "Reviewing") is not.
        /// </summary>
        public static bool IsStageOpen(bool locationEnforcement, string sessionStatus) =>
            string.Equals(
                sessionStatus,
                locationEnforcement ? "Active" : "Reviewing",
                StringComparison.OrdinalIgnoreCase);

        // Only variance, requires_admin and recount items take an admin count.
        public static bool IsItemEligible(string? countStatus) =>
            string.Equals(countStatus, "variance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(countStatus, "requires_admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(countStatus, "recount", StringComparison.OrdinalIgnoreCase);

        public static bool CanAdminCount(string? countStatus, bool locationEnforcement, string sessionStatus) =>
            IsStageOpen(locationEnforcement, sessionStatus) && IsItemEligible(countStatus);
    }
}
