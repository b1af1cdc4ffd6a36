/*
 * Picks a default paper size from a country code: Letter for US, CA or a blank value, ignoring
 * case and surrounding spaces, and A4 for anything else. CurrentCountry reads the organization's
 * country from the service passed to Initialize and is null before Initialize runs.
 */
using Boost.App.Core.Services;

namespace Boost.App.Core.Models;

public static class PrintPaperDefaults
{
    private static IAuthenticationService _authService;

    public static string CurrentCountry => _authService?.CurrentOrganization?.Country;

    public static void Initialize(IAuthenticationService authService) => _authService = authService;

    public static PrintPaperSize For(string country) => string.IsNullOrWhiteSpace(country)
        || country.Trim().Equals("US", StringComparison.OrdinalIgnoreCase)
        || country.Trim().Equals("CA", StringComparison.OrdinalIgnoreCase)
            ? PrintPaperSize.Letter
            : PrintPaperSize.A4;
}
