/*
 * Tests the stocktake cloud API client, the manager's batched upload and the attachment monitor
 * against a fake HTTP handler. The handler records each request with its body and answers through
 * a function supplied by the test. SignedInCloud provides signed-in auth and a signed-in client,
 * so requests carry a user. The manager tests wire a real repository over an in-memory database,
 * the real cloud client and the polling client. The monitor test swaps the clock and the wait
 * delegate, so its timing can be traced step by step.
 */
using System.Net;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Services;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Boost.Tests.Stocktake;

public class StocktakeServicesTests
{
    /// <summary>
    /// Wraps a reply function that sees the request and its body text into a handler, turning each
    /// reply into a response with that status and body.
    /// </summary>
    private static FakeHttpHandler Api(Func<HttpRequestMessage, string?, (HttpStatusCode Status, string Body)> reply) =>
        new((request, body) =>
        {
            var (status, text) = reply(request, body);
            return new HttpResponseMessage(status) { Content = new StringContent(text) };
        });

    /// <summary>
    /// Gives the method and absolute path of the most recent request, such as "POST
    /// /api/stocktake/admin/stocktakes".
    /// </summary>
    private static string Path(FakeHttpHandler api) =>
        $"{api.Requests[^1].Request.Method} {api.Requests[^1].Request.RequestUri!.AbsolutePath}";
    [Fact]
    public async Task CloudClient_CallsEachJobMakes_AndTheErrorReplies()
    {
        // Specific paths answer with error replies, and any other path gets an empty success
        // envelope.
        var api = Api((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/stocktake/admin/stocktakes" => (HttpStatusCode.Conflict, """{"success":false,"errorCode":"ACTIVE_SESSION_EXISTS","message":"Store 4 already has an active stocktake."}"""),
            "/api/stocktake/admin/stocktakes/s1/items" => (HttpStatusCode.BadRequest,
                """{"success":false,"errorCode":"LOCATION_ENFORCEMENT_VIOLATION","message":"3 items have no valid location."}"""),
            "/api/stocktake/admin/stocktakes/s1/resolution-lock" => (HttpStatusCode.Conflict,
                """{"success":false,"errorCode":"LOCK_HELD","additionalInfo":{"lockedByUserName":"Bob","machineName":"PC-9"}}"""),
            "/api/stocktake/admin/stocktakes/s1/report-package/photos" => (HttpStatusCode.NotFound, "{\"success\":false}"),
            "/api/stocktake/admin/stocktakes/s2/report-package/photos" => (HttpStatusCode.Conflict, "{\"success\":false}"),
            "/api/stocktake/admin/stocktakes/s3/report-package/photos" => (HttpStatusCode.InternalServerError, "{\"success\":false}"),
            "/api/stocktake/admin/stocktakes/s1/report-package" => (HttpStatusCode.NotFound, """{"success":false,"errorCode":"REPORT_PACKAGE_NOT_FOUND"}"""),
            _ => (HttpStatusCode.OK, "{\"success\":true,\"data\":{}}"),
        });
        var client = await SignedInCloud.ClientAsync(api);

        var created = await client.CreateSessionAsync(new CreateStocktakeRequest { Name = "March count", LocationEnforcement = true });
        Assert.Equal("POST /api/stocktake/admin/stocktakes", Path(api));
        Assert.Contains("\"name\":\"March count\"", api.Requests[^1].Body);
        // A conflict reply surfaces its errorCode and message on the failed result.
        Assert.Equal((false, "ACTIVE_SESSION_EXISTS", "Store 4 already has an active stocktake."), (created.Success, created.ErrorCode, created.ErrorMessage));

        // The location " A1 " is sent trimmed, and replaceAll goes in the body.
        var upload = await client.UploadStocktakeItemsAsync("s1", [new StocktakeMasterList { ProdCode = "05", Location = " A1 " }], true, []);
        Assert.Contains("\"replaceAll\":true", api.Requests[^1].Body);
        Assert.Contains("\"location\":\"A1\"", api.Requests[^1].Body);
        // A location-enforcement error code yields an enforcement failure next to the server
        // message.
        Assert.Equal(("3 items have no valid location.", true), (upload.ErrorMessage, upload.EnforcementFailure is not null));

        var locked = await client.RequestResolutionLockAsync("s1");
        // The lock request carries the signed-in user's name, and a conflict reply maps
        // additionalInfo into the lock holder and machine.
        Assert.Contains("\"userName\":\"Ann Lee\"", api.Requests[^1].Body);
        Assert.Equal((false, "Bob", "PC-9"), (locked.Success, locked.ConflictData!.LockedByUserName, locked.ConflictData.MachineName));

        // A 404 on photos loads an empty list, a 409 gives the shared NotSettled result, and a 500
        // gives Unavailable.
        var none = await client.GetReportPackagePhotosAsync("s1");
        Assert.Equal((ReportPackagePhotosStatus.Loaded, 0), (none.Status, none.Photos!.Items.Count));
        Assert.Same(ReportPackagePhotosResult.NotSettled, await client.GetReportPackagePhotosAsync("s2"));
        Assert.Same(ReportPackagePhotosResult.Unavailable, await client.GetReportPackagePhotosAsync("s3"));
        // A missing report package returns null rather than failing.
        Assert.Null(await client.GetReportPackageInfoAsync("s1"));

        await client.UpdateSessionStatusAsync("s9", "Active");
        // Updating the status is a PUT whose body holds only the status.
        Assert.Equal("PUT /api/stocktake/admin/stocktakes/s9/status", Path(api));
        Assert.Equal("{\"status\":\"Active\"}", api.Requests[^1].Body);
    }

    private sealed class InMemoryBoost(string name) : IBoostDbContextFactory
    {
        /// <summary>
        /// Each factory names its own in-memory database, and each manager gets a new name, so
        /// tests never share stored data.
        /// </summary>
        public BoostDbContext CreateDbContext() => new(
            new DbContextOptionsBuilder<BoostDbContext>().UseInMemoryDatabase(name).Options,
            new ConfigurationBuilder().Build());
    }

    private static async Task<(StocktakeManager Manager, StocktakePollingClient Polling)> Manager(FakeHttpHandler api)
    {
        var auth = await SignedInCloud.AuthAsync();
        var client = new StocktakeCloudApiClient(new HttpClient(api), auth);
        var boost = new InMemoryBoost(Guid.NewGuid().ToString());
        // The polling client is returned so that the test can dispose it once the upload finishes.
        var polling = new StocktakePollingClient(client, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Stocktake:PollingIntervalMs"] = "600000" }).Build());
        return (new StocktakeManager(new StocktakeRepository(boost), client, polling, auth, boost,
            new OrganizationApiClient(new HttpClient(api), auth)), polling);
    }

    [Fact]
    public async Task Manager_UploadsIn500ItemBatches_ThenActivates()
    {
        var api = Api((_, _) => (HttpStatusCode.OK, "{\"success\":true,\"data\":{}}"));
        var (manager, polling) = await Manager(api);
        var progress = new List<(int, int)>();
        // 1001 items split into batches of 500, 500 and 1.
        var items = Enumerable.Range(0, 1001).Select(i => new StocktakeMasterList { ProdCode = "05", Location = "A" + i }).ToList();

        Assert.True((await manager.UploadStocktakeItemsAsync("s1", items, (done, total) => progress.Add((done, total)))).Success);
        polling.Dispose();
        var uploads = api.Requests.Where(r => r.Request.RequestUri!.AbsolutePath.EndsWith("/items")).ToList();
        // Only the first batch asks the server to replace every existing item, and later batches
        // append.
        Assert.Equal([true, false, false], uploads.Select(u => u.Body!.Contains("\"replaceAll\":true")));
        // Progress reports the running total after each batch against the full count.
        Assert.Equal([(500, 1001), (1000, 1001), (1001, 1001)], progress);
        // After the last batch, the session is set to Active with a PUT.
        Assert.Contains(api.Requests, r => r.Request.Method == HttpMethod.Put && r.Body == "{\"status\":\"Active\"}");

        var failingCalls = 0;
        // The counter makes the second /items call fail, so the first batch succeeds and the
        // second does not.
        var failing = Api((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/items") && failingCalls++ == 1
            ? (HttpStatusCode.InternalServerError, "{\"success\":false,\"message\":\"disk full\"}")
            : (HttpStatusCode.OK, "{\"success\":true,\"data\":{}}"));
        var (stopped, stoppedPolling) = await Manager(failing);
        var result = await stopped.UploadStocktakeItemsAsync("s1", items);
        stoppedPolling.Dispose();
        Assert.Equal((false, "disk full"), (result.Success, result.ErrorMessage));
        // A failed batch stops the upload before activation, so no PUT is sent.
        Assert.DoesNotContain(failing.Requests, r => r.Request.Method == HttpMethod.Put);
    }

    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task AttachmentMonitor_StopsWhenNothingSettlesForAMinute()
    {
        // Posted rises from 1 to 2 on the second poll and then stays at 2.
        var replies = new Queue<string>(
        [
            """{"eligible":true,"planned":true,"total":4,"posted":1,"remaining":3}""",
            """{"eligible":true,"planned":true,"total":4,"posted":2,"remaining":2}""",
            """{"eligible":true,"planned":true,"total":4,"posted":2,"remaining":2}""",
            """{"eligible":true,"planned":true,"total":4,"posted":2,"remaining":2}""",
        ]);
        var api = Api((_, _) => (HttpStatusCode.OK, $"{{\"success\":true,\"data\":{replies.Dequeue()}}}"));
        var clock = new ManualClock();
        // The wait delegate moves the clock on 30 seconds instead of sleeping.
        var monitor = new ZenlavoAttachmentMonitor(await SignedInCloud.ClientAsync(api), clock,
            (wait, _) => { clock.Now += TimeSpan.FromSeconds(30); return Task.CompletedTask; });

        var seen = new List<int>();
        // The polls happen at 0, 30, 60 and 90 seconds; the last change was at 30, so the fourth
        // poll ends 60 seconds without change and the monitor stops still running.
        var outcome = await monitor.WaitAsync("s1", new Progress<ZenlavoAttachmentStatus>(s => seen.Add(s.Posted)));
        Assert.Equal((true, 2, 4), (outcome.StillRunning, outcome.Status!.Posted, api.Requests.Count));
        Assert.Null(outcome.FailureMessage);

        // With nothing remaining, the monitor finishes and reports that posting is no longer
        // running.
        var done = Api((_, _) => (HttpStatusCode.OK, """{"success":true,"data":{"eligible":true,"planned":true,"total":2,"posted":2,"remaining":0}}"""));
        Assert.False((await new ZenlavoAttachmentMonitor(await SignedInCloud.ClientAsync(done), clock, (_, _) => Task.CompletedTask).WaitAsync("s1", null)).StillRunning);
        // A 404 from the status call is read as a session not eligible for attachments.
        var gone = Api((_, _) => (HttpStatusCode.NotFound, ""));
        Assert.False((await new ZenlavoAttachmentMonitor(await SignedInCloud.ClientAsync(gone)).WaitAsync("s1", null)).Status!.Eligible);
    }
}
