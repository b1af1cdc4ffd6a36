using System;

namespace Boost.App.Core.Services;

/// <summary>
/// Event arguments raised by <see cref="IAuthenticationService.AuthenticationStateChanged"/>
/// when the local authentication state transitions (sign-in, sign-out, or session expiry).
/// </summary>
public class AuthenticationStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Whether the user is currently authenticated after the state change.
    /// </summary>
    public bool IsAuthenticated { get; init; }

    /// <summary>
    /// User information if authenticated, otherwise <c>null</c>.
    /// </summary>
    public Models.UserInfo? User { get; init; }

    /// <summary>
    /// Human-readable reason for the state change, e.g. "Session refreshed during sync",
    /// "User logged out", "Session expired". Defaults to an empty string, never <c>null</c>.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}
