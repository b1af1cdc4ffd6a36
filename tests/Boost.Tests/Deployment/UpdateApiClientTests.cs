using System.Net;
using System.Text.Json;
using Boost.Deployment;

namespace Boost.Tests.Deployment;

public class UpdateApiClientTests
{
    private const string Url = "http://localhost/api/applications.updates";

    [Fact]
    public async Task Check_SendsOnlyTheTwoFields_AndMapsEveryField()
    {
        // The reply wraps the result in success and data; every optional field is filled here.
        var handler = new FakeHttpHandler(HttpStatusCode.OK, """
            {"success":true,"data":{"updateAvailable":true,"latestVersion":"2.1.0","minimumVersion":"2.0.0",
             "requiredRuntimeVersion":"10.0.1","downloadBaseUrl":"http://localhost/d/",
             "manifest":[{"path":"Boost.dll","size":5,"sha256":"ab"}],
             "runtimeDownloadBaseUrl":"http://localhost/r/","runtimeManifest":[{"path":"rt.dll","size":1,"sha256":"cd"}]}}
            """);
        var result = await new UpdateApiClient(new HttpClient(handler)).CheckAsync(Url, "BOOST", "2.0.3");

        var sent = JsonDocument.Parse(handler.Requests.Single().Body!).RootElement;
        // The request body must hold exactly these two properties, in this order.
        Assert.Equal(["applicationCode", "currentVersion"], sent.EnumerateObject().Select(p => p.Name));
        Assert.Equal("BOOST", sent.GetProperty("applicationCode").GetString());
        Assert.Equal("2.0.3", sent.GetProperty("currentVersion").GetString());

        Assert.NotNull(result);
        Assert.True(result.UpdateAvailable);
        Assert.Equal(("2.1.0", "2.0.0", "10.0.1"), (result.LatestVersion, result.MinimumVersion, result.RequiredRuntimeVersion));
        Assert.Equal("http://localhost/d/", result.DownloadBaseUrl);
        Assert.Equal("Boost.dll", Assert.Single(result.Manifest).Path);
        Assert.Equal("http://localhost/r/", result.RuntimeDownloadBaseUrl);
        Assert.Equal("rt.dll", Assert.Single(result.RuntimeManifest!).Path);
    }

    [Fact]
    public async Task Check_MissingUrlAndManifest_BecomeEmpty()
    {
        // An absent downloadBaseUrl and manifest map to an empty string and an empty list, not
        // null.
        var handler = new FakeHttpHandler(HttpStatusCode.OK, """{"success":true,"data":{"updateAvailable":false}}""");
        var result = await new UpdateApiClient(new HttpClient(handler)).CheckAsync(Url, "BOOST", "1.0.0");
        Assert.NotNull(result);
        Assert.Equal(string.Empty, result.DownloadBaseUrl);
        Assert.Empty(result.Manifest);
    }

    /// <summary>
    /// An HTTP error, success false, missing data or a body that is not JSON each give null instead
    /// of throwing.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, """{"success":true,"data":{"updateAvailable":true}}""")]
    [InlineData(HttpStatusCode.OK, """{"success":false,"message":"no","data":{"updateAvailable":true}}""")]
    [InlineData(HttpStatusCode.OK, """{"success":true}""")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task Check_FailureGivesNull(HttpStatusCode status, string body)
    {
        var result = await new UpdateApiClient(new HttpClient(new FakeHttpHandler(status, body))).CheckAsync(Url, "BOOST", "1.0.0");
        Assert.Null(result);
    }
}
