using System.Windows;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Dialog that lets the user mark an item as manually reviewed, or undo an earlier review.
/// </summary>
public partial class ManualReviewDialog
{
  private readonly bool _alreadyReviewed;
  /// <summary>
  /// Stays at the enum default when the dialog is cancelled or closed from the title bar, so
  /// callers must treat that value as no action.
  /// </summary>
  public ManualReviewOutcome Outcome { get; private set; }

  public ManualReviewDialog(ManualReviewRequest request)
  {
    InitializeComponent();
    _alreadyReviewed = request.AlreadyReviewed;
    ItemText.Text = request.ItemSummary;
    ReasonText.Text = request.Reason;
    // The same button either marks or undoes, chosen once here from the request.
    ActionButton.Content = _alreadyReviewed ? "Undo Review" : "Mark as Reviewed";
  }

  private void ActionButton_Click(object sender, RoutedEventArgs e)
  {
    Outcome = _alreadyReviewed ? ManualReviewOutcome.UndoReview : ManualReviewOutcome.MarkReviewed;
    Close();
  }

  private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
}
