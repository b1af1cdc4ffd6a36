namespace Boost.App.Core.Services;

/// <summary>
/// Shows times in the signed-in user's preferred time zone (<c>UserInfo.TimezoneId</c>), or in the
/// machine's own zone when the user has none or it is unknown here.
/// </summary>
public static class TimezoneService
{
    private static IAuthenticationService? _auth;

    public static void Initialize(IAuthenticationService auth) => _auth = auth;

    /// <summary>The user's preferred time zone id, or null when none is set.</summary>
    public static string? GetCurrentTimezoneId() => _auth?.CurrentUser?.TimezoneId is { Length: > 0 } id ? id : null;

    public static DateTime ConvertUtcToLocal(DateTime utc)
    {
        var zone = TimeZoneInfo.Local;
        if (GetCurrentTimezoneId() is { } id)
        {
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
    }

    public static DateTime? ConvertUtcToLocal(DateTime? utc) => utc is { } value ? ConvertUtcToLocal(value) : null;
}
