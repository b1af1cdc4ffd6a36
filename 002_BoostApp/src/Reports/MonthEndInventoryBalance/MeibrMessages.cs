using System;
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Reports.MonthEndInventoryBalance
{
    /// <summary>
    /// Turns the report's database messages into user-facing text: keeps only the user
    /// messages that carry the prefix, strips the prefix and rewords the internal store
    /// term, and gives the known failures (non-LM site, database too old) messages of
    /// their own.
    /// </summary>
    public static class MeibrMessages
    {
        // 50,000 is the number SQL Server gives messages raised with ad hoc text.
        private const int UserMessageNumber = 50000;
        /// <summary>
        /// The prefix includes the trailing space, so "MEIBR:" with no space after it does not
        /// match and the message is dropped.
        /// </summary>
        private const string Prefix = "MEIBR: ";
        /// <summary>
        /// Only a leading occurrence is reworded. The same phrase later in the text is left
        /// unchanged, and the match is case-sensitive.
        /// </summary>
        private const string InternalStoreName = "store at D ";
        private const string UserStoreName = "Store at month end ";

        /// <summary>
        /// Messages with any other number, or without the exact prefix, are discarded. The output
        /// keeps the input order, and an empty input gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> Filter(IEnumerable<(int Number, string Text)> messages) =>
            messages
                .Where(m => m.Number == UserMessageNumber && m.Text.StartsWith(Prefix, StringComparison.Ordinal))
                .Select(m => UserText(m.Text[Prefix.Length..]))
                .ToList();

        private static string UserText(string note) =>
            note.StartsWith(InternalStoreName, StringComparison.Ordinal)
                ? UserStoreName + note[InternalStoreName.Length..]
                : note;

        /// <summary>
        /// Maps a database error message to text for the user: the known failures get a
        /// message of their own, the report's own errors lose their prefix, and anything
        /// else is passed on as a database error.
        /// </summary>
        public static string UserError(string message)
        {
            // The two specific failures are tested before the generic prefix strips. Otherwise
            // their raw text would reach the user with only "MEIBR " removed.
            if (message.StartsWith("MEIBR supports LM sites only", StringComparison.Ordinal))
                return "The Month End Inventory Balance Report supports sites that use linear meters (LM) for roll lengths only. "
                     + "This ZENLAVO database is not set up that way.";

            if (message.StartsWith("MEIBR requires", StringComparison.Ordinal))
                return "The Month End Inventory Balance Report needs SQL Server 2017 or later, and the ZENLAVO database at compatibility level 130 or higher. Please contact support.";

            if (message.StartsWith(Prefix, StringComparison.Ordinal))
                return message[Prefix.Length..];

            // This check comes after the "MEIBR: " check, so a colon-prefixed message never
            // reaches it and no leftover ": " is shown.
            if (message.StartsWith("MEIBR ", StringComparison.Ordinal))
                return message["MEIBR ".Length..];

            return "Database error occurred: " + message;
        }

        /// <summary>
        /// The export itself succeeded, so this isn't an error - it explains why the file
        /// didn't open on its own.
        /// </summary>
        public static string ExportNotOpened(string path, string message) =>
            $"The report was exported to {path}, but it could not be opened: {message}";
    }
}
