// App/Stocktake/StocktakeApiErrors.cs
// Turns a stocktake API error into a message a user can act on. Kept out of
// the dialog code so the wording is unit-testable. Refine the wording here,
// not at call sites.

using System.Linq;
using System.Text;
using System.Text.Json;

namespace Boost.App.Stocktake;

public static class StocktakeApiErrors
{
    private const string GenericFailure = "The stocktake service reported an error. Please try again.";

    /// <summary>
    /// Passed when the caller supplies no display codes, so store badges fall back to whatever
    /// FormatStoreBadges does for an unmapped store number.
    /// </summary>
    private static readonly Dictionary<int, string> EmptyStoreDisplayCodes = new();

    // Shown when a write whose outcome is unverified is not sent again.
    public const string UnverifiedNotResent =
        "Not sent again. If the change is already in ZENLAVO, switch this row to Manual Adjustment " +
        "and process it. Otherwise, process it again and answer Yes.";

    /// <summary>
    /// Maps a stocktake API error code and message to user-facing text.
    /// </summary>
    public static string Describe(string? errorCode, string? message, JsonElement? additionalInfo,
        IReadOnlyDictionary<int, string>? storeDisplayCodes = null) => errorCode switch
    {
        // Prefer the cloud's 409 message verbatim: it names the offending
        // stores or locations (org-wide conflicts arrive as a -1
        // contestedStores and get a generic line).
        "ACTIVE_SESSION_EXISTS" when !string.IsNullOrWhiteSpace(message) => message,
        "ACTIVE_SESSION_EXISTS" when IsOrgWideConflict(additionalInfo) =>
            "An active stocktake already exists for this organization.",
        "ACTIVE_SESSION_EXISTS" => DescribeContestedStores(
            GetContestedStores(additionalInfo), storeDisplayCodes),
        "SESSION_HAS_NO_STORES" =>
            "This stocktake covers no stores, which usually means its items did not load. " +
            "Load the items to be counted, then activate it again.",
        "STORE_LOCATION_COLLISION" => DescribeLocationCollision(message, additionalInfo),
        "STORE_ACCESS_DENIED" when !string.IsNullOrWhiteSpace(message) => message,
        "STORE_ACCESS_DENIED" =>
            "You don't have access to the stores in this stocktake. " +
            "Contact your administrator if you believe this is wrong.",
        "NO_GRANTED_STORES" =>
            "Your role doesn't grant access to any store, so you can't start a stocktake. " +
            "Ask an administrator to grant your role at least one store.",
        "NO_ORGANIZATION_STORES" =>
            "This organization has no stores. " +
            "This is usually a temporary problem reaching ZENLAVO, so try again. " +
            "If it persists, sync stores from ZENLAVO before starting a stocktake.",
        "LOCK_NOT_HELD" =>
            "The stocktake lock is no longer held by this workstation. " +
            "Select Try Again to take the stocktake back and continue resolving variances.",
        "RESOLUTION_NOT_CONFIGURED" =>
            "This resolution has not been configured yet.",
        "ZENLAVO_NOT_CONFIGURED" =>
            "ZENLAVO API credentials are not configured for this organization.",
        "INVALID_SESSION_STATUS" when !string.IsNullOrWhiteSpace(message) => message,
        "INVALID_SESSION_STATUS" =>
            "This stocktake is no longer in a state that allows this action.",
        "DUPLICATE_LOCATION" when !string.IsNullOrWhiteSpace(message) => message,
        "DUPLICATE_LOCATION" =>
            "A location with the same name already exists in the master list.",
        _ when string.IsNullOrWhiteSpace(message) => GenericFailure,
        _ => message
    };

    private static string DescribeContestedStores(List<int>? stores,
        IReadOnlyDictionary<int, string>? storeDisplayCodes)
    {
        // Covers a missing or malformed contestedStores as well as an empty list, giving a line
        // that names no stores.
        if (stores == null || stores.Count <= 0)
            return "Another stocktake is already counting one or more of this stocktake's stores.";

        var badges = StocktakeSessionDisplay.FormatStoreBadges(stores, storeDisplayCodes ?? EmptyStoreDisplayCodes);
        // Exactly one badge uses the singular wording; several badges are comma-joined, e.g.
        // "Stores 1, 4 are...".
        return badges.Count != 1
            ? "Stores " + string.Join(", ", badges) + " are already being counted by another stocktake."
            : "Store " + badges[0] + " is already being counted by another stocktake.";
    }

    /// <summary>
    /// Process (combined resolution endpoint) has its own failure wording:
    /// its codes are unique to it, and the failure text surfaces in the row
    /// and the action footer flash.
    /// </summary>
    public static string DescribeProcessFailure(string? errorCode, string? message) => errorCode switch
    {
        // Transport/local failure, no response body. Say something
        // actionable, not a raw client error.
        null =>
            "Boost couldn't get a response from the stocktake service. " +
            "Check your internet connection, then process this variance again.",
        "INVALID_REQUEST" =>
            "No resolution is selected for this variance. " +
            "Choose one in the Selected Resolution column, then process it again.",
        "RESOLUTION_NOT_CONFIGURED" =>
            "This resolution has not been configured yet. " +
            "Click Configure to set it up, then process it again.",
        "RESOLUTION_NOT_FOUND" =>
            "This variance is no longer part of the stocktake, usually because it was resolved " +
            "from another computer. Close and reopen this screen to see the current list.",
        "SESSION_NOT_FOUND" =>
            "This stocktake could not be found. It may have been canceled.",
        "FORBIDDEN" =>
            "You don't have permission to process stocktake resolutions. " +
            "Ask an administrator for stocktake administration access.",
        // Cloud-side failures: the client only needs to say what the user
        // can do about it.
        "INTERNAL_SERVER_ERROR" =>
            "The stocktake service ran into a problem processing this variance. " +
            "Try again, and contact support if it keeps happening.",
        _ => Describe(errorCode, message, null)
    };

    /// <summary>
    /// The first-attempt prompt for a write whose fate is unknown. `info`
    /// carries the client's own durability record; a missing timestamp drops
    /// the time-phrase rather than guessing.
    /// </summary>
    public static string DescribeUnverifiedAttempt(UnverifiedAttemptInfo info)
    {
        // A default timestamp means none was recorded, so the phrase is left out. Otherwise it is
        // converted to local time and formatted with the current culture's short date and time.
        var timePhrase = info.AttemptedAt == default
            ? string.Empty
            : $" at {info.AttemptedAt.ToLocalTime():g}";
        return $"An earlier attempt sent this {DescribeUnverifiedChange(info.Method)} to ZENLAVO{timePhrase} " +
            "but never heard back, so it may or may not have been applied.\n\n" +
            "Check this item in ZENLAVO. Has the change NOT been applied, so it is safe to send again?";
    }

    // Unknown methods fall back to the generic word rather than mislabeling
    // the change.
    private static string DescribeUnverifiedChange(string? method) => method?.Trim().ToUpperInvariant() switch
    {
        "INVENTORY.INVENTORYADJUSTMENTS" => "inventory adjustment",
        "INVENTORY.RECEIVEFOUNDINVENTORY" => "found inventory receipt",
        _ => "change"
    };

    /// <summary>
    /// The cloud's ACTIVE_SESSION_EXISTS 409 carries the disputed store
    /// numbers in additionalInfo.contestedStores. Extracts them, or null when
    /// the payload does not have that shape.
    /// </summary>
    public static List<int>? GetContestedStores(JsonElement? additionalInfo)
    {
        // Anything but a JSON object, including null, yields null rather than an empty list, so
        // callers can tell "no data" apart from "no stores".
        if (additionalInfo is not { ValueKind: JsonValueKind.Object } info)
            return null;

        if (!info.TryGetProperty("contestedStores", out var contested) ||
            contested.ValueKind != JsonValueKind.Array)
            return null;

        var stores = new List<int>();
        foreach (var element in contested.EnumerateArray())
        {
            // A single non-integer element, such as a string or 1.5, rejects the whole array, so a
            // partly malformed list never names the wrong stores.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var store))
                stores.Add(store);
            else
                return null;
        }

        return stores;
    }

    /// <summary>
    /// The marker the cloud writes as the entire content of contestedStores
    /// when it holds a live session this client has not downloaded, so the
    /// collision cannot be attributed to specific stores.
    /// </summary>
    public static bool IsOrgWideConflict(JsonElement? additionalInfo)
    {
        var stores = GetContestedStores(additionalInfo);
        // Only an array holding exactly one element, -1, counts as the marker; [-1, 3] is treated
        // as ordinary store numbers.
        return stores is { Count: 1 } && stores[0] is -1;
    }

    /// <summary>
    /// The cloud's STORE_LOCATION_COLLISION 409: locations one active session
    /// is counting and another is about to. additionalInfo.locations lists
    /// them per location as {location, stores}, so the message can name each
    /// location, the stores using it, and the fix (prefix the locations, or
    /// run one stocktake per store) instead of surfacing a raw 409.
    /// </summary>
    private static string DescribeLocationCollision(string? message, JsonElement? additionalInfo)
    {
        var lines = ReadCollisionLines(additionalInfo);
        // When no line could be read, the cloud's own message is preferred, and the generic text
        // is used only if that message is blank.
        if (lines.Count == 0)
        {
            return string.IsNullOrWhiteSpace(message)
                ? "These locations are used by more than one store, which isn't allowed " +
                  "once stores are counted separately. Prefix them with a store code in ZENLAVO, " +
                  "or run one stocktake per store."
                : message;
        }

        var body = new StringBuilder();
        body.AppendLine("These locations are used by more than one store, which isn't allowed " +
                        "once stores are counted separately:");
        body.AppendLine();

        foreach (var line in lines)
        {
            body.AppendLine(line);
        }

        body.AppendLine();
        body.Append("Prefix them with a store code in ZENLAVO, or run one stocktake per store.");
        return body.ToString();
    }

    private static List<string> ReadCollisionLines(JsonElement? additionalInfo)
    {
        var lines = new List<string>();
        if (additionalInfo is not { ValueKind: JsonValueKind.Object } info)
            return lines;

        if (!info.TryGetProperty("locations", out var collisions) ||
            collisions.ValueKind != JsonValueKind.Array)
            return lines;

        foreach (var collision in collisions.EnumerateArray())
        {
            // Entries without a string location are dropped silently, while stores that are
            // missing or not an array still keep the location line.
            if (collision.ValueKind != JsonValueKind.Object ||
                !collision.TryGetProperty("location", out var locationElement) ||
                locationElement.ValueKind != JsonValueKind.String)
                continue;

            var stores = collision.TryGetProperty("stores", out var storesElement) &&
                         storesElement.ValueKind == JsonValueKind.Array
                ? storesElement.EnumerateArray()
                    .Where(store => store.ValueKind == JsonValueKind.Number)
                    .Select(store => store.GetRawText())
                    .ToList()
                : new List<string>();

            lines.Add(stores.Count > 0
                ? $"  {locationElement.GetString()} (stores {string.Join(", ", stores)})"
                : $"  {locationElement.GetString()}");
        }

        return lines;
    }

    /// <summary>
    /// The client equivalent of the cloud's LOCATION_NOT_IN_MASTER_LIST
    /// enforcement error: every location still on an item must exist in the
    /// store's master location list before a Count by Location stocktake
    /// activates.
    /// </summary>
    public static string DescribeEnforcementFailure(LocationEnforcementFailure failure)
    {
        var lines = new List<string>
        {
            "This stocktake uses Count by Location, so every item must be at a location on " +
            "your master location list.",
            "",
            "The stocktake was not started."
        };

        // Items with no location and locations not on the list are reported separately; either
        // block is left out when its count is zero.
        if (failure.ItemsWithNoLocation > 0)
        {
            lines.Add("");
            lines.Add(Plural.Count(failure.ItemsWithNoLocation, "item") + " " +
                Plural.Verb(failure.ItemsWithNoLocation, "has", "have") + " no location in ZENLAVO.");
        }

        if (failure.LocationsNotInMasterList.Count > 0)
        {
            lines.Add("");
            lines.Add(Plural.Count(failure.LocationsNotInMasterList.Count, "location") + " " +
                Plural.Verb(failure.LocationsNotInMasterList.Count, "isn't", "aren't") +
                " on your master location list:");
            // Only the first 15 locations are listed; with 20, five appear as "... and 5 more".
            lines.AddRange(failure.LocationsNotInMasterList.Take(15).Select(l => "    " + l));
            if (failure.LocationsNotInMasterList.Count > 15)
                lines.Add($"    ... and {failure.LocationsNotInMasterList.Count - 15} more");
        }

        lines.Add("");
        lines.Add("Go back to the Invalid locations check to fix these items, or add the " +
                  "locations to your master location list in Settings, then try again.");

        // Joined with a bare newline, and empty entries become blank separator lines.
        return string.Join("\n", lines);
    }
}
