namespace Boost.App.Core.Models;

/// <summary>
/// Backend error codes for login failures.
/// </summary>
public static class AuthErrorCodes
{
    /// <summary>
    /// These strings are compared against codes returned by the backend, so they must match the
    /// server values exactly.
    /// </summary>
    public const string InvalidCredentials = "INVALID_CREDENTIALS";
    public const string UserDisabled = "USER_DISABLED";
    public const string OrganizationInactive = "ORGANIZATION_INACTIVE";
    public const string PasswordExpired = "PASSWORD_EXPIRED";
    /// <summary>
    /// Session-level limit, distinct from the per-feature concurrency limit below.
    /// </summary>
    public const string ConcurrentLimitReached = "CONCURRENT_LIMIT_REACHED";
    public const string FeatureConcurrentLimitReached = "FEATURE_CONCURRENT_LIMIT_REACHED";
    public const string NotFound = "NOT_FOUND";
    public const string Forbidden = "FORBIDDEN";
    public const string BadRequest = "BAD_REQUEST";
    public const string ServiceUnavailable = "SERVICE_UNAVAILABLE";
    /// <summary>
    /// Client-side code for a failed request, as opposed to a rejection from the server.
    /// </summary>
    public const string NetworkError = "NETWORK_ERROR";
}

/// <summary>
/// Status of server-side session validation.
/// </summary>
public enum SessionValidationStatus
{
    /// <summary>Session is valid</summary>
    Valid = 0,

    /// <summary>Session has been terminated (e.g., logged in elsewhere)</summary>
    SessionTerminated,

    /// <summary>Network error during validation</summary>
    NetworkUnavailable,

    /// <summary>No session token available</summary>
    NotAuthenticated
}
