using System.Globalization;

namespace Boost.App.Stocktake;

/// <summary>
/// Serialization for the cloud-API cache freshness timestamps persisted in the
/// BoostOptions key/value table, so the at-activation refreshes can skip the
/// network when cached data is recent enough.
/// </summary>
public static class StocktakeCacheSyncTimestamps
{
    /// <summary>
    /// Keys in the shared BoostOptions table; renaming them loses the stored timestamps and forces
    /// a sync.
    /// </summary>
    public const string OrgSettingsOptionKey = "ST_OrgSettingsCacheSyncedAtUtc";
    public const string MasterLocationOptionKey = "ST_MasterLocationCacheSyncedAtUtc";

    /// <summary>
    /// The round-trip "O" format keeps the Kind marker, so a Utc value reads back as Utc. A caller
    /// that passes a Local value stores it with its offset.
    /// </summary>
    public static string Serialize(DateTime utcTimestamp) =>
        utcTimestamp.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a stored timestamp back to UTC; null when absent or
    /// unparseable, which callers treat as "sync now" (never infer).
    /// </summary>
    public static DateTime? Deserialize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed))
            return null;

        // Local values, those with an offset, are converted to UTC. Unspecified values, with no
        // zone marker, are assumed to be UTC already rather than shifted.
        return parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
        };
    }
}
