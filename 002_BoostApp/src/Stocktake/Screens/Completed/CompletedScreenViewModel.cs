using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Boost.App.Stocktake.Api;
using Boost.App.Stocktake.Reporting;
using Boost.App.Stocktake.Services;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Boost.App.Stocktake.Screens.Completed;

/// <summary>
/// Shows the completion pipeline as a live progress checklist, then a summary with the real
/// outcome: the pushback failures, attachment issues, and the retry-upload and save-reports
/// actions.
/// </summary>
public sealed partial class CompletedScreenViewModel : ScreenViewModelBase
{
    private readonly StocktakeReportPackageService _reportPackageService;
    private readonly IStocktakeNavigator _navigator;
    private readonly IStocktakeDialogs _dialogs;
    private readonly Func<string, string?> _pickFolder;
    private readonly Action<string> _openFolder;
    private readonly Func<Action, Task> _runInBackground;
    private readonly ZenlavoAttachmentMonitor? _attachmentMonitor;
    private readonly IStocktakeCloudApiClient? _cloudApiClient;
    private readonly Action? _endAttachmentsWait;

    // The manual attachment recovery's own wait for the resumed posting, cancelled when the screen
    // unloads under it.
    private CancellationTokenSource? _retryWait;

    internal const string PushbackStageKey = "pushback";
    internal const string AttachmentsStageKey = "attachments";
    internal const string GenerateStageKey = "generate";
    internal const string UploadStageKey = "upload";

    internal const string PushbackAbortedDetail = "Not run - stocktake aborted";
    internal const string PushbackNotRunDetail = "Not run";
    internal const string AttachmentsNotRunDetail = "Not run";
    internal const string AttachmentsContinueDetail = "Posting continues in the background";
    internal const string AttachmentsStatusUnreadableDetail = "Attachment posting status could not be read.";
    internal const string NoCorrectedLocationsDetail = "No corrected locations to send";

    private const string AbortedCompletionMessage = "This stocktake was canceled during resolution and has been completed as an aborted stocktake. Resolutions already processed are kept in ZENLAVO, and the rest are recorded as Not Processed in the reports.";

    public CompletedScreenViewModel(
        CloudStocktakeSession session,
        StocktakeReportPackageService reportPackageService,
        IStocktakeNavigator navigator,
        Func<string, string?>? pickFolder = null,
        Action<string>? openFolder = null,
        IStocktakeDialogs? dialogs = null,
        Func<Action, Task>? runInBackground = null,
        // Optional so tests and any host that never starts attachment posting can omit it.
        ZenlavoAttachmentMonitor? attachmentMonitor = null,
        // The manual retry for an interruption-stranded attachment job.
        IStocktakeCloudApiClient? cloudApiClient = null,
        // Releases this screen's wait for attachment posting to finish when it is left.
        Action? endAttachmentsWait = null)
    {
        Session = session;
        _reportPackageService = reportPackageService;
        _navigator = navigator;
        _pickFolder = pickFolder ?? DefaultPickFolder;
        _openFolder = openFolder ?? DefaultOpenFolder;
        _dialogs = dialogs ?? new StocktakeDialogService();
        _runInBackground = runInBackground ?? StocktakeReportPackageService.RunInBackground;
        _attachmentMonitor = attachmentMonitor;
        _cloudApiClient = cloudApiClient;
        _endAttachmentsWait = endAttachmentsWait;

        Stages = new ObservableCollection<PipelineStageViewModel>();

        // The pushback row appears only when location enforcement is off; an aborted stocktake
        // shows it as skipped.
        if (!session.LocationEnforcement)
        {
            // Aborted before completion, so the pushback never runs and its row starts as Skipped.
            var abortedEarly = session.AbortedAt.HasValue;
            Stages.Add(new PipelineStageViewModel(PushbackStageKey, "Sending corrected locations to ZENLAVO")
            {
                State = abortedEarly ? PipelineStageState.Skipped : PipelineStageState.Pending,
                Detail = abortedEarly ? PushbackAbortedDetail : null
            });
        }

        // The attachments row is always shown: skipped when the stocktake was aborted.
        var aborted = session.AbortedAt.HasValue;
        // The aborted detail reuses the pushback text because both rows read the same on abort.
        Stages.Add(new PipelineStageViewModel(AttachmentsStageKey, "Posting attachments to ZENLAVO")
        {
            State = aborted ? PipelineStageState.Skipped : PipelineStageState.Pending,
            Detail = aborted ? PushbackAbortedDetail : null
        });

        Stages.Add(new PipelineStageViewModel(GenerateStageKey, "Generating reports"));
        Stages.Add(new PipelineStageViewModel(UploadStageKey, "Storing reports online"));
    }

    public CloudStocktakeSession Session { get; }

    public ObservableCollection<PipelineStageViewModel> Stages { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackToHomeCommand))]
    [NotifyPropertyChangedFor(nameof(BackToHomeLabel))]
    private bool _isLeaving;

    public string BackToHomeLabel => IsLeaving ? FinishingReportsLabel : "Back to Home";

    internal const string FinishingReportsLabel = "Finishing reports...";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryUploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadReportsCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackToHomeCommand))]
    [NotifyPropertyChangedFor(nameof(CanRunReportAction))]
    private bool _isReportActionRunning;

    partial void OnIsReportActionRunningChanged(bool value) => OnPropertyChanged(nameof(BlocksNavigation));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReportActionStatus))]
    private string? _reportActionStatus;

    public bool CanRunReportAction => !IsReportActionRunning;

    public override bool BlocksNavigation => IsReportActionRunning;

    public bool ShowReportActionStatus => ReportActionStatus != null;

    internal const string UploadingReportsStatus = "Uploading reports...";
    internal const string SavingReportsStatus = "Saving reports...";
    internal const string UploadRetryFailedDetail = "The retry failed";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(ShowSummary))]
    [NotifyCanExecuteChangedFor(nameof(BackToHomeCommand))]
    private bool _isRunning = true;

    public bool ShowSummary => !IsRunning;

    public string Title => IsRunning ? "Finishing your stocktake" : "Stocktake complete";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PushbackSummaryText))]
    [NotifyPropertyChangedFor(nameof(PushbackFailures))]
    [NotifyPropertyChangedFor(nameof(HasPushbackFailures))]
    [NotifyPropertyChangedFor(nameof(PackageStatusText))]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    [NotifyPropertyChangedFor(nameof(ShowUploadRetry))]
    [NotifyPropertyChangedFor(nameof(CompletionMessage))]
    [NotifyPropertyChangedFor(nameof(ShowRegenerateHint))]
    [NotifyPropertyChangedFor(nameof(IsAborted))]
    [NotifyPropertyChangedFor(nameof(HasGenerationWarning))]
    [NotifyPropertyChangedFor(nameof(GenerationWarningText))]
    private CompletionPipelineResult? _result;

    /// <summary>True once a manual upload retry has stored the reports online.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackageStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowUploadRetry))]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    private bool _uploadRecovered;

    public string CompletionMessage => IsAborted
        ? AbortedCompletionMessage
        : Result?.CompletionReason switch
        {
            StocktakeCompletionReason.FinishCounting => "All items matched their expected quantities. The stocktake is complete.",
            StocktakeCompletionReason.CompleteReview => "Review is complete with no remaining variances. The stocktake is complete.",
            StocktakeCompletionReason.ResolutionsComplete => "All variances have been resolved. The stocktake is now complete.",
            _ => "The stocktake is complete."
        };

    /// <summary>
    /// Either the session's abort time or the pipeline's completion reason marks the stocktake as
    /// aborted; the session is checked first so the screen reads as aborted before any result
    /// arrives.
    /// </summary>
    public bool IsAborted =>
        Session.AbortedAt.HasValue ||
        (Result is { } result && result.CompletionReason.GetValueOrDefault() == StocktakeCompletionReason.Aborted);

    public string PushbackSummaryText =>
        Result?.Pushback is { } pushback && pushback.Failures is not { Count: 0 }
            ? $"ZENLAVO locations updated: {pushback.UpdatedCount}"
            : string.Empty;

    public bool ShowRegenerateHint => Result is { GenerationSucceeded: false };

    public bool HasGenerationWarning => !string.IsNullOrEmpty(Result?.GenerationWarning);

    public string GenerationWarningText => Result?.GenerationWarning ?? string.Empty;

    public IReadOnlyList<LocationPushbackFailure> PushbackFailures =>
        Result?.Pushback?.Failures ?? [];

    public bool HasPushbackFailures => PushbackFailures.Count > 0;

    /// <summary>
    /// The attachment posting outcome: the final Status and the issues to show. Set once ZENLAVO has
    /// been tried, and again after a manual retry finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AttachmentIssues))]
    [NotifyPropertyChangedFor(nameof(AttachmentIssueLines))]
    [NotifyPropertyChangedFor(nameof(AttachmentIssuesMoreText))]
    [NotifyPropertyChangedFor(nameof(HasAttachmentIssues))]
    [NotifyPropertyChangedFor(nameof(ShowAttachmentRetry))]
    [NotifyCanExecuteChangedFor(nameof(RetryAttachmentsCommand))]
    private ZenlavoAttachmentOutcome? _attachmentOutcome;

    /// <summary>
    /// Rebuilt here, once per outcome change, so the bound list is not recomputed on every read.
    /// </summary>
    partial void OnAttachmentOutcomeChanged(ZenlavoAttachmentOutcome? value) =>
        _attachmentIssueLines = AttachmentIssues.Select(DescribeIssue).ToList();

    /// <summary>True while a manual retry's resumed pass is running, so the button cannot be hit twice.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryAttachmentsCommand))]
    private bool _isRetryingAttachments;

    /// <summary>The per-area issues worth showing, flattened in the order the service reported them.</summary>
    public IReadOnlyList<ZenlavoAttachmentIssue> AttachmentIssues =>
        AttachmentOutcome?.Status?.Issues ?? [];

    public bool HasAttachmentIssues => AttachmentIssues.Count > 0;

    /// <summary>"and N more" when the capped issue list dropped some, empty otherwise.</summary>
    public string AttachmentIssuesMoreText
    {
        get
        {
            // IssueCount is the full total while Issues may be capped; for example IssueCount 25
            // with 10 listed gives "and 15 more".
            var more = (AttachmentOutcome?.Status?.IssueCount ?? 0) - AttachmentIssues.Count;
            return more > 0 ? $"and {more} more" : string.Empty;
        }
    }

    /// <summary>
    /// The screen-facing text per issue, recomputed when the attachment outcome changes so it is
    /// not rebuilt per binding.
    /// </summary>
    public IReadOnlyList<string> AttachmentIssueLines => _attachmentIssueLines;

    private IReadOnlyList<string> _attachmentIssueLines = Array.Empty<string>();

    /// <summary>
    /// Whether the Retry button is offered: some issue is retryable. Issues without the flag fall
    /// back to the failed status.
    /// </summary>
    public bool ShowAttachmentRetry =>
        AttachmentIssues.Any(i => i.Retryable ?? string.Equals(i.Status, "Failed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One display line per issue: the part that helps find the article, then what happened.
    /// </summary>
    private static string DescribeIssue(ZenlavoAttachmentIssue issue)
    {
        // Blank parts are dropped so the line has no stray separators; for example code and
        // location only gives "code location - description - message".
        var subject = string.Join(" ", new[] { issue.ProdCode, issue.RollItemNum, issue.Location }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        var line = string.Join(" - ", new[] { subject, issue.Description, issue.Message }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        // Issues the service will retry itself are marked so the user need not press Retry for
        // them.
        return issue.WillRetry ? $"{line} (will retry automatically)" : line;
    }

    /// <summary>
    /// Shown once the reports generated but were not stored online, until a retry stores them.
    /// </summary>
    public bool ShowUploadRetry =>
        Result is { GenerationSucceeded: true } &&
        !Result.UploadSucceeded &&
        !UploadRecovered;

    /// <summary>False while the upload retry is still offered.</summary>
    public bool CanDownload =>
        Result is { GenerationSucceeded: true } && !ShowUploadRetry;

    /// <summary>
    /// Order matters: a generation failure is reported before any upload outcome, and a successful
    /// first upload before a recovered one.
    /// </summary>
    public string PackageStatusText => Result switch
    {
        null => string.Empty,
        { GenerationSucceeded: false } => string.IsNullOrEmpty(Result.GenerationFailureMessage)
            ? "The reports could not be generated."
            : Result.GenerationFailureMessage!,
        { UploadSucceeded: true } => "The reports were generated and stored online. You can download them now, or later from the home screen.",
        _ when UploadRecovered => "The reports were generated and stored online.",
        _ => "The reports were generated but could not be stored online. Retry the upload, or save them to a folder now so nothing is lost."
    };

    /// <summary>
    /// Promotes every waiting or running stage before the named one to Done and the named one to
    /// Running. Driven by the pipeline's start-of-stage notifications, so the stages reflect live
    /// progress rather than jumping when the pipeline returns.
    /// </summary>
    /// <remarks>
    /// The attachment monitor's ticks also land here, so nothing is updated once the pipeline has
    /// finished.
    /// </remarks>
    public void ApplyProgress(CompletionPipelineProgress progress)
    {
        // The attachment monitor can still tick after Complete, and those ticks would otherwise
        // drag a finished row back to Running.
        if (!IsRunning)
        {
            return;
        }

        var current = FindStage(progress.Stage);
        if (current is null)
        {
            return;
        }

        // Stages before the current one that are Skipped or Failed keep their state; only Waiting
        // or Running ones become Done. A progress key not in Stages is ignored, for example the
        // pushback key when location enforcement hid that row.
        foreach (var stage in Stages.TakeWhile(s => !ReferenceEquals(s, current)))
        {
            if (stage.State is PipelineStageState.Pending or PipelineStageState.Running)
            {
                stage.State = PipelineStageState.Done;
            }
        }

        current.State = PipelineStageState.Running;

        // Once the user has left, a late progress tick must not overwrite the attachments row's
        // "Posting continues in the background" line.
        if (!IsLeaving || current.Key != AttachmentsStageKey)
        {
            current.Detail = progress.Detail;
        }

        // CanGoHome depends on the attachments row being Running, so the command must re-evaluate
        // on every stage change.
        BackToHomeCommand.NotifyCanExecuteChanged();
    }

    public void Complete(CompletionPipelineResult result)
    {
        Result = result;

        var pushback = FindStage(PushbackStageKey);
        if (pushback != null)
        {
            // Pushback is Done when a summary exists, Failed when only a failure message exists,
            // and Skipped when neither does.
            pushback.State = result.Pushback != null
                ? PipelineStageState.Done
                : string.IsNullOrEmpty(result.PushbackFailureMessage)
                    ? PipelineStageState.Skipped
                    : PipelineStageState.Failed;
            pushback.Detail = result.Pushback != null
                ? DescribePushbackCount(result.Pushback)
                : !string.IsNullOrEmpty(result.PushbackFailureMessage)
                    ? result.PushbackFailureMessage
                    : IsAborted ? PushbackAbortedDetail : PushbackNotRunDetail;
        }

        // Set before ApplyAttachmentOutcome so the issue lines and Retry button reflect the same
        // outcome the row describes.
        AttachmentOutcome = result.ZenlavoAttachments;
        ApplyAttachmentOutcome(result.ZenlavoAttachments);

        Stage(GenerateStageKey).State = result.GenerationSucceeded
            ? PipelineStageState.Done
            : PipelineStageState.Failed;
        // Upload shows Skipped when generation failed, since there was nothing to store.
        Stage(UploadStageKey).State = result.GenerationSucceeded
            ? result.UploadSucceeded
                ? PipelineStageState.Done
                : PipelineStageState.Failed
            : PipelineStageState.Skipped;

        // Set last so the summary appears only after every row has its final state.
        IsRunning = false;

        // A user who clicked Back to Home while the pipeline ran is taken home only after a
        // successful report finish. Failures keep the summary visible.
        if (IsLeaving)
        {
            // Reset first so BackToHomeLabel returns to its normal text whether or not navigation
            // follows.
            IsLeaving = false;
            if (result is { GenerationSucceeded: true, UploadSucceeded: true })
            {
                _navigator.ShowHome();
            }
        }
    }

    /// <summary>
    /// Reflects the attachment outcome on its row, including posting that still continues in the
    /// background, so a slow downstream system does not hold up the summary.
    /// </summary>
    private void ApplyAttachmentOutcome(ZenlavoAttachmentOutcome? outcome)
    {
        var stage = Stage(AttachmentsStageKey);

        var status = outcome?.Status;
        // A failure message wins over any status or still-running flag.
        if (!string.IsNullOrEmpty(outcome?.FailureMessage))
        {
            stage.State = PipelineStageState.Failed;
            stage.Detail = outcome.FailureMessage;
            return;
        }

        // No status yet but posting continues: the row shows Done so the summary is not held up by
        // the slow downstream posting.
        if (status is null && outcome is { StillRunning: true })
        {
            stage.State = PipelineStageState.Done;
            stage.Detail = AttachmentsContinueDetail;
            return;
        }

        // A status that is missing or not eligible means posting never ran; an aborted stocktake
        // says so explicitly.
        if (status is not { Eligible: true })
        {
            stage.State = PipelineStageState.Skipped;
            stage.Detail = IsAborted ? PushbackAbortedDetail : AttachmentsNotRunDetail;
            return;
        }

        stage.State = PipelineStageState.Done;
        stage.Detail = DescribeAttachments(status, outcome!.StillRunning);
    }

    private static string DescribeAttachments(ZenlavoAttachmentStatus status, bool stillRunning)
    {
        // Nothing planned and no total yet means the count is not known, so only the background
        // line is shown.
        if (!status.Planned && status.Total == 0)
        {
            return AttachmentsContinueDetail;
        }

        // While counts are incomplete, failures and skips are not reported; for example Posted 3,
        // Remaining 5 gives "3 posted, 5 still posting in the background".
        if (stillRunning || !status.Planned)
        {
            return $"{status.Posted} posted, {status.Remaining} still posting in the background";
        }

        // Final counts, for example Posted 10, Failed 2, Skipped 1 gives "10 posted, 2 failed, 1
        // without an ZENLAVO record".
        var text = $"{status.Posted} posted";
        if (status.Failed > 0)
        {
            text += $", {status.Failed} failed";
        }

        if (status.Skipped > 0)
        {
            text += $", {status.Skipped} without an ZENLAVO record";
        }

        return text;
    }

    private PipelineStageViewModel? FindStage(string key) => Stages.FirstOrDefault(s => s.Key == key);

    private PipelineStageViewModel Stage(string key) => Stages.First(s => s.Key == key);

    // The row already names the stage, so the detail gives only the counts.
    private static string DescribePushbackCount(LocationPushbackSummary pushback)
    {
        // Zero updates and zero failures means nothing needed sending, not that the pushback
        // failed.
        if (pushback.UpdatedCount == 0 && pushback.Failures.Count == 0)
        {
            return NoCorrectedLocationsDetail;
        }

        // For example 7 updated with 2 failures gives "7 updated, 2 failed".
        return pushback.Failures.Count > 0
            ? $"{pushback.UpdatedCount} updated, {pushback.Failures.Count} failed"
            : $"{pushback.UpdatedCount} updated";
    }

    /// <summary>
    /// Leaving mid-pipeline is allowed only while the attachments row is running and its wait can
    /// be released. Once the pipeline has finished, leaving is blocked while a report action runs.
    /// </summary>
    private bool CanGoHome
    {
        get
        {
            // After the pipeline, home is reachable whenever no upload or save is running.
            if (!IsRunning)
            {
                return CanRunReportAction;
            }

            // Mid-pipeline leaving needs a wait to release and is allowed only once; a second
            // click while leaving does nothing.
            if (IsLeaving || _endAttachmentsWait is null)
            {
                return false;
            }

            var attachments = FindStage(AttachmentsStageKey);
            return attachments is { State: PipelineStageState.Running };
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoHome))]
    private void BackToHome()
    {
        if (!IsRunning)
        {
            _navigator.ShowHome();
            return;
        }

        // Re-checked because the command can be invoked directly, bypassing CanExecute.
        if (!CanGoHome)
        {
            return;
        }

        // Set before releasing the wait so a progress tick triggered by the release cannot
        // overwrite the background line.
        IsLeaving = true;

        // Reflect the background posting on the row now; it must not say "Not run - stocktake
        // aborted" while the posting continues.
        var attachments = Stage(AttachmentsStageKey);
        attachments.Detail = AttachmentsContinueDetail;

        // Releases the pipeline's wait on attachment posting so the pipeline can go on to the
        // reports while posting continues.
        _endAttachmentsWait?.Invoke();
    }

    public override Task OnNavigatedFromAsync()
    {
        // Stops only the manual retry's wait; the retry's own handler then returns without
        // touching the row.
        _retryWait?.Cancel();
        return Task.CompletedTask;
    }

    public override void Dispose() => _retryWait?.Cancel();

    /// <summary>
    /// Starts a stranded posting back up and watches it the way the pipeline does, so the retried
    /// attachments and any issues that remain are shown here.
    /// </summary>
    private bool CanRetryAttachments =>
        !IsRetryingAttachments && _attachmentMonitor is not null && _cloudApiClient is not null && ShowAttachmentRetry;

    [RelayCommand(CanExecute = nameof(CanRetryAttachments))]
    private async Task RetryAttachmentsAsync()
    {
        // Re-checked because the command can be invoked directly, bypassing CanExecute.
        if (!CanRetryAttachments)
        {
            return;
        }

        IsRetryingAttachments = true;
        // Each retry gets its own source, kept in _retryWait so leaving the screen can cancel the
        // monitor's wait.
        var wait = new CancellationTokenSource();
        try
        {
            _retryWait = wait;

            var row = Stage(AttachmentsStageKey);
            row.State = PipelineStageState.Running;
            row.Detail = null;

            try
            {
                var started = await _cloudApiClient!.RetryZenlavoAttachmentsAsync(Session.SessionId).ConfigureAwait(true);
                // The screen may have unloaded while the restart request was in flight; once the
                // wait is cancelled, nothing more is written to the row or the outcome.
                if (wait.IsCancellationRequested)
                {
                    return;
                }

                if (!started.Success)
                {
                    var reason = string.IsNullOrWhiteSpace(started.Message) ? "the request failed" : started.Message!;
                    row.State = PipelineStageState.Failed;
                    row.Detail = $"Attachment posting could not be restarted: {reason}.";
                    return;
                }

                var outcome = await _attachmentMonitor!.WaitAsync(
                    Session.SessionId,
                    new AttachmentRowProgress(row),
                    wait.Token).ConfigureAwait(true);

                // A cancelled wait means the screen was left, so the partial outcome is dropped
                // rather than applied to a screen nobody sees.
                if (wait.IsCancellationRequested)
                {
                    return;
                }

                // Only an outcome with a readable status replaces AttachmentOutcome; otherwise the
                // previous issue list and Retry button stay as they were and only the row shows
                // the failure.
                if (outcome.Status is not null)
                {
                    AttachmentOutcome = outcome;
                    ApplyAttachmentOutcome(outcome);
                }
                else
                {
                    row.State = PipelineStageState.Failed;
                    row.Detail = outcome.FailureMessage ?? AttachmentsStatusUnreadableDetail;
                }
            }
            catch (Exception ex)
            {
                row.State = PipelineStageState.Failed;
                row.Detail = $"Attachment posting status could not be read: {ex.Message}.";
                return;
            }
            finally
            {
                // Cleared before the outer finally disposes the source, so OnNavigatedFromAsync
                // and Dispose never cancel a disposed source.
                _retryWait = null;
                IsRetryingAttachments = false;
            }
        }
        finally
        {
            wait.Dispose();
        }
    }

    /// <summary>
    /// Puts a plain count on the row while the resumed posting runs.
    /// </summary>
    private sealed class AttachmentRowProgress(PipelineStageViewModel row) : IProgress<ZenlavoAttachmentStatus>
    {
        public void Report(ZenlavoAttachmentStatus status)
        {
            // Counts are shown only once the job has a plan; before that the total is not
            // meaningful.
            if (!status.Planned)
            {
                return;
            }

            // Progress counts every settled item, for example 6 posted, 1 failed and 2 skipped of
            // 20 gives "9 of 20".
            row.Detail = $"{status.Posted + status.Failed + status.Skipped} of {status.Total}";
        }
    }

    /// <summary>
    /// Runs a report operation, showing its status text while it runs.
    /// </summary>
    private async Task<T> WithReportStatusAsync<T>(string status, Func<Task<T>> call)
    {
        // Cleared in finally so the status text never outlives the call, even when it throws.
        ReportActionStatus = status;
        try
        {
            return await call().ConfigureAwait(true);
        }
        finally
        {
            ReportActionStatus = null;
        }
    }

    /// <summary>
    /// Reuploads the stored output only - the pushback, attachment posting, and generation all
    /// ran once.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunReportAction))]
    private async Task RetryUploadAsync()
    {
        // Without a package folder from this run there is nothing to reupload.
        if (Result?.PackageFolderPath is not { } packageFolder || IsReportActionRunning)
        {
            return;
        }

        // Blocks navigation and the other report action until the retry settles.
        IsReportActionRunning = true;
        var uploadStage = Stage(UploadStageKey);
        uploadStage.State = PipelineStageState.Running;
        uploadStage.Detail = null;
        try
        {
            var uploaded = await WithReportStatusAsync(
                UploadingReportsStatus,
                () => _reportPackageService.UploadPackageAsync(
                    Session.SessionId,
                    packageFolder)).ConfigureAwait(true);
            if (uploaded)
            {
                UploadRecovered = true;
                uploadStage.State = PipelineStageState.Done;
                _dialogs.ShowMessage(
                    "The reports are now stored online.",
                    "Upload Complete",
                    BoostMessageBoxType.Success);
            }
            else
            {
                // The pipeline row already showed why this failed; report the retry's own
                // outcome rather than repeating that message.
                uploadStage.State = PipelineStageState.Failed;
                uploadStage.Detail = UploadRetryFailedDetail;
                _dialogs.ShowMessage(
                    "The upload failed again. You can retry, or save the reports to a folder now.",
                    "Upload Failed",
                    BoostMessageBoxType.Warning);
            }
        }
        catch (Exception exception)
        {
            uploadStage.State = PipelineStageState.Failed;
            uploadStage.Detail = UploadRetryFailedDetail;
            _dialogs.ShowMessage(
                "The upload failed.",
                "Upload Failed",
                BoostMessageBoxType.Error,
                exception);
        }
        finally
        {
            IsReportActionRunning = false;
        }
    }

    /// <summary>
    /// Saves a local copy of the reports, preferably the package generated in this run (no
    /// network), otherwise the stored online copy, and opens the saved folder in Explorer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunReportAction))]
    private async Task DownloadReportsAsync()
    {
        if (IsReportActionRunning)
        {
            return;
        }

        // Cancelling the folder picker leaves no state changed, since the running flag is set only
        // after a folder is chosen.
        var target = _pickFolder("Choose where to save the reports");
        if (target is null)
        {
            return;
        }

        IsReportActionRunning = true;
        try
        {
            string savedFolder;
            var tempFolder = Result?.PackageFolderPath;
            // The local package from this run is copied without any network call; the online copy
            // is used only when that folder is gone.
            if (tempFolder is not null && Directory.Exists(tempFolder))
            {
                // The package folder keeps its own name under the chosen folder, so saving twice
                // to the same place overwrites the earlier copy.
                var copyTarget = Path.Combine(target, Path.GetFileName(tempFolder));
                savedFolder = await WithReportStatusAsync(SavingReportsStatus, async () =>
                {
                    // The copy runs off the UI thread; ConfigureAwait(false) is fine because only
                    // the path is returned.
                    await _runInBackground(() => CopyDirectory(tempFolder, copyTarget)).ConfigureAwait(false);
                    return copyTarget;
                }).ConfigureAwait(true);
            }
            else
            {
                var download = await WithReportStatusAsync(
                    SavingReportsStatus,
                    () => _reportPackageService.DownloadPackageAsync(Session, target)).ConfigureAwait(true);
                // NotFound gets its own message because it means no online copy exists, not that
                // the request failed.
                if (!download.Success)
                {
                    var detail = download.NotFound
                        ? "No stored copy of the reports was found online."
                        : download.UserMessage ?? "Unknown error.";
                    _dialogs.ShowMessage(
                        $"The reports could not be saved:\n{detail}",
                        "Save Failed",
                        BoostMessageBoxType.Warning);
                    return;
                }

                savedFolder = download.FolderPath!;
            }

            // A failure to open Explorer still counts as a successful save, so it is reported with
            // the saved path instead of as a save failure.
            try
            {
                _openFolder(savedFolder);
            }
            catch (Exception exception)
            {
                _dialogs.ShowMessage(
                    $"The reports were saved to:\n{savedFolder}\n\nWindows Explorer could not be opened automatically.",
                    "Reports Saved",
                    BoostMessageBoxType.Information,
                    exception);
            }
        }
        catch (Exception exception)
        {
            _dialogs.ShowMessage(
                "The reports could not be saved.",
                "Save Failed",
                BoostMessageBoxType.Error,
                exception);
        }
        finally
        {
            IsReportActionRunning = false;
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            // Existing files with the same names are overwritten rather than failing the save.
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    private static string? DefaultPickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // A closed or cancelled dialog returns null, which the caller treats as no save.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    private static void DefaultOpenFolder(string folder) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
}
