#nullable enable

using Boost.App.Stocktake.Api;

namespace Boost.App.Stocktake.Services
{
    /// <summary>
    /// Result of waiting out the ZENLAVO attachment posting at completion.
    /// <see cref="StillRunning"/> is not a failure: the session move still proceeds
    /// and ZENLAVO finishes posting on its own.
    /// </summary>
    public sealed class ZenlavoAttachmentOutcome
    {
        public ZenlavoAttachmentStatus? Status { get; init; }

        /// <summary>Set when the status call itself failed. Never blocks the move.</summary>
        public string? FailureMessage { get; init; }

        /// <summary>True when the wait was ended before ZENLAVO finished posting.</summary>
        public bool StillRunning { get; init; }
    }

    /// <summary>
    /// Polls the cloud-side record of the ZENLAVO roll-photo posting made after the
    /// last resolution, so the History card reaches "Locked" only once ZENLAVO has
    /// the photos.
    /// </summary>
    public sealed class ZenlavoAttachmentMonitor
    {
        /// <summary>How often the posting status is asked for.</summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// If ZENLAVO posting <b>progress</b> stops changing for this long, the wait ends
        /// and the move proceeds - a hang is never allowed to pin the operator to
        /// "Locking" forever. The clock resets whenever posting progress is seen to
        /// change, so a large package on a slow link keeps waiting and only a genuine
        /// stall trips this.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

        private readonly IStocktakeCloudApiClient _cloudApiClient;
        private readonly TimeProvider _clock;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <param name="clock">
        /// Drives the idle timeout, so the end-the-wait paths can be tested without
        /// spending real wall-clock minutes. Defaults to the system clock.
        /// </param>
        /// <param name="delay">
        /// The wait between polls, taken as a parameter for the same testability reason -
        /// a test injects an instantly-completing delay instead of burning real seconds.
        /// </param>
        public ZenlavoAttachmentMonitor(
            IStocktakeCloudApiClient cloudApiClient,
            TimeProvider? clock = null,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            _cloudApiClient = cloudApiClient;
            _clock = clock ?? TimeProvider.System;
            _delay = delay ?? Task.Delay;
        }

        /// <summary>
        /// Waits until every planned attachment has been posted, then returns so the
        /// caller can move the session. Returns at once when the session is not
        /// eligible for posting, so a session with no photo work never waits.
        /// </summary>
        public async Task<ZenlavoAttachmentOutcome> WaitAsync(
            string sessionId,
            IProgress<ZenlavoAttachmentStatus>? progress,
            CancellationToken endWait = default)
        {
            // The stall clock starts at entry. Since lastSettled starts at -1, the first
            // successful poll always counts as a change.
            DateTimeOffset lastChangeAt = _clock.GetUtcNow();
            int lastSettled = -1;
            ZenlavoAttachmentStatus? last = null;

            while (true)
            {
                // Ending the wait does not abort the posting; the move just stops
                // waiting for it.
                if (endWait.IsCancellationRequested)
                {
                    return new ZenlavoAttachmentOutcome { Status = last, StillRunning = true };
                }

                ApiCallResult<ZenlavoAttachmentStatus> result;
                try
                {
                    // The token is passed to the call, so ending the wait can cut an in-flight
                    // request short.
                    result = await _cloudApiClient.GetZenlavoAttachmentStatusAsync(sessionId, endWait);
                }
                catch (OperationCanceledException) when (endWait.IsCancellationRequested)
                {
                    return new ZenlavoAttachmentOutcome { Status = last, StillRunning = true };
                }

                // A call that failed because the wait was ended counts as still running, not as a
                // read failure.
                if (!result.Success && endWait.IsCancellationRequested)
                {
                    return new ZenlavoAttachmentOutcome { Status = last, StillRunning = true };
                }

                // The route is new, so an older server simply does not have it. Falling
                // back to the plain move is the safe answer there: nothing to wait for.
                if (result.StatusCode == 404 && result.ErrorCode is null)
                {
                    return new ZenlavoAttachmentOutcome
                    {
                        Status = new ZenlavoAttachmentStatus { Eligible = false }
                    };
                }

                // A failed read ends the wait at once without retrying, and Status is left null
                // rather than set to the last value seen.
                if (!result.Success || result.Data is null)
                {
                    string detail = string.IsNullOrWhiteSpace(result.Message)
                        ? "the request failed"
                        : result.Message;
                    return new ZenlavoAttachmentOutcome
                    {
                        FailureMessage = "Attachment posting status could not be read: " + detail + "."
                    };
                }

                ZenlavoAttachmentStatus status = result.Data;
                last = status;

                if (!status.Eligible)
                {
                    // Nothing to post for this session, so the UI must not wait.
                    return new ZenlavoAttachmentOutcome { Status = status };
                }

                progress?.Report(status);

                // Remaining of 0 counts as done only once the posting is planned, so an unplanned
                // status keeps polling instead of finishing early.
                if (status.Planned && status.Remaining == 0)
                {
                    return new ZenlavoAttachmentOutcome { Status = status };
                }

                // Restart the stall clock when posting progress is observed to change.
                int settled = status.Posted + status.Failed + status.Skipped;
                DateTimeOffset now = _clock.GetUtcNow();
                if (settled != lastSettled)
                {
                    lastSettled = settled;
                    lastChangeAt = now;
                }
                else if (now - lastChangeAt >= IdleTimeout)
                {
                    // Progress genuinely stalled. Proceed; ZENLAVO keeps posting the rest.
                    return new ZenlavoAttachmentOutcome { Status = status, StillRunning = status.Remaining > 0 };
                }

                // Cancelling here lands in the same path: Task.Delay throws rather than
                // waiting out the remainder.
                try
                {
                    await _delay(PollInterval, endWait);
                }
                catch (OperationCanceledException) when (endWait.IsCancellationRequested)
                {
                    return new ZenlavoAttachmentOutcome { Status = status, StillRunning = true };
                }
            }
        }
    }
}
