using Boost.App.Stocktake;
using Boost.App.Core.Models;

namespace Boost.App.Core.Services;

/// <summary>
/// Service for authenticating with the cloud API and managing access tokens.
/// </summary>
public interface IAuthenticationService : IDisposable
{
    /// <summary>
    /// Whether the user is currently authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Current user information (null if not authenticated).
    /// </summary>
    UserInfo? CurrentUser { get; }

    /// <summary>
    /// Current organization information (null if not authenticated).
    /// </summary>
    OrganizationInfo? CurrentOrganization { get; }

    /// <summary>
    /// Features the user has access to.
    /// </summary>
    IReadOnlyList<string> Features { get; }

    /// <summary>
    /// Sub-features the user has access to.
    /// </summary>
    IReadOnlyList<string> SubFeatures { get; }

    /// <summary>
    /// Features whose trial period has expired.
    /// </summary>
    IReadOnlyList<string> ExpiredFeatures { get; }

    /// <summary>
    /// Sub-features whose trial period has expired.
    /// </summary>
    IReadOnlyList<string> ExpiredSubFeatures { get; }

    /// <summary>
    /// Feature trial entitlements with expiry dates (for countdown banner).
    /// </summary>
    IReadOnlyList<TrialEntitlementInfo> TrialFeatures { get; }

    /// <summary>
    /// Sub-feature trial entitlements with expiry dates.
    /// </summary>
    IReadOnlyList<TrialEntitlementInfo> TrialSubFeatures { get; }

    /// <summary>
    /// Per-feature enforcement info (license vs trial).
    /// </summary>
    IReadOnlyList<FeatureEnforcementInfo> FeatureEnforcement { get; }

    /// <summary>
    /// Whether the user is ZENLAVO staff (bypasses all restrictions).
    /// </summary>
    bool IsZenlavoStaff { get; }

    /// <summary>
    /// Store IDs the user has access to in the ZENLAVO database.
    /// </summary>
    IReadOnlyList<int> StoreIds { get; }

    /// <summary>
    /// Whether the user has ZENLAVO API access configured.
    /// </summary>
    bool HasZenlavoApi { get; }

    /// <summary>
    /// Current session token (for API calls from other services).
    /// </summary>
    string? CurrentToken { get; }

    /// <summary>
    /// Codes of stores currently in the organization's report scope
    /// (18_report_store_scope). Stamped onto generated reports for audit.
    /// </summary>
    IReadOnlyList<string> GuiStores { get; }

    /// <summary>
    /// ID of the current session (for session resume)
    /// </summary>
    long? SessionId { get; }

    /// <summary>
    /// API base URL from environment configuration. Used for DLL source URL generation.
    /// </summary>
    string? ApiBaseUrl { get; }

    /// <summary>
    /// Log in with email and password.
    /// Returns a response containing success status, error details, and login token.
    /// </summary>
    Task<LoginResponse> LoginAsync(string email, string password);

    /// <summary>
    /// Log out and clear the session.
    /// </summary>
    Task LogoutAsync();

    /// <summary>
    /// Validate the current token with the server.
    /// </summary>
    Task<bool> ValidateTokenAsync();

    /// <summary>
    /// Send a heartbeat to indicate the session is still active.
    /// </summary>
    Task SendHeartbeatAsync();

    /// <summary>
    /// Validate session against server (GUI Lock check).
    /// Returns status indicating if session is valid, terminated, or has network error.
    /// </summary>
    Task<SessionValidationResult> ValidateSessionAsync();

    /// <summary>
    /// Handle 401 Unauthorized response.
    /// Attempts auto-login if credentials are stored, otherwise triggers logout.
    /// </summary>
    /// <returns>True if re-login succeeded, false if logout was triggered</returns>
    Task<bool> HandleUnauthorizedResponseAsync();

    /// <summary>
    /// Change password for authenticated user.
    /// </summary>
    Task<ApiResponse<object>> ChangePasswordAsync(string currentPassword, string newPassword);

    /// <summary>
    /// Change password using a temporary token (for users with PasswordMustChange).
    /// The temporary token is stored temporarily, then replaced with the real token on success.
    /// </summary>
    Task<bool> ChangePasswordWithTempTokenAsync(string temporaryToken, string newPassword);

    /// <summary>
    /// Check if user has a specific feature.
    /// </summary>
    bool HasFeature(string featureCode);

    /// <summary>
    /// Check if user has a specific sub-feature.
    /// </summary>
    bool HasSubFeature(string subFeatureCode);

    /// <summary>
    /// Attempt to restore a saved session by validating the stored login token against the API.
    /// Retries up to 3 times with 5-second delays on transient failures.
    /// Returns true if the session was restored, false otherwise.
    /// </summary>
    Task<bool> TryRestoreSessionAsync();

    /// <summary>
    /// Invalidate the locally cached login security data without
    /// sending a logout request (token is already gone server-side).
    /// </summary>
    Task InvalidateCachedSessionAsync();

    /// <summary>
    /// Quick check whether a valid (unexpired) login credentials file exists.
    /// Does not validate against the API — used by app startup to decide
    /// between restoring a session or showing the login screen.
    /// </summary>
    Task<bool> HasValidCachedSessionAsync();

    /// <summary>
    /// Update the user's timezone preference (persists to database and memory).
    /// </summary>
    Task<bool> UpdateTimezonePreferenceAsync(string timezoneId);

    /// <summary>
    /// Raised when authentication state changes (logged in or out).
    /// </summary>
    event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    /// <summary>
    /// Raised when the session is terminated by the server (e.g., logged in elsewhere).
    /// </summary>
    event EventHandler<SessionValidationResult>? SessionTerminated;
}
