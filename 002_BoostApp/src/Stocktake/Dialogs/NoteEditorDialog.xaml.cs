using System.Windows;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Note composer: a read-only transcript of the item's filed notes at the top and a
/// blank entry box below, so the user sees every earlier comment while adding the next one.
/// </summary>
public partial class NoteEditorDialog
{
  /// <summary>The entered note, trimmed.</summary>
  public string NoteText { get; private set; } = string.Empty;

  public NoteEditorDialog(Data.StocktakeItemRow row)
  {
    InitializeComponent();
    Title = NoteHistoryEntry.DialogTitle(row.RollItemNum, row.Style);
    var history = NoteHistoryEntry.History(row.Notes, row.Note);
    HistoryList.ItemsSource = history;
    // An empty history shows the placeholder instead of an empty list; History never returns null,
    // so Count is safe.
    EmptyHistoryText.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    Loaded += (_, _) =>
    {
      // Land on the newest note and the entry box, so the next comment is one keystroke away.
      HistoryScroll.ScrollToEnd();
      NoteTextBox.Focus();
    };
  }

  /// <summary>
  /// Whitespace-only text keeps Save disabled, so the trimmed NoteText is never empty after a Save.
  /// </summary>
  private void NoteTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
    SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(NoteTextBox.Text);

  private void SaveButton_Click(object sender, RoutedEventArgs e)
  {
    NoteText = NoteTextBox.Text.Trim();
    DialogResult = true;
  }
}
