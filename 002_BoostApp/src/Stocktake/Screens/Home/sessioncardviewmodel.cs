/*
 * Presents one cloud stocktake session as a home-screen card. The session, status kind, chip text
 * and store badges are fixed at construction. Progress comes from the session's counts or its
 * optional percentage, and times are shown in local time. Attachment posting is the only changing
 * part: UpdateAttachments swaps the summary and re-announces each dependent property, and posting
 * shows only within 24 hours of completion, measured by an injectable clock.
 */
using Boost.App.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System;

namespace Boost.App.Stocktake.Screens.Home
{
    public sealed class SessionCardViewModel : ObservableObject
    {
        /// <summary>
        /// Posting progress shows only while completion is newer than this. Once the window passes,
        /// any failures are shown instead.
        /// </summary>
        private static readonly TimeSpan PostingWindow = TimeSpan.FromHours(24);
        private readonly TimeProvider _clock;
        private ZenlavoAttachmentSummary? _attachments;
        public CloudStocktakeSession Session { get; }
        public string StatusKind { get; }
        public string StatusChipText { get; }
        public List<string> StoreBadges { get; }
        public bool HasStoreBadges => StoreBadges.Count > 0;
        public string Name => Session.Name;
        public bool IsAborted => Session.AbortedAt.HasValue;
        public string CopyDisplayName => IsAborted ? Name + " (Aborted)" : Name;

        public SessionCardViewModel(
            CloudStocktakeSession session,
            IReadOnlyDictionary<int, string> storeDisplayCodes,
            TimeProvider? clock = null)
        {
            Session = session;
            // A supplied TimeProvider replaces the system clock for the posting-window check.
            _clock = clock ?? TimeProvider.System;
            _attachments = session.ZenlavoAttachments;
            StoreBadges = StocktakeSessionDisplay.FormatStoreBadges(
                session.FilterCriteria?.Stores, storeDisplayCodes);
            (StatusKind, StatusChipText) = Describe(session.Status);
        }

        public bool IsDraft => StatusKind == "Draft";

        /// <summary>
        /// Progress shows only while counting, reviewing or resolving, and only when there is
        /// something to count: items, or locations under enforcement.
        /// </summary>
        public bool HasProgress =>
            (Session.TotalItems > 0 || (Session.LocationEnforcement && Session.TotalLocations > 0)) &&
            StatusKind is "Counting" or "Review" or "Resolving";

        /// <summary>
        /// A server percentage is used when present, floored. Otherwise 7 of 9 items gives
        /// floor(77.7) = 77, and a zero total gives 0 instead of dividing by zero.
        /// </summary>
        public int ProgressPercent => Session.PercentComplete.HasValue
            ? (int)Math.Floor(Session.PercentComplete.Value)
            : Session.TotalItems == 0 ? 0 : (int)Math.Floor(100.0 * Session.CountedItems / Session.TotalItems);

        /// <summary>
        /// The locations wording needs a server percentage plus enforcement with locations.
        /// Otherwise items are described, for example "7 of 9 items counted".
        /// </summary>
        public string ProgressText => Session.PercentComplete.HasValue && Session.LocationEnforcement && Session.TotalLocations > 0
            ? $"{Session.CompletedLocations} of {Session.TotalLocations} locations complete"
            : $"{Session.CountedItems} of {Session.TotalItems} items counted";

        /// <summary>
        /// A missing completion time is never recent. Otherwise the elapsed UTC time must be under
        /// 24 hours.
        /// </summary>
        private bool IsRecentlyCompleted => Session.CompletedAt is { } completedAt
            && _clock.GetUtcNow().UtcDateTime - completedAt < PostingWindow;

        /// <summary>
        /// Posting continues while the plan is unknown, or while settled items fall short of the
        /// total. For example, a total of 10 with 6 posted, 1 failed and 1 skipped leaves 2
        /// remaining.
        /// </summary>
        public bool IsPostingAttachments =>
            IsRecentlyCompleted && _attachments is { } a && (!a.Planned || Remaining(a) > 0);

        /// <summary>
        /// Without a plan there is no total, so the bar runs indeterminately instead of filling.
        /// </summary>
        public bool IsAttachmentProgressIndeterminate =>
            IsPostingAttachments && _attachments is { Planned: false };

        public string AttachmentProgressText => _attachments is { Planned: true } active
            ? $"Posting attachments to ZENLAVO - {Settled(active)} of {active.Total}"
            : "Posting attachments to ZENLAVO";

        /// <summary>
        /// Gives the fraction settled, clamped to 0..1, so 8 of 10 gives 0.8. An unplanned or
        /// zero-total summary gives 0, which avoids dividing by zero.
        /// </summary>
        public double AttachmentProgressValue => _attachments is { Planned: true, Total: > 0 } planned
            ? Math.Clamp((double)Settled(planned) / planned.Total, 0, 1)
            : 0;

        /// <summary>
        /// Failures appear only once posting has stopped, either because everything is settled or
        /// because the 24-hour window has passed.
        /// </summary>
        public bool HasAttachmentFailures =>
            !IsPostingAttachments && _attachments is { Failed: > 0 };

        public string AttachmentFailedText => _attachments is { Failed: > 0 } failed
            ? failed.Failed == 1 ? "1 attachment failed" : $"{failed.Failed} attachments failed"
            : string.Empty;

        /// <summary>
        /// Every attachment property is computed, so each must be raised here for the card to
        /// refresh. A null summary hides both posting and failures.
        /// </summary>
        public void UpdateAttachments(ZenlavoAttachmentSummary? attachments)
        {
            _attachments = attachments;
            OnPropertyChanged(nameof(IsPostingAttachments));
            OnPropertyChanged(nameof(IsAttachmentProgressIndeterminate));
            OnPropertyChanged(nameof(AttachmentProgressText));
            OnPropertyChanged(nameof(AttachmentProgressValue));
            OnPropertyChanged(nameof(HasAttachmentFailures));
            OnPropertyChanged(nameof(AttachmentFailedText));
        }

        /// <summary>
        /// Posted, failed and skipped all count as settled, and only the rest are pending.
        /// </summary>
        private static int Settled(ZenlavoAttachmentSummary a) => a.Posted + a.Failed + a.Skipped;
        private static int Remaining(ZenlavoAttachmentSummary a) => a.Total - Settled(a);

        public string StartedDisplay => Session.StartedAt.HasValue
            ? "Started " + TimezoneService.ConvertUtcToLocal(Session.StartedAt.Value).ToString("g")
            : "Not started";

        public string CompletedDisplay => Session.CompletedAt.HasValue
            ? "Completed " + TimezoneService.ConvertUtcToLocal(Session.CompletedAt.Value).ToString("g")
            : string.Empty;

        public string ContinueLabel => IsDraft ? "Continue setting up" : "Continue";

        /// <summary>
        /// Matching ignores case. An unknown status gets kind Other with its raw text as the label,
        /// which also keeps HasProgress false.
        /// </summary>
        private static (string Kind, string Label) Describe(string status) =>
            status.ToUpperInvariant() switch
            {
                "DRAFT" => ("Draft", "Setting Up"),
                "ACTIVE" => ("Counting", "Counting"),
                "REVIEWING" => ("Review", "Reviewing"),
                "RESOLVING" => ("Resolving", "Resolution"),
                "COMPLETED" => ("Completed", "Completed"),
                _ => ("Other", status)
            };
    }
}
