using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Boost.App.Core.Services;

namespace Boost.App.Stocktake;

/// <summary>
/// Pure string formatting for item counting notes. Kept free of UI and ViewModel
/// dependencies so it can be unit-tested without a display.
/// </summary>
public static class StocktakeNoteText
{
    /// <summary>
    /// Label for an entry saved before note history was tracked, whose original author was never
    /// recorded.
    /// </summary>
    public const string EarlierNoteHeader = "Earlier note";

    /// <summary>
    /// Marks a note created by a Package Check rather than somebody typing it.
    /// </summary>
    public const string PackageCheckSource = "PackageCheck";

    /// <summary>
    /// How many characters one Excel cell can hold. ClosedXML simply refuses to write anything
    /// longer, so a note with a deep history has to be shortened before it is exported.
    /// </summary>
    public const int ExcelCellLimit = 32767;

    /// <summary>
    /// Added to the end when the note is shortened for export, so the person reading the report
    /// knows something is missing rather than assuming the entry just stops there.
    /// </summary>
    public const string TruncatedMarker = "\n[Truncated: the full note history is longer than one cell can hold]";

    /// <summary>
    /// Converts a UTC note timestamp to a readable "dd/MM/yyyy HH:mm" string in the user's
    /// selected TimeZoneOffset. Invariant culture so the format is stable regardless of locale.
    /// </summary>
    public static string FormatTime(DateTime utc) =>
        TimezoneService.ConvertUtcToLocal(utc).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// One history entry as "[time user] text". An entry that predates note history is
    /// labelled as the Earlier note with no invented author.
    /// </summary>
    public static string FormatEntry(ItemNoteData note) =>
        string.IsNullOrWhiteSpace(note.CreatedByName)
            ? $"[{EarlierNoteHeader}] {note.Text}"
            : $"[{FormatTime(note.CreatedAt)} {note.CreatedByName}] {note.Text}";

    /// <summary>
    /// Joins the history into the read-only display string: one line per note, oldest first.
    /// When the item has no history the legacy note text is shown as-is.
    /// </summary>
    public static string Compose(IReadOnlyList<ItemNoteData> notes, string? composedNote) =>
        notes is { Count: > 0 }
            ? string.Join("\n", notes.Select(FormatEntry))
            : string.IsNullOrWhiteSpace(composedNote) ? string.Empty : composedNote;

    /// <summary>
    /// Shortens a note that would not fit in an Excel cell, keeping its beginning and
    /// appending the truncation marker.
    /// </summary>
    public static string FitExcelCell(string text) =>
        text.Length <= ExcelCellLimit
            ? text
            : text[..(ExcelCellLimit - TruncatedMarker.Length)] + TruncatedMarker;
}
