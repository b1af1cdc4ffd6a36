/*
 * Runs the stocktake resolution processor and the completion pipeline against fake HTTP handlers.
 * The tests check which requests go out, in what order, and what the results report. The
 * completion handler records the last path segment of each call into the same list where the
 * recording package subclass logs its steps. One list then shows the full order across HTTP calls
 * and package work.
 */
using System.Net;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Reporting;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Services;

namespace Boost.Tests.Stocktake;

public class ResolutionAndCompletionTests
{
    /// <summary>
    /// Declines every unverified-attempt prompt.
    /// </summary>
    private sealed class Confirm : IResolutionInteraction
    {
        public Task<bool> ConfirmUnverifiedAsync(ResolutionRowViewModel row, UnverifiedAttemptInfo info) => Task.FromResult(false);
    }

    private static ResolutionRowViewModel Row(string id, string item) =>
        new(new ResolutionData { Id = id, ItemId = item, VarianceType = "MOVE-SRC", DefaultResolution = ResolutionData.ResMove, SelectedResolution = ResolutionData.ResMove })
        { IsSelected = true };

    [Fact]
    public async Task Processing_SkipsSupersededRows_AndStopsOnASessionError()
    {
        // r3 gets a 409 with LOCK_NOT_HELD. Every other resolution succeeds, and its response
        // names r2 as the paired resolution that was also submitted.
        var api = new FakeHttpHandler((request, _) => new HttpResponseMessage(request.RequestUri!.AbsolutePath.Contains("/r3/")
            ? HttpStatusCode.Conflict : HttpStatusCode.OK)
        {
            Content = new StringContent(request.RequestUri!.AbsolutePath.Contains("/r3/")
                ? """{"success":false,"errorCode":"LOCK_NOT_HELD","message":"lock gone"}"""
                : """{"success":true,"data":{"status":"Succeeded","resolution":{"id":"r1","itemId":"i1","successfulSubmit":true},"pairedResolution":{"id":"r2","itemId":"i2","successfulSubmit":true}}}"""),
        });
        IResolutionProcessor processor = new ResolutionProcessingService(await SignedInCloud.ClientAsync(api));
        ResolutionRowViewModel[] rows = [Row("r1", "i1"), Row("r2", "i2"), Row("r3", "i3"), Row("r4", "i4")];
        var progress = new List<(int, int)>();

        // Expected trace: r1 is sent, and its paired r2 is skipped and marked submitted. r3 fails
        // with the session error and stops the run, so r4 is never sent and the last progress
        // report is 3 of 4.
        var result = await processor.ProcessAsync("s1", rows, rows, new Confirm(), new SyncProgress(progress));

        Assert.Equal(["/api/stocktake/admin/stocktakes/s1/resolutions/r1/process", "/api/stocktake/admin/stocktakes/s1/resolutions/r3/process"],
            api.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        Assert.Equal((1, 1, true, "LOCK_NOT_HELD"), (result.ProcessedCount, result.SkippedCount, result.StoppedEarly, result.StopErrorCode));
        Assert.Equal(rows[2], Assert.Single(result.Failures).Row);
        Assert.Contains("i2", result.SupersededItemIds);
        Assert.True(rows[1].Data.SuccessfulSubmit);
        Assert.Equal((3, 4), progress[^1]);
    }

    /// <summary>
    /// Records each report at once on the calling thread. Progress&lt;T&gt; would post reports
    /// through the synchronization context, so they might not be in the list when the assertions
    /// run.
    /// </summary>
    private sealed class SyncProgress(List<(int, int)> seen) : IProgress<(int done, int total)>
    {
        public void Report((int done, int total) value) => seen.Add(value);
    }

    /// <summary>
    /// Replaces package generation and upload with step names in the shared list, so their order
    /// against the HTTP calls can be checked.
    /// </summary>
    private sealed class RecordingPackage(IStocktakeCloudApiClient api, List<string> steps) : StocktakeReportPackageService(api, null!)
    {
        public override Task<ReportPackageGenerationResult> GenerateAsync(CloudStocktakeSession session)
        {
            steps.Add("generate");
            return Task.FromResult(new ReportPackageGenerationResult(true, "/tmp/package", null));
        }

        public override Task<bool> UploadPackageAsync(string cloudSessionId, string packageFolderPath)
        {
            steps.Add("upload");
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task Completion_PushesLocationsAndWaitsForAttachmentsBeforeThePackage()
    {
        var steps = new List<string>();
        // The attachments endpoint returns 404 with an empty body, and the pipeline is expected to
        // go on to the package.
        var api = new FakeHttpHandler((request, _) =>
        {
            steps.Add(request.RequestUri!.AbsolutePath.Split('/')[^1]);
            return request.RequestUri.AbsolutePath.EndsWith("zenlavo-attachments")
                ? new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"success":true,"data":{"updatedCount":2,"failures":[]}}""") };
        });
        var client = await SignedInCloud.ClientAsync(api);
        var service = new StocktakeCompletionService(client, await SignedInCloud.AuthAsync(), new RecordingPackage(client, steps), new ZenlavoAttachmentMonitor(client));
        var stages = new List<string>();

        var result = await service.RunAsync(new CloudStocktakeSession { SessionId = "s1" }, new SyncStages(stages));

        // Push calls are collapsed to one name, because only their position matters.
        Assert.Equal(["push-locations", "zenlavo-attachments", "generate", "upload"], steps.Select(s => s.StartsWith("push") ? "push-locations" : s));
        // Stages may be reported more than once, so Distinct reduces them to their order.
        Assert.Equal(["pushback", "attachments", "generate", "upload"], stages.Distinct());
        Assert.True(result.UploadSucceeded);

        steps.Clear();
        // An aborted session skips pushback and the attachment wait and goes straight to the
        // package. A null progress is accepted.
        await service.RunAsync(new CloudStocktakeSession { SessionId = "s2", AbortedAt = DateTime.UtcNow }, null);
        Assert.Equal(["generate", "upload"], steps);
    }

    private sealed class SyncStages(List<string> seen) : IProgress<CompletionPipelineProgress>
    {
        public void Report(CompletionPipelineProgress value) => seen.Add(value.Stage);
    }
}
