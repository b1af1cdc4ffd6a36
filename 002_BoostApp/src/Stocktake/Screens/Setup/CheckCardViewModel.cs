using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The header + review model shared by every Data checks card. The state machine is implemented here because every
/// card behaves the same way; checks only supply their result summary and body.
/// </summary>
public abstract partial class CheckCardViewModel : ObservableObject
{
    [ObservableProperty] private bool _applicable = true;
    [ObservableProperty] private string? _failureMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isReviewed;
    /// <summary>
    /// Set only by BeginRun and FinishRun here; each change refreshes every computed member through
    /// NotifyCardChanged.
    /// </summary>
    [ObservableProperty] private CheckCardState _state;

    /// <summary>The one-line outcome of the check ("23 items cost to zero").</summary>
    protected abstract string ResultSummary { get; }

    /// <summary>Shown while collapsed; overrides <see cref="ResultSummary"/> when the check couldn't run.</summary>
    public string CollapsedSummary => State == CheckCardState.Failed ? FailedSummary : ResultSummary;

    protected virtual string FailedSummary => "The check couldn't run";

    /// <summary>
    /// True for the checks with nothing to review and no Accept action; they settle to <see cref="CheckCardState.Clean"/>
    /// and show "No issues" instead of "Reviewed". False for cards that only reach Reviewed once the user accepts them.
    /// </summary>
    protected virtual bool AutoReviewWhenClean => true;

    /// <summary>Whether this card is settled: it doesn't apply, or it has been reviewed.</summary>
    public bool IsResolved => !Applicable || IsReviewed;

    /// <summary>
    /// Clean shows "No issues" only for cards that review themselves; a Clean card the user
    /// accepted reads "Reviewed".
    /// </summary>
    public string BadgeText => State switch
    {
        CheckCardState.NotRun => "Not checked yet",
        CheckCardState.Running => "Checking...",
        CheckCardState.Skipped => "Not needed",
        CheckCardState.Failed => "Check failed",
        CheckCardState.Clean when IsReviewed && AutoReviewWhenClean => "No issues",
        _ => IsReviewed ? "Reviewed" : "Please review"
    };

    /// <summary>
    /// Clean and NeedsAttention share one badge colour, split only by whether the card has been reviewed.
    /// </summary>
    public CheckBadgeKind BadgeKind => State switch
    {
        CheckCardState.Failed => CheckBadgeKind.Error,
        CheckCardState.NotRun or CheckCardState.Running or CheckCardState.Skipped => CheckBadgeKind.Neutral,
        _ => IsReviewed ? CheckBadgeKind.Success : CheckBadgeKind.Warning
    };

    /// <summary>Whether Accept may be pressed now. Checks that don't let the user accept anything override this.</summary>
    public virtual bool CanAccept => !IsBusy && State is CheckCardState.Clean or CheckCardState.NeedsAttention;

    /// <summary>
    /// The toolkit generates AcceptCommand from this method; its enabled state is refreshed in
    /// NotifyCardChanged, not by the toolkit.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAccept))] private void Accept() => IsReviewed = true;

    /// <summary>Marks this card as running again.</summary>
    public void BeginRun()
    {
        // Clearing the review first means a rerun never carries an earlier acceptance over to new
        // results.
        IsReviewed = false;
        FailureMessage = null;
        State = CheckCardState.Running;
    }

    protected void FinishRun(bool isClean)
    {
        // NeedsAttention is the not-clean outcome; it stays unreviewed until the user accepts it.
        State = isClean ? CheckCardState.Clean : CheckCardState.NeedsAttention;
        // Only a clean result on an auto-reviewing card settles on its own; everything else waits
        // for Accept.
        if (isClean && AutoReviewWhenClean) IsReviewed = true;
    }

    /// <summary>Refreshes every computed presentation member after any state change, and tells the card to do the same.</summary>
    public void NotifyCardChanged()
    {
        // These members have no backing field, so bindings learn of changes only from these
        // explicit notifications.
        OnPropertyChanged(nameof(IsResolved));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(BadgeKind));
        OnPropertyChanged(nameof(CollapsedSummary));
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
        OnCardChanged();
    }

    /// <summary>
    /// Any one of these four changes can alter every computed member, so each triggers the full
    /// refresh.
    /// </summary>
    partial void OnStateChanged(CheckCardState value) => NotifyCardChanged();
    partial void OnIsReviewedChanged(bool value) => NotifyCardChanged();
    partial void OnApplicableChanged(bool value) => NotifyCardChanged();
    partial void OnIsBusyChanged(bool value) => NotifyCardChanged();

    /// <summary>Lets a card refresh properties this base class doesn't know about.</summary>
    protected virtual void OnCardChanged() { }
}
