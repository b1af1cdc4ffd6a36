/*
 * Maps snake_case status strings from the API to location and count status enums, and maps those
 * enums to the labels shown in the UI. Lookups ignore case, and null or unknown input falls back
 * to Pending instead of throwing. CountStatusMapper also builds a direct API-string-to-label table
 * from its other two tables when the type is first used.
 */
namespace Boost.App.Stocktake;

/// <summary>
/// Status mapper for location statuses.
/// </summary>
public static class LocationStatusMapper
{
    /// <summary>
    /// Keys match case-insensitively, so "In_Progress" maps the same as "in_progress".
    /// </summary>
    private static readonly Dictionary<string, LocationStatusType> ApiToEnum = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pending"] = LocationStatusType.Pending,
        ["in_progress"] = LocationStatusType.InProgress,
        ["completed"] = LocationStatusType.Completed,
        ["completed_with_variance"] = LocationStatusType.CompletedWithVariance,
        ["recount_required"] = LocationStatusType.RecountRequired,
        ["requires_admin"] = LocationStatusType.RequiresAdmin,
        ["completed_with_notes"] = LocationStatusType.CompletedWithNotes,
        ["pending_admin"] = LocationStatusType.PendingAdmin,
        ["pending_approval"] = LocationStatusType.PendingApproval,
    };

    /// <summary>
    /// Pending is shown as "Not Started" here, while the count status table shows the same state as
    /// "Pending".
    /// </summary>
    private static readonly Dictionary<LocationStatusType, string> EnumToDisplay = new()
    {
        [LocationStatusType.Pending] = "Not Started",
        [LocationStatusType.InProgress] = "In Progress",
        [LocationStatusType.Completed] = "Completed",
        [LocationStatusType.CompletedWithVariance] = "Completed (Variance)",
        [LocationStatusType.RecountRequired] = "Recount Required",
        [LocationStatusType.RequiresAdmin] = "Needs Review",
        [LocationStatusType.CompletedWithNotes] = "Completed (Notes)",
        [LocationStatusType.PendingAdmin] = "Pending Admin",
        [LocationStatusType.PendingApproval] = "Pending Approval",
    };

    /// <summary>
    /// Null, empty and unrecognised strings all give Pending; for example "archived" becomes
    /// Pending and is then displayed as "Not Started".
    /// </summary>
    public static LocationStatusType FromApiString(string? status) =>
        status != null && ApiToEnum.TryGetValue(status, out var value) ? value : LocationStatusType.Pending;

    /// <summary>
    /// The "Not Started" fallback covers enum values missing from the table, such as an integer
    /// cast to the enum.
    /// </summary>
    public static string ToDisplayString(LocationStatusType status) =>
        EnumToDisplay.GetValueOrDefault(status, "Not Started");
}

/// <summary>
/// Status mapper for item count statuses.
/// </summary>
public static class CountStatusMapper
{
    /// <summary>
    /// Both "matches_expected_qty" and "variance" count as finished: they display as "Completed"
    /// and "Completed (Variance)".
    /// </summary>
    private static readonly Dictionary<string, CountStatusType> ApiToEnum = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pending"] = CountStatusType.Pending,
        ["in_progress"] = CountStatusType.InProgress,
        ["counted"] = CountStatusType.Counted,
        ["recount"] = CountStatusType.Recount,
        ["matches_expected_qty"] = CountStatusType.MatchesExpectedQty,
        ["variance"] = CountStatusType.Variance,
        ["requires_admin"] = CountStatusType.RequiresAdmin,
        ["reconciled"] = CountStatusType.Reconciled,
    };

    /// <summary>
    /// Every enum value that ApiToEnum produces needs an entry here, or the static constructor's
    /// indexer throws and the type fails to initialise.
    /// </summary>
    private static readonly Dictionary<CountStatusType, string> EnumToDisplay = new()
    {
        [CountStatusType.Pending] = "Pending",
        [CountStatusType.InProgress] = "In Progress",
        [CountStatusType.Counted] = "Counted",
        [CountStatusType.Recount] = "Recount Required",
        [CountStatusType.MatchesExpectedQty] = "Completed",
        [CountStatusType.Variance] = "Completed (Variance)",
        [CountStatusType.RequiresAdmin] = "Needs Review",
        [CountStatusType.Reconciled] = "Reconciled",
    };

    /// <summary>
    /// Converts API snake_case status to enum.
    /// </summary>
    public static CountStatusType FromApiString(string? status) =>
        status != null && ApiToEnum.TryGetValue(status, out var value) ? value : CountStatusType.Pending;

    /// <summary>
    /// Converts enum to display-friendly status string.
    /// </summary>
    public static string ToDisplayString(CountStatusType status) =>
        EnumToDisplay.GetValueOrDefault(status, "Pending");

    /// <summary>
    /// Converts API snake_case status to display-friendly string.
    /// </summary>
    public static string ApiStringToDisplayString(string? status) =>
        status != null && ApiToDisplay.TryGetValue(status, out var display) ? display : "Pending";

    /// <summary>
    /// Filled by the static constructor. Static field initializers run before the constructor body,
    /// so both source tables already exist when it runs.
    /// </summary>
    private static readonly Dictionary<string, string> ApiToDisplay = new(StringComparer.OrdinalIgnoreCase);
    static CountStatusMapper()
    {
        // Example: "recount" maps to Recount, which maps to "Recount Required". This table keeps
        // the case-insensitive comparer, so "RECOUNT" resolves the same way.
        foreach (var kvp in ApiToEnum)
            ApiToDisplay[kvp.Key] = EnumToDisplay[kvp.Value];
    }
}
