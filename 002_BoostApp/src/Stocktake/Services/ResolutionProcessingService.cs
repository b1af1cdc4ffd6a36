#nullable enable

using Boost.App.Stocktake.Screens.Resolution;

namespace Boost.App.Stocktake.Services
{
    /// <summary>
    /// Drives the Process pipeline (v84 spec section 6): for each selected row ->
    /// process-resolution; on NeedsVerification it asks the user and retries once
    /// with confirmUnverified; on Failed it records the error against the row and
    /// the batch continues, unless the failure is session-wide.
    /// UI interactions are delegated to IResolutionInteraction so the pipeline is
    /// testable without dialogs.
    /// </summary>
    public sealed class ResolutionProcessingService : IResolutionProcessor
    {
        private readonly IStocktakeCloudApiClient _cloudApiClient;

        public ResolutionProcessingService(IStocktakeCloudApiClient cloudApiClient)
        {
            _cloudApiClient = cloudApiClient;
        }

        /// <summary>
        /// Runs the selected rows in list order and returns per-row failures instead of throwing.
        /// Only rows that are in the candidate set, selected, ready and not yet successfully
        /// submitted are sent; an empty selection reports (0, 0) and returns a zero result.
        /// </summary>
        public async Task<ResolutionBatchResult> ProcessAsync(
            string cloudSessionId,
            IReadOnlyList<ResolutionRowViewModel> rows,
            IReadOnlyCollection<ResolutionRowViewModel> candidates,
            IResolutionInteraction interaction,
            IProgress<(int done, int total)> progress)
        {
            // Reference identity: the candidate set came from MarkProcessing snapshots,
            // which a reload can replace. The live row can share the snapshot's Data
            // (same ItemId) while being a different row object - value equality would
            // then skip it and leave it in "Processing" forever.
            HashSet<ResolutionRowViewModel> candidateSet = new HashSet<ResolutionRowViewModel>(candidates,
                ReferenceEqualityComparer.Instance);
            // A row that was already submitted successfully is not sent again.
            List<ResolutionRowViewModel> selectedReady = rows
                .Where(r => candidateSet.Contains(r) && r is not null && r.IsSelected && r.IsReady && r.Data is not null
                    && !r.Data.SuccessfulSubmit)
                .ToList();

            int processedCount = 0;
            int skippedCount = 0;
            List<ResolutionRowFailure> failures = new List<ResolutionRowFailure>();
            string? stopErrorCode = null;

            // don't re-process when the counterpart got processed
            HashSet<string> supersededItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            progress?.Report((0, selectedReady.Count));

            // Each row is sent and awaited before the next, so at most one confirmation dialog is
            // open and a pairing result is recorded before its counterpart comes up.
            foreach (ResolutionRowViewModel row in selectedReady)
            {
                // A previous pairing pass resolved this row without sending it.
                if (supersededItemIds.Contains(row.Data.ItemId))
                {
                    skippedCount += 1;
                    // Skipped rows count toward progress so the total is still reached; for
                    // example, 5 selected with 1 skipped reports 5 of 5.
                    progress?.Report((processedCount + failures.Count + skippedCount, selectedReady.Count));
                    continue;
                }

                try
                {
                    RowProcessOutcome outcome = await ProcessRowAsync(cloudSessionId, row, interaction);
                    if (outcome.Submitted is null)
                    {
                        // A failed row carries its (already copied) SystemComment back
                        // through the page's existing failed-row status path.
                        failures.Add(new ResolutionRowFailure { Row = row, Error = row.Data.SystemComment });
                        if (outcome.SessionErrorCode is not null)
                        {
                            // The session itself is gone (lock lost / session no longer
                            // in progress) - every remaining row would fail identically,
                            // so stop the batch rather than spamming the same error.
                            stopErrorCode = outcome.SessionErrorCode;
                        }
                    }
                    else
                    {
                        processedCount += 1;
                        // Recorded here so a later duplicate row with the same ItemId is skipped
                        // rather than resubmitted in this batch.
                        MarkSuperseded(row.Data.ItemId);

                        // A paired SUCC_VAR/MAJ_VAR attempt was finalised by the server as part of
                        // this same call - mirror it onto its row, which was never sent.
                        ResolutionData? paired = outcome.Submitted.PairedResolution;
                        if (paired is not null && paired.SuccessfulSubmit)
                        {
                            MarkSuperseded(paired.ItemId);
                            // Searched in all rows, not just the selected ones, because the paired
                            // row may not have been selected. It is matched by Id, while the skip
                            // set uses ItemId.
                            ResolutionRowViewModel? pairedRow = rows.FirstOrDefault(r => r.Data.Id == paired.Id);
                            if (pairedRow is not null)
                            {
                                // Only the submit flag and timestamp are mirrored, since the
                                // paired response is the only source here for that row's state.
                                pairedRow.Data.SuccessfulSubmit = true;
                                pairedRow.Data.SubmittedAt = paired.SubmittedAt;
                                pairedRow.RefreshStatus();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that escapes is treated as a per-row failure and never stops
                    // the batch, even when it comes from the session.
                    row.Data.SystemComment = "Processing error: " + ex.Message;
                    row.RefreshStatus();
                    failures.Add(new ResolutionRowFailure { Row = row, Error = row.Data.SystemComment });
                }

                // This is reported before the stop check, so an early stop still shows how far the
                // batch got, for example 3 of 10.
                progress?.Report((processedCount + failures.Count + skippedCount, selectedReady.Count));

                if (stopErrorCode is not null)
                {
                    // Remaining rows are neither sent nor counted, so Processed plus Failures plus
                    // Skipped can be less than Total.
                    break;
                }
            }

            return new ResolutionBatchResult
            {
                ProcessedCount = processedCount,
                StoppedEarly = stopErrorCode is not null,
                StopErrorCode = stopErrorCode,
                StopReason = stopErrorCode is null
                    ? null
                    : StocktakeApiErrors.Describe(stopErrorCode, null, null),
                Failures = failures,
                SupersededItemIds = supersededItemIds,
                SkippedCount = skippedCount
            };

            void MarkSuperseded(string? itemId)
            {
                if (!string.IsNullOrEmpty(itemId))
                {
                    supersededItemIds.Add(itemId);
                }
            }
        }

        /// <summary>Result of processing one selected row end to end.</summary>
        private sealed class RowProcessOutcome
        {
            /// <summary>Non-null only when the row was successfully sent to ZENLAVO.</summary>
            public ProcessResolutionResponse? Submitted { get; init; }

            /// <summary>
            /// For a failed row whose failure is session-wide (lock lost, invalid session
            /// status, ZENLAVO not configured): the error code, so the batch can stop.
            /// Null for an ordinary per-row failure.
            /// </summary>
            public string? SessionErrorCode { get; init; }

            /// <summary>
            /// This shared instance means a per-row failure with no session code. It has no mutable
            /// state, so sharing it is harmless.
            /// </summary>
            public static readonly RowProcessOutcome Failed = new RowProcessOutcome();
        }

        private async Task<RowProcessOutcome> ProcessRowAsync(
            string cloudSessionId,
            ResolutionRowViewModel row,
            IResolutionInteraction interaction)
        {
            // Computed once and passed to both the first submit and the unverified retry, so the
            // retry files the same way.
            bool autoAssign = AssignsRollNumber(row);

            ProcessResolutionResult result = await _cloudApiClient
                .ProcessResolutionAsync(cloudSessionId, row.Data.Id, autoAssign, false);

            if (!result.Success)
            {
                return FailRow(row, result);
            }

            ProcessResolutionResponse? data = result.Data;
            if (data is null)
            {
                // Defensive: API returned no data and no error code.
                row.Data.SystemComment = "The management API returned no processing result.";
                row.RefreshStatus();
                return RowProcessOutcome.Failed;
            }

            switch (data.Status)
            {
                case "Succeeded":
                    ApplyProcessedResolution(row, data);
                    return new RowProcessOutcome { Submitted = data };

                case "NeedsVerification":
                    return await HandleNeedsVerificationAsync(cloudSessionId, row, data, interaction, autoAssign);

                // Any status other than these two, including an unknown one, is treated as not
                // submitted. The row keeps the returned lock details and the server's explanation.
                default: // anything not yet submitted
                    CopyConfigurationLock(row, data.Resolution);
                    row.Data.SystemComment = DescribeOutcome(data);
                    row.RefreshStatus();
                    return RowProcessOutcome.Failed;
            }
        }

        /// <summary>
        /// True when this row's confirmation files a new roll with ZENLAVO, so the submit
        /// carries <c>autoAssignRollNumber</c>.
        /// </summary>
        private static bool AssignsRollNumber(ResolutionRowViewModel row)
        {
            return string.Equals(row.SelectedResolution, "FOUND-ADD-NEW-RECORD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A NeedsVerification result means a previous submit attempt reached Boost
        /// but never got a definitive ZENLAVO answer. Ask the user; if they say submit,
        /// retry once with confirmUnverified=true.
        /// </summary>
        private async Task<RowProcessOutcome> HandleNeedsVerificationAsync(
            string cloudSessionId,
            ResolutionRowViewModel row,
            ProcessResolutionResponse data,
            IResolutionInteraction interaction,
            bool autoAssign)
        {
            // A missing Unverified block is replaced with an empty one, so the dialog always
            // receives a non-null argument.
            bool confirmed = await interaction.ConfirmUnverifiedAsync(row, data.Unverified ?? new UnverifiedAttemptInfo());

            if (!confirmed)
            {
                row.Data.SystemComment = "Not sent again. If the change is already in ZENLAVO, switch this row to Manual Adjustment and process it. Otherwise, process it again and answer Yes.";
                row.RefreshStatus();
                return RowProcessOutcome.Failed;
            }

            ProcessResolutionResult retry = await _cloudApiClient
                .ProcessResolutionAsync(cloudSessionId, row.Data.Id, autoAssign, true);

            return ApplyRetryOutcome(row, retry);
        }

        /// <summary>
        /// Mirrors the original submit outcome for an unverified retry. A retry that
        /// is not submitted gets the same narrative as a first attempt.
        /// </summary>
        private static RowProcessOutcome ApplyRetryOutcome(ResolutionRowViewModel row, ProcessResolutionResult retry)
        {
            ProcessResolutionResponse? retryData = retry.Data;

            // The success path is checked first, so a Succeeded retry is applied even though the
            // later branches would treat non-success as failure.
            if (retry.Success && retryData?.Status == "Succeeded")
            {
                ApplyProcessedResolution(row, retryData);
                return new RowProcessOutcome { Submitted = retryData };
            }

            if (!retry.Success)
            {
                // A session-wide error on the retry also stops the batch, through the same FailRow
                // path as a first attempt.
                return FailRow(row, retry);
            }

            if (retryData is not null)
            {
                CopyConfigurationLock(row, retryData.Resolution);
            }

            row.Data.SystemComment = retryData is not null
                ? DescribeOutcome(retryData)
                : "The management API returned no processing result.";
            row.RefreshStatus();
            return RowProcessOutcome.Failed;
        }

        /// <summary>
        /// Carries the v86 order-number lock onto the local row. A response without a
        /// resolution leaves the row untouched rather than wiping it.
        /// </summary>
        private static void CopyConfigurationLock(ResolutionRowViewModel row, ResolutionData? resolution)
        {
            if (resolution is null)
            {
                return;
            }

            // Both fields are overwritten together, so the lock flag and its order number never
            // come from different responses.
            row.Data.ConfigurationLocked = resolution.ConfigurationLocked;
            row.Data.PurchaseOrderNumber = resolution.PurchaseOrderNumber;
        }

        private static RowProcessOutcome FailRow(ResolutionRowViewModel row, ProcessResolutionResult result)
        {
            row.Data.SystemComment = StocktakeApiErrors.DescribeProcessFailure(result.ErrorCode, result.ErrorMessage);
            row.RefreshStatus();

            // Only these codes stop the batch; any other code, or a null one, leaves the batch to
            // continue with the next row.
            string? sessionErrorCode = IsSessionWideFailure(result.ErrorCode) ? result.ErrorCode : null;
            return new RowProcessOutcome { SessionErrorCode = sessionErrorCode };
        }

        private static bool IsSessionWideFailure(string? errorCode)
        {
            // The comparison is exact and case-sensitive, so a differently cased code counts as a
            // per-row failure.
            return errorCode == "LOCK_NOT_HELD"
                || errorCode == "INVALID_SESSION_STATUS"
                || errorCode == "ZENLAVO_NOT_CONFIGURED";
        }

        /// <summary>
        /// The stored comment followed by the API's message. Either alone is used on
        /// its own; the two are joined only when they differ.
        /// </summary>
        private static string DescribeOutcome(ProcessResolutionResponse data)
        {
            string? message = data.Message?.Trim();
            string? systemComment = data.Resolution?.SystemComment?.Trim();

            bool hasMessage = !string.IsNullOrEmpty(message);
            bool hasComment = !string.IsNullOrEmpty(systemComment);

            if (hasMessage && hasComment)
            {
                // When the two agree, joining would print it twice.
                return string.Equals(message, systemComment, StringComparison.OrdinalIgnoreCase)
                    ? message!
                    : systemComment! + " - " + message;
            }

            if (hasMessage)
            {
                return message!;
            }

            if (!hasComment)
            {
                return "Processing failed.";
            }

            return systemComment!;
        }

        private static void ApplyProcessedResolution(ResolutionRowViewModel row, ProcessResolutionResponse data)
        {
            // Without a Resolution payload the row is left unchanged and not refreshed, even
            // though the caller still counts it as processed.
            if (data.Resolution is null)
            {
                return;
            }

            row.Data.SuccessfulSubmit = data.Resolution.SuccessfulSubmit;
            row.Data.SubmittedAt = data.Resolution.SubmittedAt;
            row.Data.SubmittedQty = data.Resolution.SubmittedQty;
            row.Data.UpdatedCost = data.Resolution.UpdatedCost;
            row.Data.UpdatedLoad = data.Resolution.UpdatedLoad;
            row.Data.UpdatedGrossValue = data.Resolution.UpdatedGrossValue;
            row.Data.VarianceQty = data.Resolution.VarianceQty;
            row.Data.VarianceDollars = data.Resolution.VarianceDollars;
            row.Data.ZenlavoAvail = data.Resolution.ZenlavoAvail;
            // v69: carry ZENLAVO's lookup outcomes onto the row so the summary/UI can
            // show the full match-path story, not a blank unless the row was edited.
            row.Data.ZenlavoMethod1 = data.Resolution.ZenlavoMethod1;
            row.Data.ZenlavoMethod2 = data.Resolution.ZenlavoMethod2;
            // The server's comment overwrites any earlier error text on the row, so a success
            // clears a previous failure message.
            row.Data.SystemComment = data.Resolution.SystemComment;
            row.RefreshStatus();
        }
    }
}
