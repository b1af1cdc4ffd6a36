#nullable enable

using Boost.App.Core.Services;
using Boost.App.Stocktake.Api;
using Boost.App.Stocktake.Reporting;

namespace Boost.App.Stocktake.Services
{
    /// <summary>Progress line for the History card while completion runs.</summary>
    public sealed class CompletionPipelineProgress
    {
        /// <summary>"pushback", "attachments", "generate" or "upload".</summary>
        public required string Stage { get; init; }

        public string? Detail { get; init; }
    }

    /// <summary>
    /// Outcome of the completion pipeline. Pushback, package generation and upload are
    /// independent, and the panel reports each one's own result instead of collapsing
    /// them into a single verdict.
    /// </summary>
    public sealed class CompletionPipelineResult
    {
        public LocationPushbackSummary? Pushback { get; init; }

        public bool GenerationSucceeded { get; init; }
        public string? PackageFolderPath { get; init; }

        public bool UploadSucceeded { get; init; }

        /// <summary>Combined human-readable failure text for any step that did not succeed.</summary>
        public string? FailureMessage { get; init; }

        public string? PushbackFailureMessage { get; init; }
        public string? GenerationFailureMessage { get; init; }

        /// <summary>Caveat from a partial package.</summary>
        public string? GenerationWarning { get; init; }

        /// <summary>
        /// Post-resolution wait for the ZENLAVO roll-photo postings. Completion waited for
        /// them before returning; a failure here never blocks the move.
        /// </summary>
        public ZenlavoAttachmentOutcome? ZenlavoAttachments { get; init; }

        public StocktakeCompletionReason? CompletionReason { get; set; }
    }

    public sealed class LocationPushbackSummary
    {
        public int UpdatedCount { get; init; }

        public List<LocationPushbackFailure> Failures { get; init; } = new List<LocationPushbackFailure>();
    }

    public sealed class LocationPushbackFailure
    {
        public required string ProdCode { get; init; }
        public required string RollItemNum { get; init; }
        public required string Error { get; init; }
    }

    /// <summary>
    /// Orchestrates end-of-session: push corrected locations to ZENLAVO (non-location-
    /// enforced only), wait for the ZENLAVO attachment postings, then generate the report
    /// package and upload it.
    /// </summary>
    public sealed class StocktakeCompletionService
    {
        private IStocktakeCloudApiClient _cloudApiClient;

        private IAuthenticationService _authService;

        private StocktakeReportPackageService _reportPackageService;

        private ZenlavoAttachmentMonitor _attachmentMonitor;

        public StocktakeCompletionService(IStocktakeCloudApiClient cloudApiClient,
            IAuthenticationService authService, StocktakeReportPackageService reportPackageService,
            ZenlavoAttachmentMonitor attachmentMonitor)
        {
            _cloudApiClient = cloudApiClient;
            _authService = authService;
            _reportPackageService = reportPackageService;
            _attachmentMonitor = attachmentMonitor;
        }

        public async Task<CompletionPipelineResult> RunAsync(CloudStocktakeSession session,
            IProgress<CompletionPipelineProgress>? progress,
            StocktakeCompletionReason? reason = null,
            CancellationToken endAttachmentsWait = default)
        {
            LocationPushbackSummary? pushback;
            string? pushbackFailureMessage;
            bool locationEnforced = session.LocationEnforcement;

            // Nothing is pushed or waited on for an abort. The session record is checked
            // as well as the reason, so a session aborted before this run is covered too.
            bool aborted = reason == StocktakeCompletionReason.Aborted || session.AbortedAt.HasValue;

            // Location-enforced sessions are never pushed back. Pushback and its failure message
            // both stay null then, which is different from a failed push.
            if (!locationEnforced && !aborted)
            {
                progress?.Report(new CompletionPipelineProgress { Stage = "pushback" });
                try
                {
                    (pushback, pushbackFailureMessage) = await PushUpdatedLocationsAsync(session);
                }
                catch (Exception ex)
                {
                    // API failures come back as a message, so anything here is unexpected.
                    // Fail only this step; the rest still runs.
                    pushback = null;
                    pushbackFailureMessage =
                        "Corrected locations recorded during counting could not be pushed to ZENLAVO: " + ex.Message +
                        " If counters recorded corrected locations during this stocktake, update them in ZENLAVO manually.";
                }
            }
            else
            {
                pushback = null;
                pushbackFailureMessage = null;
            }

            // Wait for the ZENLAVO photo postings made by the resolutions, so completion
            // does not land while they are still queued.
            // The wait ends when the posting count holds still too long, not on a
            // fixed clock, so a legitimately slow ZENLAVO connection is given its time.
            ZenlavoAttachmentOutcome? attachments = null;
            // When the wait is skipped, attachments stays null, which is how an abort is told
            // apart from a wait that returned.
            if (!aborted)
            {
                progress?.Report(new CompletionPipelineProgress { Stage = "attachments" });
                try
                {
                    attachments = await _attachmentMonitor.WaitAsync(session.SessionId,
                        new AttachmentProgress(progress), endAttachmentsWait);
                }
                catch (Exception ex)
                {
                    // The monitor already turns API failures into FailureMessage; this
                    // catch covers anything unexpected so a confusing status can never
                    // strand the session between the resolutions and History.
                    attachments = new ZenlavoAttachmentOutcome
                    {
                        FailureMessage = "Attachment posting status could not be read: " + ex.Message + "."
                    };
                }
            }

            progress?.Report(new CompletionPipelineProgress { Stage = "generate" });
            // Generation runs whatever the pushback or attachment outcome. Exceptions from it are
            // not caught here and reach the caller.
            ReportPackageGenerationResult package = await _reportPackageService.GenerateAsync(session);

            if (!package.Success)
            {
                string generationFailure = string.IsNullOrEmpty(package.ErrorMessage)
                    ? "The report package could not be generated."
                    : "The report package could not be generated: " + package.ErrorMessage;
                // Both messages go in the combined text, pushback first and separated by a
                // newline; either one may be missing.
                string? combined = Combine(pushbackFailureMessage, generationFailure);

                return new CompletionPipelineResult
                {
                    Pushback = pushback,
                    ZenlavoAttachments = attachments,
                    GenerationSucceeded = false,
                    UploadSucceeded = false,
                    FailureMessage = combined,
                    PushbackFailureMessage = pushbackFailureMessage,
                    GenerationFailureMessage = generationFailure
                };
            }

            progress?.Report(new CompletionPipelineProgress { Stage = "upload" });
            // Upload is only tried after generation succeeds. Its failure leaves FailureMessage
            // holding only the pushback text, or null.
            bool uploadSucceeded = await _reportPackageService.UploadPackageAsync(session.SessionId, package.FolderPath);

            return new CompletionPipelineResult
            {
                Pushback = pushback,
                ZenlavoAttachments = attachments,
                GenerationSucceeded = true,
                PackageFolderPath = package.FolderPath,
                GenerationWarning = package.Warning,
                UploadSucceeded = uploadSucceeded,
                FailureMessage = pushbackFailureMessage,
                PushbackFailureMessage = pushbackFailureMessage
            };
        }

        /// <summary>Forwards ZENLAVO posting progress onto the History card's own stream.</summary>
        private sealed class AttachmentProgress : IProgress<ZenlavoAttachmentStatus>
        {
            private IProgress<CompletionPipelineProgress>? _inner;

            public AttachmentProgress(IProgress<CompletionPipelineProgress>? inner)
            {
                _inner = inner;
            }

            public void Report(ZenlavoAttachmentStatus status)
            {
                // Unplanned statuses are not forwarded, so the card never shows a count such as "0
                // of 0" before the plan exists.
                if (!status.Planned)
                {
                    return;
                }

                int settled = status.Posted + status.Failed + status.Skipped;
                _inner?.Report(new CompletionPipelineProgress { Stage = "attachments", Detail = $"{settled} of {status.Total}" });
            }
        }

        private async Task<(LocationPushbackSummary? Summary, string? FailureMessage)> PushUpdatedLocationsAsync(
            CloudStocktakeSession session)
        {
            // The ZENLAVO availability check runs before anything is sent.
            if (!_authService.HasZenlavoApi)
            {
                return (null,
                    "The ZENLAVO API is not available for this organization, so corrected locations could not be pushed to ZENLAVO. " +
                    "If counters recorded corrected locations during this stocktake, update them in ZENLAVO manually.");
            }

            ApiCallResult<PushLocationsResponse> result =
                await _cloudApiClient.PushLocationsAsync(session.SessionId);

            // A success flag with no data is treated as a failure, so a summary is never built
            // from null.
            if (!result.Success || result.Data is null)
            {
                // Surfaces API-level failures so the operator knows.
                string detail = string.IsNullOrWhiteSpace(result.Message) ? "the request failed" : result.Message;
                return (null,
                    "Corrected locations could not be pushed to ZENLAVO: " + detail + ". " +
                    "If counters recorded corrected locations during this stocktake, update them in ZENLAVO manually.");
            }

            LocationPushbackSummary summary = new LocationPushbackSummary
            {
                UpdatedCount = result.Data.UpdatedCount,
                Failures = result.Data.Failures.Select(f => new LocationPushbackFailure
                {
                    ProdCode    = f.ProdCode,
                    RollItemNum = f.RollItemNum,
                    Error       = f.Error
                }).ToList()
            };

            return (summary, null);
        }

        private static string? Combine(string? first, string? second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second;
            }

            if (string.IsNullOrEmpty(second))
            {
                return first;
            }

            return first + "\n" + second;
        }
    }
}
