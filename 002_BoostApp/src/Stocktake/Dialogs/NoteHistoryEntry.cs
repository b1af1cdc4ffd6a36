namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// One line of an item's note transcript.
/// </summary>
public sealed record NoteHistoryEntry(string Header, string Text, bool IsPackageCheck = false)
{
  public const string EarlierNoteHeader = "Earlier note";

  public static NoteHistoryEntry From(ItemNoteData note)
  {
    // Package-check notes are recognised by their source.
    var isPackageCheck = note.Source == "PackageCheck";

    // Notes without an author name get the generic header and no timestamp, the same header as the
    // single-note fallback.
    return string.IsNullOrWhiteSpace(note.CreatedByName)
      ? new NoteHistoryEntry(EarlierNoteHeader, note.Text, isPackageCheck)
      : new NoteHistoryEntry($"{StocktakeNoteText.FormatTime(note.CreatedAt)}  {note.CreatedByName}", note.Text,
        isPackageCheck);
  }

  /// <summary>The row's transcript, or the single-note fallback when there are no notes;
  /// no history at all renders as an empty transcript, never a null one.</summary>
  public static IReadOnlyList<NoteHistoryEntry> History(IReadOnlyList<ItemNoteData>? notes, string? note) =>
    notes is { Count: > 0 }
      ? notes.Select(From).ToList()
      : string.IsNullOrWhiteSpace(note)
        ? []
        : [new NoteHistoryEntry(EarlierNoteHeader, note)];

  /// <summary>Header text identifying the item a notes flow is bound to, the roll number preferred over the style;
  /// just "Item Notes" when neither is known.</summary>
  public static string DialogTitle(string? rollItemNum, string? style)
  {
    // A whitespace-only roll number falls through to the style, e.g. ("  ", " AB ") gives "Item
    // Notes - AB".
    var label = !string.IsNullOrWhiteSpace(rollItemNum) ? rollItemNum.Trim()
      : !string.IsNullOrWhiteSpace(style) ? style.Trim()
      : null;

    return label is null ? "Item Notes" : $"Item Notes - {label}";
  }
}
