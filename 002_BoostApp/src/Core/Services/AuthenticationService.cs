/*
 * Keeps the signed-in session for the application and talks to one auth endpoint, naming the
 * operation in each request body. A successful login builds the session, caches it as JSON under
 * the user's local application data, starts a one-minute heartbeat and raises
 * AuthenticationStateChanged. Every public entitlement and user property reads from that single
 * session object, which permission refreshes replace whole. When the server rejects the session,
 * the session, heartbeat and cache are cleared, and then SessionTerminated is raised. At startup,
 * TryRestoreSessionAsync reuses the cached session only after the server accepts its token.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Boost.App.Core.Models;
using Boost.App.Stocktake;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Core.Services;

/// <summary>
/// Signs in against the cloud API and holds the session: the token, the user and organisation, and
/// the entitlements (features, sub-features, expired, trials, enforcement, stores) that the login,
/// the token check and the heartbeat's permissions refresh. Every call goes to the one auth endpoint
/// with the operation named in the body's <c>function</c> field. The signed-in session is cached per
/// Windows user; <see cref="TryRestoreSessionAsync"/> resumes it only after the server confirms the token.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>The auth endpoint, under <c>AuthSettings:ApiBaseUrl</c>.</summary>
    private const string AuthPath = "auth";
    /// <summary>
    /// ReadCacheAsync ignores a cache whose last successful auth is seven days old or more.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// A restore tries up to three times, waiting five seconds after each of the first two network
    /// failures, so it waits at most ten seconds.
    /// </summary>
    private const int RestoreAttempts = 3;
    private static readonly TimeSpan RestoreRetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>How often a signed-in session tells the server it is still in use.</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _cacheFilePath;
    /// <summary>
    /// Null means signed out; every session-derived property below falls back to an empty list,
    /// false or null from here.
    /// </summary>
    private CachedAuthData? _session;
    /// <summary>
    /// Holds the cancellation source of the running heartbeat loop, or null when no loop runs.
    /// </summary>
    private CancellationTokenSource? _heartbeat;

    public AuthenticationService(HttpClient httpClient, IConfiguration configuration)
        : this(httpClient, configuration, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boost", "session.json"))
    {
    }

    /// <summary>
    /// The cache path is a parameter so the session file's location can be chosen; the other
    /// constructor passes the per-user default.
    /// </summary>
    public AuthenticationService(HttpClient httpClient, IConfiguration configuration, string cacheFilePath)
    {
        _httpClient = httpClient;
        _cacheFilePath = cacheFilePath;
        // Trimming the trailing slash keeps AuthUrl to a single separator: a base ending in "/"
        // still gives base + "/auth".
        ApiBaseUrl = configuration["AuthSettings:ApiBaseUrl"]?.TrimEnd('/');
    }

    public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;
    public event EventHandler<SessionValidationResult>? SessionTerminated;

    public bool IsAuthenticated => _session is not null;
    public UserInfo? CurrentUser => _session?.User;
    public OrganizationInfo? CurrentOrganization => _session?.Organization;
    public IReadOnlyList<string> Features => _session?.Features ?? [];
    public IReadOnlyList<string> SubFeatures => _session?.SubFeatures ?? [];
    public IReadOnlyList<string> ExpiredFeatures => _session?.ExpiredFeatures ?? [];
    public IReadOnlyList<string> ExpiredSubFeatures => _session?.ExpiredSubFeatures ?? [];
    public IReadOnlyList<TrialEntitlementInfo> TrialFeatures => _session?.TrialFeatures ?? [];
    public IReadOnlyList<TrialEntitlementInfo> TrialSubFeatures => _session?.TrialSubFeatures ?? [];
    public IReadOnlyList<FeatureEnforcementInfo> FeatureEnforcement => _session?.FeatureEnforcement ?? [];
    public bool IsZenlavoStaff => _session?.User?.IsZenlavoStaff ?? false;
    public IReadOnlyList<int> StoreIds => _session?.StoreIds ?? [];
    /// <summary>
    /// Set from the login reply and reset by ClearAsync; restoring a cached session does not set
    /// it.
    /// </summary>
    public bool HasZenlavoApi { get; private set; }
    public string? CurrentToken => _session?.Token;
    public IReadOnlyList<string> GuiStores => _session?.GuiStores ?? [];
    public long? SessionId => _session?.SessionId;
    public string? ApiBaseUrl { get; }

    private string AuthUrl => $"{ApiBaseUrl}/{AuthPath}";

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        LoginResponse? response;
        try
        {
            // A transport failure becomes NetworkError, and a reply that is not JSON reads as null
            // and becomes ServiceUnavailable below.
            using var reply = await _httpClient.PostAsJsonAsync(AuthUrl, new { function = "login", email, password }, JsonOptions);
            response = await ReadAsync<LoginResponse>(reply);
        }
        catch (HttpRequestException ex)
        {
            return new LoginResponse { Success = false, ErrorCode = AuthErrorCodes.NetworkError, ErrorMessage = ex.Message };
        }

        if (response is null)
            return new LoginResponse { Success = false, ErrorCode = AuthErrorCodes.ServiceUnavailable, ErrorMessage = "The sign-in service gave no answer." };
        // A forced password change signs nobody in: the dialog completes it with the temporary token.
        if (!response.Success || response.RequiresPasswordChange)
            return response;

        _session = FromLogin(response);
        // True only when AdditionalInfo is a JSON object whose property is the JSON literal true;
        // the string "true" gives false.
        HasZenlavoApi = response.AdditionalInfo is JsonElement { ValueKind: JsonValueKind.Object } info
                        && info.TryGetProperty("hasZenlavoApi", out var api) && api.ValueKind == JsonValueKind.True;
        // The cache is written before the heartbeat starts and the event fires, so subscribers see
        // a session that is already saved.
        await SaveCacheAsync();
        StartHeartbeat();
        RaiseStateChanged("Login");
        return response;
    }

    public async Task LogoutAsync()
    {
        if (_session is { } session)
        {
            try
            {
                // The reply is disposed unread; only a transport failure is caught.
                using var _ = await _httpClient.PostAsJsonAsync(AuthUrl, new LogoutRequest { SessionId = session.SessionId }, JsonOptions);
            }
            catch (HttpRequestException)
            {
                // The local session ends whether or not the server heard the logout.
            }
        }
        await ClearAsync("Logout");
    }

    public async Task<bool> ValidateTokenAsync()
    {
        try
        {
            return await CheckTokenAsync();
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>Asks the server whether the token still holds and takes its entitlements; throws when it cannot be reached.</summary>
    private async Task<bool> CheckTokenAsync()
    {
        if (_session is null) return false;
        // CallAsync gives null for an error status, a failed envelope or an unreadable body, and
        // all three count as an invalid token here.
        var data = await CallAsync<ValidateTokenResponse>(new ValidateTokenRequest());
        if (data is not { IsValid: true }) return false;
        // Enforcement, stores and user are not in this reply, so ApplyPermissions carries them
        // over from the current session.
        ApplyPermissions(new PermissionsData
        {
            Features = data.Features, ExpiredFeatures = data.ExpiredFeatures, SubFeatures = data.SubFeatures,
            ExpiredSubFeatures = data.ExpiredSubFeatures, TrialFeatures = data.TrialFeatures, TrialSubFeatures = data.TrialSubFeatures,
        });
        return true;
    }

    public async Task SendHeartbeatAsync()
    {
        if (_session is not { } session) return;
        try
        {
            using var reply = await _httpClient.PostAsJsonAsync(AuthUrl, new HeartbeatRequest { SessionId = session.SessionId }, JsonOptions);
            var envelope = await ReadAsync<ApiResponse<HeartbeatData>>(reply);
            // A 5xx status or a missing envelope leaves the session alone; only a readable
            // rejection terminates it.
            var result = Classify(reply, envelope);
            // A heartbeat without a permissions block keeps the current entitlements.
            if (result.IsValid && envelope!.Data?.Permissions is { } permissions) ApplyPermissions(permissions);
            else if (result.Status == SessionValidationStatus.SessionTerminated) await TerminateAsync(result);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A missed heartbeat is retried on the next tick.
        }
    }

    /// <summary>
    /// Only classifies the answer; unlike the heartbeat, it never clears the session itself.
    /// </summary>
    public async Task<SessionValidationResult> ValidateSessionAsync()
    {
        if (_session is not { } session)
            return new SessionValidationResult { Status = SessionValidationStatus.NotAuthenticated, Message = "Not signed in." };
        try
        {
            using var reply = await _httpClient.PostAsJsonAsync(AuthUrl, new { function = "validateSession", sessionId = session.SessionId }, JsonOptions);
            // The caller ends a terminated session (its logout flushes what the session still holds).
            return Classify(reply, await ReadAsync<ApiResponse<object>>(reply));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SessionValidationResult { Status = SessionValidationStatus.NetworkUnavailable, Message = ex.Message };
        }
    }

    /// <summary>The session as the server's answer tells it.</summary>
    private static SessionValidationResult Classify<T>(HttpResponseMessage reply, ApiResponse<T>? envelope)
    {
        // 200 with Success gives Valid; 503 or a non-JSON body gives NetworkUnavailable; 401 with
        // an envelope, or 200 with Success false, gives SessionTerminated.
        if (reply.IsSuccessStatusCode && envelope is { Success: true })
            return new SessionValidationResult { IsValid = true, Status = SessionValidationStatus.Valid };
        // A server fault or a body that is not the API's envelope says nothing about the session.
        if ((int)reply.StatusCode >= 500 || envelope is null)
            return new SessionValidationResult { Status = SessionValidationStatus.NetworkUnavailable, Message = $"The server answered {(int)reply.StatusCode}." };
        // An empty server message falls back to the generic text.
        return new SessionValidationResult
        {
            Status = SessionValidationStatus.SessionTerminated,
            Message = envelope.Message is { Length: > 0 } message ? message : "Your session has ended.",
        };
    }

    public async Task<bool> HandleUnauthorizedResponseAsync()
    {
        if (_session is null) return false;
        // Signs the user out and notifies subscribers, then returns false in every case, including
        // when no session exists.
        await TerminateAsync(new SessionValidationResult
        {
            Status = SessionValidationStatus.SessionTerminated,
            Message = "Your session has expired. Please sign in again.",
        });
        return false;
    }

    public async Task<ApiResponse<object>> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        try
        {
            using var reply = await _httpClient.PostAsJsonAsync(AuthUrl, new { function = "changePassword", currentPassword, newPassword }, JsonOptions);
            return await ReadAsync<ApiResponse<object>>(reply)
                   ?? new ApiResponse<object> { Success = false, Message = "The sign-in service gave no answer." };
        }
        catch (HttpRequestException ex)
        {
            return new ApiResponse<object> { Success = false, ErrorCode = AuthErrorCodes.NetworkError, Message = ex.Message };
        }
    }

    public async Task<bool> ChangePasswordWithTempTokenAsync(string temporaryToken, string newPassword)
    {
        // A per-request message lets the temporary token go in this request's own header instead
        // of the client's shared defaults.
        using var request = new HttpRequestMessage(HttpMethod.Post, AuthUrl)
        {
            Content = JsonContent.Create(new { function = "changePassword", newPassword }, options: JsonOptions),
        };
        // The temporary token replaces the session's (there is none yet) for this one call.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", temporaryToken);
        try
        {
            using var reply = await _httpClient.SendAsync(request);
            // An unreadable body or Success false both give false.
            return (await ReadAsync<ApiResponse<object>>(reply))?.Success == true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Codes are compared ignoring case, so "reports" matches "REPORTS".
    /// </summary>
    public bool HasFeature(string featureCode) => Features.Contains(featureCode, StringComparer.OrdinalIgnoreCase);

    public bool HasSubFeature(string subFeatureCode) => SubFeatures.Contains(subFeatureCode, StringComparer.OrdinalIgnoreCase);

    public async Task<bool> TryRestoreSessionAsync()
    {
        var cached = await ReadCacheAsync();
        if (cached is null) return false;

        // The session is set first because CheckTokenAsync returns false when there is no session.
        _session = cached;
        for (var attempt = 1; attempt <= RestoreAttempts; attempt++)
        {
            try
            {
                // A rejected token ends the attempts at once; only network failures are retried.
                if (!await CheckTokenAsync()) break;
                // Renewing the time restarts the seven-day window of the cache.
                cached.LastSuccessfulAuth = DateTime.UtcNow;
                await SaveCacheAsync();
                StartHeartbeat();
                RaiseStateChanged("SessionRestored");
                return true;
            }
            catch (HttpRequestException) when (attempt < RestoreAttempts)
            {
                await Task.Delay(RestoreRetryDelay);
            }
            catch (HttpRequestException)
            {
                break;
            }
        }

        // A failed restore clears the in-memory session but leaves the cache file in place.
        _session = null;
        return false;
    }

    public Task InvalidateCachedSessionAsync()
    {
        // Deleting is skipped when the file is absent, so calling this twice is harmless.
        if (File.Exists(_cacheFilePath)) File.Delete(_cacheFilePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the same machine, token and age checks as a restore, but asks the server nothing.
    /// </summary>
    public async Task<bool> HasValidCachedSessionAsync() => await ReadCacheAsync() is not null;

    public async Task<bool> UpdateTimezonePreferenceAsync(string timezoneId)
    {
        // Without a signed-in user nothing is sent and the answer is false.
        if (_session?.User is not { } user) return false;
        try
        {
            using var reply = await _httpClient.PostAsJsonAsync(AuthUrl, new { function = "updateTimezone", timezoneId }, JsonOptions);
            if ((await ReadAsync<ApiResponse<object>>(reply))?.Success != true) return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        // The local copy and the cache change only after the server has accepted the new zone.
        user.TimezoneId = timezoneId;
        await SaveCacheAsync();
        return true;
    }

    /// <summary>
    /// Ends the heartbeat and forgets the session, but keeps the cache file, so a later start can
    /// restore it.
    /// </summary>
    public void Dispose()
    {
        StopHeartbeat();
        _session = null;
    }

    /// <summary>Sends the heartbeat on every interval, off the UI thread, until the session ends.</summary>
    private void StartHeartbeat()
    {
        StopHeartbeat();
        // The loop captures its own source, so a later StartHeartbeat cancels this loop without
        // the new source affecting it.
        var stop = _heartbeat = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // PeriodicTimer's first tick comes one full interval after the start, so the first
            // heartbeat goes a minute after sign-in.
            using var timer = new PeriodicTimer(HeartbeatInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(stop.Token))
                    await SendHeartbeatAsync();
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void StopHeartbeat()
    {
        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which the loop
        // catches to end quietly.
        _heartbeat?.Cancel();
        _heartbeat = null;
    }

    private async Task<T?> CallAsync<T>(AuthRequest body) where T : class
    {
        // Serialising with the runtime type includes the fields of the derived request, not only
        // those declared on AuthRequest.
        using var reply = await _httpClient.PostAsync(AuthUrl, JsonContent.Create(body, body.GetType(), options: JsonOptions));
        var envelope = await ReadAsync<ApiResponse<T>>(reply);
        return reply.IsSuccessStatusCode && envelope is { Success: true } ? envelope.Data : null;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage reply) where T : class
    {
        try
        {
            // Only JsonException becomes null; any other failure while reading propagates to the
            // caller.
            return await reply.Content.ReadFromJsonAsync<T>(JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing session id becomes 0, and the machine name ties the cache to this computer.
    /// </summary>
    private static CachedAuthData FromLogin(LoginResponse r) => new()
    {
        Token = r.Token,
        SessionId = r.SessionId ?? 0,
        Features = r.Features, SubFeatures = r.SubFeatures,
        ExpiredFeatures = r.ExpiredFeatures, ExpiredSubFeatures = r.ExpiredSubFeatures,
        TrialFeatures = r.TrialFeatures, TrialSubFeatures = r.TrialSubFeatures,
        FeatureEnforcement = r.FeatureEnforcement,
        MachineId = Environment.MachineName,
        StoreIds = r.StoreIds, GuiStores = r.GuiStores,
        LastSuccessfulAuth = DateTime.UtcNow,
        User = r.User ?? new UserInfo(),
        Organization = r.Organization ?? new OrganizationInfo(),
    };

    /// <summary>The server's current permissions replace the session's entitlements whole.</summary>
    private void ApplyPermissions(PermissionsData p)
    {
        if (_session is not { } s) return;
        // A new object replaces the session rather than editing it, so readers holding the old
        // lists keep a consistent set.
        _session = new CachedAuthData
        {
            Token = s.Token, SessionId = s.SessionId, FeatureEnforcement = s.FeatureEnforcement, MachineId = s.MachineId,
            StoreIds = s.StoreIds, GuiStores = s.GuiStores, LastSuccessfulAuth = s.LastSuccessfulAuth, User = s.User, Organization = s.Organization,
            Features = p.Features, SubFeatures = p.SubFeatures, ExpiredFeatures = p.ExpiredFeatures,
            ExpiredSubFeatures = p.ExpiredSubFeatures, TrialFeatures = p.TrialFeatures, TrialSubFeatures = p.TrialSubFeatures,
        };
    }

    private async Task TerminateAsync(SessionValidationResult result)
    {
        // Subscribers to SessionTerminated see a session that is already cleared and a cache
        // already deleted.
        await ClearAsync("SessionTerminated");
        SessionTerminated?.Invoke(this, result);
    }

    private async Task ClearAsync(string reason)
    {
        StopHeartbeat();
        _session = null;
        HasZenlavoApi = false;
        await InvalidateCachedSessionAsync();
        RaiseStateChanged(reason);
    }

    private void RaiseStateChanged(string reason) =>
        AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs { IsAuthenticated = IsAuthenticated, User = CurrentUser, Reason = reason });

    private async Task SaveCacheAsync()
    {
        if (_session is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_cacheFilePath)!);
        // The whole session, token included, is written as plain JSON and overwrites any earlier
        // file.
        await File.WriteAllTextAsync(_cacheFilePath, JsonSerializer.Serialize(_session, JsonOptions));
    }

    /// <summary>The cached session of this machine, when it is younger than the cache lifetime.</summary>
    private async Task<CachedAuthData?> ReadCacheAsync()
    {
        try
        {
            if (!File.Exists(_cacheFilePath)) return null;
            var cached = JsonSerializer.Deserialize<CachedAuthData>(await File.ReadAllTextAsync(_cacheFilePath), JsonOptions);
            // A cache counts only when it has a non-empty token, was written on this machine and
            // its last auth is under seven days old; anything else reads as no session.
            return cached is { Token.Length: > 0 } && cached.MachineId == Environment.MachineName
                   && DateTime.UtcNow - cached.LastSuccessfulAuth < CacheLifetime
                ? cached
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
