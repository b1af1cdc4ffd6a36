/*
 * Rewrites the lines of a cost CSV. The header is copied as it is, and each data line is split by
 * ParseCsvLine. The roll and cut cost fields are scaled by ApplyPercentage and rejoined with
 * commas. FindColumnIndex finds the two columns by header name. FileEncoding picks the encoding,
 * so the file can be written back as it was read.
 */
using System.Globalization;
using System.Text;

namespace Boost.App.Tools;

/// <summary>
/// The CSV rules of Update Costs by Percent: the cost columns of each data row are multiplied by the
/// percentages typed, and the line is written back as it was otherwise. They work on the file's lines
/// alone, apart from the control that takes the percentages.
/// </summary>
internal static class UpdateCostsByPercentRules
{
    /// <summary>
    /// Expects at least the header line, because an empty array throws when the first line is
    /// copied. Column indexes must be ones FindColumnIndex actually found. Each returned count is
    /// the number of fields changed.
    /// </summary>
    internal static (string[] Lines, int RollUpdated, int CutUpdated) ProcessCsv(
        string[] lines,
        int rollColIndex,
        int cutColIndex,
        decimal rollPct,
        decimal cutPct)
    {
        // A percentage of 10 gives a multiplier of 1.1, and -5 gives 0.95. A cost of 12.5 at +10%
        // becomes 13.75.
        decimal rollMultiplier = 1m + (rollPct / 100m);
        decimal cutMultiplier = 1m + (cutPct / 100m);

        string[] updatedLines = new string[lines.Length];
        updatedLines[0] = lines[0];

        int rollUpdated = 0;
        int cutUpdated = 0;

        for (int i = 1; i < lines.Length; i++)
        {
            List<string> fields = ParseCsvLine(lines[i]);

            // A row too short to reach the column is left unchanged in that column and is not
            // counted.
            if (rollColIndex < fields.Count)
            {
                string? updated = ApplyPercentage(fields[rollColIndex], rollMultiplier);
                if (updated != null)
                {
                    fields[rollColIndex] = updated;
                    rollUpdated++;
                }
            }

            if (cutColIndex < fields.Count)
            {
                string? updated = ApplyPercentage(fields[cutColIndex], cutMultiplier);
                if (updated != null)
                {
                    fields[cutColIndex] = updated;
                    cutUpdated++;
                }
            }

            // Fields keep their raw text, including quotes and doubled quotes. Rejoining with
            // commas therefore reproduces the untouched fields exactly.
            updatedLines[i] = string.Join(",", fields);
        }

        return (updatedLines, rollUpdated, cutUpdated);
    }

    /// <summary>
    /// Returns null for a blank, non-numeric or zero field, so the caller leaves that field as it
    /// is and does not count it.
    /// </summary>
    internal static string? ApplyPercentage(string rawField, decimal multiplier)
    {
        string trimmed = rawField.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Surrounding quotes are removed for parsing and put back on the result. Whitespace around
        // the field is not restored.
        bool isQuoted = trimmed.StartsWith('"') && trimmed.EndsWith('"');

        string valueToken = isQuoted
            ? trimmed[1..^1]
            : trimmed;

        // NumberStyles.Any also accepts thousands separators, for example a quoted "1,234.5". The
        // output is written without them.
        if (!decimal.TryParse(valueToken, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal currentValue))
        {
            return null;
        }

        if (currentValue == 0m)
        {
            return null;
        }

        // The result is rounded to five decimal places. Math.Round on a decimal rounds midpoints
        // to even by default.
        decimal newValue = Math.Round(currentValue * multiplier, 5);
        string newValueStr = newValue.ToString(CultureInfo.InvariantCulture);

        return isQuoted
            ? "\"" + newValueStr + "\""
            : newValueStr;
    }

    /// <summary>
    /// The file's own encoding, so it is written back as it was read: UTF-8, with its byte order
    /// mark if it had one, when the bytes are valid UTF-8; otherwise the ANSI code page that a
    /// legacy price list is saved in.
    /// </summary>
    internal static Encoding FileEncoding(byte[] bytes)
    {
        // Encoding.UTF8 writes a byte order mark, so a file that had one keeps it.
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
        {
            return Encoding.UTF8;
        }

        try
        {
            // The decoder throws on invalid bytes. If it does not, the bytes are valid UTF-8 and
            // the file is written back without a mark.
            new UTF8Encoding(false, true).GetCharCount(bytes);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            // Registering the code-pages provider lets GetEncoding return the current culture's
            // ANSI code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
        }
    }

    /// <summary>
    /// Quotes around a header are ignored and names are compared case-insensitively. The first
    /// match wins, and -1 means the column is absent.
    /// </summary>
    internal static int FindColumnIndex(List<string> headerFields, string columnName)
    {
        for (int i = 0; i < headerFields.Count; i++)
        {
            string trimmed = headerFields[i].Trim();

            if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            {
                trimmed = trimmed[1..^1];
            }

            if (trimmed.Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits only on commas outside quotes and keeps the quote characters in the field text. For
    /// example, a,"b,c",d gives a, "b,c" and d. An unclosed quote takes in the rest of the line.
    /// </summary>
    internal static List<string> ParseCsvLine(string line)
    {
        List<string> fields = new List<string>();
        System.Text.StringBuilder current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        current.Append('"');
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                current.Append('"');
                inQuotes = true;
            }
            else if (c == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        fields.Add(current.ToString());

        return fields;
    }
}
