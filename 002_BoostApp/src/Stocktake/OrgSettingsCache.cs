using System.Text.Json;

namespace Boost.App.Stocktake;

/// <summary>
/// Reads and writes the organisation's settings as one JSON value, the same
/// flat shape the dashboard fetch already produces, so the setup view can keep
/// the last values it was given and still open with nothing to upload. No
/// dependence on the host, which reads <c>L_SystemOption</c> and writes it
/// back after a save; the view never talks to either.
/// </summary>
public static class OrgSettingsCache
{
    public const string OptionKey = "ST_OrgSettingsCache";

    public static string Serialize(StocktakeOrgSettingsData settings)
        => JsonSerializer.Serialize(settings);

    /// <summary>
    /// The settings held from the last successful dashboard fetch, or
    /// <c>null</c> when nothing was held or it can't be read, in which case the
    /// setup view starts from its spreadsheet defaults.
    /// </summary>
    public static StocktakeOrgSettingsData? Deserialize(string? json)
    {
        // Null, empty or whitespace means nothing was cached, and is treated the same as an
        // unreadable value.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StocktakeOrgSettingsData>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
