/*
 * Produces an authentication service already logged in through a fake handler that returns a
 * successful login body. It also produces a stocktake cloud client whose calls go through a
 * handler the test supplies, so that handler never sees the login. The configuration sets only the
 * API base URL.
 */
using System.Net;
using Boost.App.Core.Services;
using Boost.App.Stocktake;
using Microsoft.Extensions.Configuration;

namespace Boost.Tests;

/// <summary>A signed-in sign-in service at http://localhost/api, and the stocktake cloud client over a test's handler.</summary>
public static class SignedInCloud
{
    public const string ApiBaseUrl = "http://localhost/api";

    public static async Task<AuthenticationService> AuthAsync()
    {
        var login = new FakeHttpHandler(HttpStatusCode.OK,
            """{"success":true,"token":"t","sessionId":1,"user":{"id":4,"fullName":"Ann Lee","email":"ann@example.com"},"organization":{"id":2},"additionalInfo":{"hasZenlavoApi":true}}""");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AuthSettings:ApiBaseUrl"] = ApiBaseUrl }).Build();
        // Each login gets its own temporary file path, so separate calls never share one file.
        var auth = new AuthenticationService(new HttpClient(login), configuration, Path.Combine(Path.GetTempPath(), "boost-tests-" + Guid.NewGuid() + ".json"));
        await auth.LoginAsync("ann@example.com", "pw");
        return auth;
    }

    public static async Task<StocktakeCloudApiClient> ClientAsync(HttpMessageHandler handler) =>
        new(new HttpClient(handler), await AuthAsync());
}
