using Boost.App.Core.Services;

namespace Boost.App.Stocktake;

/// <summary>
/// Parses a Master Locations CSV, one location per row. Column 1 is the
/// location name and columns 2 and 3 are the first and second tier. Only the
/// location is required, so a name with nothing after it is a complete row.
/// A location already in <c>L_Locations</c>, or repeated within the file, is
/// skipped rather than overwriting the tiers already uploaded.
/// </summary>
public static class MasterLocationCsvParser
{
    public const int MaxLocationLength = 13;
    public const int MaxTierLength = 50;

    public static ParseOutcome Parse(IReadOnlyList<string> lines, IEnumerable<string> existingLocations)
    {
        var rows = new List<ParsedRow>();
        var errors = new List<string>();
        var seen = new HashSet<string>(existingLocations, StringComparer.OrdinalIgnoreCase);

        // Starting at 1 treats the first line as a header and never reads it as a location. An
        // empty list, or one holding only a header, gives no rows and no errors.
        for (var index = 1; index < lines.Count; index++)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrEmpty(line))
            {
                continue;
            }

            // Reported row numbers count from 1 and include the header, so the file's third line
            // is "Row 3", matching what a spreadsheet shows.
            var number = index + 1;
            var columns = CsvLineParser.Parse(line);

            // Each column is trimmed before the length checks, so surrounding spaces neither count
            // toward the limits nor become part of the stored name.
            var location = columns.Count > 0 ? columns[0].Trim() : "";
            var tier1 = columns.Count > 1 ? columns[1].Trim() : "";
            var tier2 = columns.Count > 2 ? columns[2].Trim() : "";

            if (string.IsNullOrWhiteSpace(location))
            {
                errors.Add($"Row {number}: Location is required, skipped.");
                continue;
            }

            // Location is limited to 13 characters and each tier to 50. A row over either limit is
            // skipped whole and is not truncated.
            if (location.Length > MaxLocationLength)
            {
                errors.Add($"Row {number}: Location exceeds {MaxLocationLength} characters, skipped.");
                continue;
            }

            if (tier1.Length > MaxTierLength || tier2.Length > MaxTierLength)
            {
                errors.Add($"Row {number}: Tier value exceeds {MaxTierLength} characters, skipped.");
                continue;
            }

            // The duplicate check comes last, so a row rejected for length never reserves its
            // name. A later valid row with that name is still accepted. Matching ignores case, so
            // "a1" duplicates "A1".
            if (!seen.Add(location))
            {
                errors.Add($"Row {number}: Duplicate location '{location}', skipped.");
                continue;
            }

            // A blank tier becomes null rather than an empty string, so a location-only row
            // uploads no tier values.
            rows.Add(new ParsedRow(
                location,
                string.IsNullOrWhiteSpace(tier1) ? null : tier1,
                string.IsNullOrWhiteSpace(tier2) ? null : tier2));
        }

        return new ParseOutcome(rows, errors);
    }

    public sealed record ParsedRow(string Location, string? Tier1, string? Tier2);

    public sealed record ParseOutcome(List<ParsedRow> Rows, List<string> Errors);
}
