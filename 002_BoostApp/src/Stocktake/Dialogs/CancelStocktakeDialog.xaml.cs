using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Confirmation dialog for canceling a stocktake session. Requires the user to type
/// "confirm" before the cancel can proceed. The abort summary is non-null once
/// the session has reached Resolution, in which case canceling completes the stocktake
/// as aborted rather than discarding it.
/// </summary>
public partial class CancelStocktakeDialog
{
  /// <summary>
  /// A null abortSummary keeps the discard warning and hidden summary defined in XAML.
  /// </summary>
  public CancelStocktakeDialog(string sessionName, CancelStocktakeSummary? abortSummary = null)
  {
    InitializeComponent();
    SessionNameText.Text = "\"" + sessionName + "\"";

    if (abortSummary != null)
    {
      // Resolution has already run, so nothing is thrown away - the warning must say that plainly
      // and show the admin exactly which handling every item will end up with.
      WarningText.Text = "This stocktake has reached the Resolution stage, so canceling it does not discard it. " +
                         "It is completed as an aborted stocktake: resolutions already processed stay in ZENLAVO, the rest are recorded as Not Processed, and the reports are generated. This cannot be undone.";
      // Each summary line is shown through its ToString, since the list has no item template.
      AbortSummaryLines.ItemsSource = abortSummary.Lines;
      AbortSummaryPanel.Visibility = Visibility.Visible;
    }

    Loaded += (_, _) => ConfirmTextBox.Focus();
  }

  /// <summary>
  /// Leading and trailing spaces and letter case are ignored, so " Confirm " enables the button
  /// too.
  /// </summary>
  private void ConfirmTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
    ConfirmButton.IsEnabled = ConfirmTextBox.Text.Trim().Equals("confirm", StringComparison.OrdinalIgnoreCase);

  private void ConfirmButton_Click(object sender, RoutedEventArgs e)
  {
    // Setting DialogResult on a modal window already closes it, so the Close call after it has
    // nothing to do there.
    DialogResult = true;
    Close();
  }

  private void DismissButton_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = false;
    Close();
  }
}
