/*
 * Drives the authentication, feature usage and access-recording services against an in-memory HTTP
 * handler. It covers sign-in, session caching and restore, logout, heartbeats, session ending on
 * 401, access rules and seat usage. The constructor routes each request by the function property
 * of its JSON body through _replies, falling back to a plain success, so a test changes the
 * server's answer by replacing one entry before the call. Every service from NewService uses the
 * same session file in the per-test folder, so a second instance can restore what the first
 * cached.
 */
using System.Net;
using System.Text.Json;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Boost.Tests.App;

/// <summary>The sign-in service against a fake cloud API held by the test, answering by the body's function.</summary>
public class SignInTests : IDisposable
{
    /// <summary>
    /// Every test starts from this login reply: two licensed modules, one sub-feature, one expired
    /// module, one trial, stores and one enforcement rule. The access test flips its staff flag for
    /// a second login.
    /// </summary>
    private const string LoginOk = """
        {"success":true,"token":"tok-1","sessionId":42,"features":["BOOST.REPORTS","BOOST.STOCKTAKE"],
         "subFeatures":["BOOST.REPORTS.QC"],"expiredFeatures":["BOOST.TOOLS"],"trialFeatures":[{"code":"BOOST.AI","name":"AI","expiresAt":"2027-01-01T00:00:00Z"}],
         "user":{"id":7,"fullName":"Ann Lee","email":"ann@example.com","isZenlavoStaff":false},
         "organization":{"id":9,"name":"Acme","country":"AU"},"storeIds":[1,2],"guiStores":["S1"],
         "featureEnforcement":[{"featureCode":"BOOST.REPORTS","enforcementType":"license","maxUsers":3}],
         "additionalInfo":{"hasZenlavoApi":true}}
        """;

    private readonly TempDir _temp = new();
    /// <summary>
    /// Entries are keyed by function name and build a new response on each call, and an entry may
    /// throw to simulate a failed request.
    /// </summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _replies = new();
    private readonly FakeHttpHandler _handler;

    public SignInTests()
    {
        _handler = new FakeHttpHandler((request, body) =>
        {
            // A missing body or a missing function property maps to the empty key. No test sets
            // that key, so such requests get the default success.
            var function = body is null ? "" : JsonDocument.Parse(body).RootElement.TryGetProperty("function", out var f) ? f.GetString()! : "";
            return _replies.TryGetValue(function, out var reply) ? reply() : Json("""{"success":true}""");
        });
        _replies["login"] = () => Json(LoginOk);
    }

    public void Dispose() => _temp.Dispose();

    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>
    /// Every instance shares the handler and the session file, so a second call sees the session
    /// cached by the first.
    /// </summary>
    private AuthenticationService NewService() => new(new HttpClient(_handler), Configuration(), Path.Combine(_temp.Path, "session.json"));

    private static IConfiguration Configuration() => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["AuthSettings:ApiBaseUrl"] = "http://localhost/api/" }).Build();

    [Fact]
    public async Task Login_FillsUserOrganisationAndEntitlements_AndTheSessionRestores()
    {
        var auth = NewService();
        var states = new List<AuthenticationStateChangedEventArgs>();
        auth.AuthenticationStateChanged += (_, e) => states.Add(e);

        var response = await auth.LoginAsync("ann@example.com", "pw");

        Assert.True(response.Success);
        // Login posts to auth under the configured base URL, and the state event fires exactly
        // once.
        Assert.Equal("http://localhost/api/auth", _handler.Requests[0].Request.RequestUri!.ToString());
        Assert.True(auth.IsAuthenticated);
        Assert.Equal(("tok-1", 42L, "Ann Lee", "Acme"), (auth.CurrentToken, auth.SessionId!.Value, auth.CurrentUser!.FullName, auth.CurrentOrganization!.Name));
        Assert.Equal(["BOOST.REPORTS", "BOOST.STOCKTAKE"], auth.Features);
        Assert.True(auth.HasSubFeature("BOOST.REPORTS.QC"));
        Assert.Equal("BOOST.AI", Assert.Single(auth.TrialFeatures).Code);
        Assert.Equal([1, 2], auth.StoreIds);
        Assert.True(auth.HasZenlavoApi);
        Assert.True(Assert.Single(states).IsAuthenticated);

        // A new instance restores the cached token and user. The validate reply's single feature
        // then replaces the two from the login.
        _replies["validate"] = () => Json("""{"success":true,"data":{"isValid":true,"features":["BOOST.REPORTS"]}}""");
        var restarted = NewService();
        Assert.True(await restarted.HasValidCachedSessionAsync());
        Assert.True(await restarted.TryRestoreSessionAsync());
        Assert.Equal(("tok-1", "Ann Lee"), (restarted.CurrentToken, restarted.CurrentUser!.FullName));
        Assert.Equal(["BOOST.REPORTS"], restarted.Features);
    }

    [Fact]
    public async Task Login_Failures_ReachTheCaller_AndSignNobodyIn()
    {
        var auth = NewService();
        // The server's error code maps to the matching constant; the 401 status does not turn it
        // into a network error.
        _replies["login"] = () => Json("""{"success":false,"errorCode":"INVALID_CREDENTIALS","errorMessage":"Wrong password"}""", HttpStatusCode.Unauthorized);
        var refused = await auth.LoginAsync("ann@example.com", "bad");
        Assert.Equal((false, AuthErrorCodes.InvalidCredentials), (refused.Success, refused.ErrorCode));

        // A password-change reply returns the temporary token but leaves nobody signed in.
        _replies["login"] = () => Json("""{"success":true,"requiresPasswordChange":true,"temporaryToken":"temp"}""");
        var change = await auth.LoginAsync("ann@example.com", "old");
        Assert.Equal("temp", change.TemporaryToken);
        Assert.False(auth.IsAuthenticated);

        // A thrown HttpRequestException becomes a NetworkError result, and there is no cached
        // session afterwards.
        _replies["login"] = () => throw new HttpRequestException("no route");
        var offline = await auth.LoginAsync("ann@example.com", "pw");
        Assert.Equal(AuthErrorCodes.NetworkError, offline.ErrorCode);
        Assert.False(auth.IsAuthenticated);
        Assert.False(await auth.HasValidCachedSessionAsync());
    }

    [Fact]
    public async Task Logout_ClearsTheSessionAndItsCache()
    {
        var auth = NewService();
        await auth.LoginAsync("ann@example.com", "pw");
        await auth.LogoutAsync();

        // The last request must be the logout, carrying session id 42 from the login reply.
        var logout = JsonDocument.Parse(_handler.Requests[^1].Body!).RootElement;
        Assert.Equal(("logout", 42), (logout.GetProperty("function").GetString(), logout.GetProperty("sessionId").GetInt32()));
        Assert.False(auth.IsAuthenticated);
        Assert.Empty(auth.Features);
        Assert.Null(auth.CurrentToken);
        // A fresh instance has nothing to restore, so logout also cleared what restore reads.
        Assert.False(await NewService().TryRestoreSessionAsync());
    }

    [Fact]
    public async Task Heartbeat_PermissionsReplaceTheEntitlements_ATimeoutKeepsTheSession_AndAnEndedSessionTerminates()
    {
        var auth = NewService();
        await auth.LoginAsync("ann@example.com", "pw");

        // A heartbeat reply with no permissions object leaves the login's features as they were.
        _replies["heartbeat"] = () => Json("""{"success":true,"data":{"lastActivityAt":"2026-12-14T00:00:00Z"}}""");
        await auth.SendHeartbeatAsync();
        Assert.Equal(["BOOST.REPORTS", "BOOST.STOCKTAKE"], auth.Features);

        // When permissions are present, features and expired features are replaced outright and
        // sub-features are emptied, while the token is kept.
        _replies["heartbeat"] = () => Json("""{"success":true,"data":{"permissions":{"features":["BOOST.TOOLS"],"expiredFeatures":["BOOST.REPORTS"]}}}""");
        await auth.SendHeartbeatAsync();
        Assert.Equal(["BOOST.TOOLS"], auth.Features);
        Assert.Equal(["BOOST.REPORTS"], auth.ExpiredFeatures);
        Assert.Empty(auth.SubFeatures);
        Assert.Equal("tok-1", auth.CurrentToken);

        // Timeouts do not sign the user out. A timed-out heartbeat does not throw to the caller,
        // and a timed-out validation reports NetworkUnavailable.
        _replies["heartbeat"] = () => throw new TaskCanceledException("timed out");
        await auth.SendHeartbeatAsync();
        _replies["validateSession"] = () => throw new TaskCanceledException("timed out");
        Assert.Equal(SessionValidationStatus.NetworkUnavailable, (await auth.ValidateSessionAsync()).Status);
        Assert.True(auth.IsAuthenticated);

        SessionValidationResult? ended = null;
        auth.SessionTerminated += (_, e) => ended = e;
        // A 401 heartbeat ends the session and passes the server's message to SessionTerminated.
        _replies["heartbeat"] = () => Json("""{"success":false,"message":"Signed in on another computer."}""", HttpStatusCode.Unauthorized);
        await auth.SendHeartbeatAsync();
        Assert.Equal("Signed in on another computer.", ended!.Message);
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task Unauthorized_ThroughTheSessionAwareClient_EndsTheSession()
    {
        var services = new ServiceCollection();
        // The service is a singleton so that SessionExpiryHandler, which is given the provider,
        // reaches the instance signed in here.
        services.AddSingleton<IAuthenticationService>(_ => NewService());
        var provider = services.BuildServiceProvider();
        var auth = provider.GetRequiredService<IAuthenticationService>();
        await auth.LoginAsync("ann@example.com", "pw");
        SessionValidationResult? ended = null;
        auth.SessionTerminated += (_, e) => ended = e;

        var expired = new FakeHttpHandler(HttpStatusCode.Unauthorized, "{}");
        // Requests pass through the bearer handler, which adds the current token, then through the
        // expiry handler, which sees the inner 401.
        var client = new HttpClient(new BearerTokenHandler(() => auth.CurrentToken) { InnerHandler = new SessionExpiryHandler(provider) { InnerHandler = expired } });
        await client.GetAsync("http://localhost/api/organizations.stores");

        Assert.Equal("Bearer tok-1", expired.Requests[0].Request.Headers.Authorization!.ToString());
        Assert.False(auth.IsAuthenticated);
        Assert.Equal(SessionValidationStatus.SessionTerminated, ended!.Status);
    }

    [Fact]
    public async Task AccessControl_LicensedExpiredUnlicensedAndStaff()
    {
        var auth = NewService();
        await auth.LoginAsync("ann@example.com", "pw");
        var access = new AccessControlService(auth);

        // Licensed modules and their sub-features are accessible and an expired module reports
        // Expired. A code held only as a trial is Unlicensed here.
        Assert.Equal(FeatureAccessStatus.Accessible, access.GetFeatureStatus("BOOST.REPORTS"));
        Assert.Equal(FeatureAccessStatus.Accessible, access.GetFeatureStatus("BOOST.REPORTS.QC"));
        Assert.Equal(FeatureAccessStatus.Expired, access.GetFeatureStatus("BOOST.TOOLS"));
        Assert.Equal(FeatureAccessStatus.Unlicensed, access.GetFeatureStatus("BOOST.AI"));

        // After a staff login on the same service, even the unlicensed code is accessible, and the
        // existing AccessControlService sees the change without being rebuilt.
        _replies["login"] = () => Json(LoginOk.Replace("\"isZenlavoStaff\":false", "\"isZenlavoStaff\":true"));
        await auth.LoginAsync("staff@example.com", "pw");
        Assert.Equal(FeatureAccessStatus.Accessible, access.GetFeatureStatus("BOOST.AI"));
    }

    [Fact]
    public async Task FeatureUsage_AllowedAtCapacityNetworkErrorAndExitAll()
    {
        var auth = NewService();
        await auth.LoginAsync("ann@example.com", "pw");
        // The enter replies are used in order: allowed, at capacity, offline, then allowed again.
        // Every other endpoint gets a plain success.
        var enters = new Queue<Func<HttpResponseMessage>>(
        [
            () => Json("""{"success":true,"data":{"allowed":true,"maxUsers":3,"currentUsers":1}}"""),
            () => Json("""{"success":true,"data":{"allowed":false,"maxUsers":3,"currentUsers":3}}"""),
            () => throw new HttpRequestException("offline"),
            () => Json("""{"success":true,"data":{"allowed":true,"maxUsers":3,"currentUsers":1}}"""),
        ]);
        var usage = new FakeHttpHandler((request, body) =>
            request.RequestUri!.AbsolutePath.EndsWith("features.enter") ? enters.Dequeue()() : Json("""{"success":true}"""));
        var service = new FeatureUsageService(new HttpClient(usage), auth);

        // A report asks for its module's seat.
        Assert.True((await service.EnterFeatureAsync("BOOST.REPORTS.GPCOMPARISON")).Allowed);
        // The request names the module, not the report's own code, and the module becomes the
        // current feature.
        Assert.Equal("BOOST.REPORTS", JsonDocument.Parse(usage.Requests[^1].Body!).RootElement.GetProperty("featureCode").GetString());
        Assert.Equal("BOOST.REPORTS", service.CurrentFeature);
        // At capacity the result carries the server's counts and is not marked as a network error.
        var full = await service.EnterFeatureAsync("BOOST.STOCKTAKE");
        Assert.Equal((false, 3, 3, false), (full.Allowed, full.MaxUsers, full.CurrentUsers, full.IsNetworkError));
        // A thrown request gives a result that is refused and marked as a network error.
        var offline = await service.EnterFeatureAsync("BOOST.STOCKTAKE");
        Assert.Equal((false, true), (offline.Allowed, offline.IsNetworkError));

        // Entering under the module entered first sends createRecord false, together with session
        // id 42 from the login.
        await service.EnterFeatureAsync("BOOST.REPORTS.QC");
        var reentry = JsonDocument.Parse(usage.Requests[^1].Body!).RootElement;
        Assert.False(reentry.GetProperty("createRecord").GetBoolean());
        Assert.Equal(42, reentry.GetProperty("sessionId").GetInt32());

        // Exiting everything clears the current feature, and the last call made is features.exit.
        await service.ExitAllFeaturesAsync();
        Assert.Null(service.CurrentFeature);
        Assert.EndsWith("features.exit", usage.Requests[^1].Request.RequestUri!.AbsolutePath);

        // Enforcement types come from the last update, so a code absent from it gives null.
        service.UpdateEnforcement([new FeatureEnforcementInfo { FeatureCode = "BOOST.AI", EnforcementType = "trial" }]);
        Assert.Equal("trial", service.GetEnforcementType("BOOST.AI"));
        Assert.Null(service.GetEnforcementType("BOOST.TOOLS"));
    }

    [Fact]
    public async Task Recorder_BatchesOpens_AndFlushesOnce()
    {
        var auth = NewService();
        await auth.LoginAsync("ann@example.com", "pw");
        var api = new FakeHttpHandler(HttpStatusCode.OK, """{"success":true}""");
        var recorder = new FeatureAccessRecorder(new HttpClient(api), auth);

        recorder.RecordOpen("BOOST.STOCKTAKE");
        recorder.RecordOpen("BOOST.REPORTS.QC");
        recorder.RecordOpen("BOOST.AI", "BOOST.AI.CHAT");
        recorder.RecordOpen("NOT.A.FEATURE");
        recorder.MarkClosed();
        // Five entries are pending before the flush, yet the batch names only the three known
        // modules, with REPORTS.QC reduced to its module.
        Assert.Equal(5, recorder.PendingCount);

        await recorder.FlushAsync();
        // The second flush finds nothing pending, so exactly one request reaches the API.
        await recorder.FlushAsync();

        var batch = JsonDocument.Parse(Assert.Single(api.Requests).Body!).RootElement;
        Assert.Equal(["BOOST.STOCKTAKE", "BOOST.REPORTS", "BOOST.AI"], batch.GetProperty("features").EnumerateArray().Select(f => f.GetProperty("featureCode").GetString()));
        // After MarkClosed, every sub-feature entry in the batch has a close time.
        Assert.All(batch.GetProperty("subFeatures").EnumerateArray(), s => Assert.NotEqual(JsonValueKind.Null, s.GetProperty("closedAt").ValueKind));
        Assert.Equal(0, recorder.PendingCount);
    }
}
