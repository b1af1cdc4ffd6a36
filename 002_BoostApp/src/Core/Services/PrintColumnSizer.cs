using System;
using System.Collections.Generic;
using System.Linq;
using Boost.App.Core.Logging;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Width demand of one generated column, in ems: the longest single word
    /// and the longest whole text found in that column.
    /// </summary>
    public readonly record struct PrintColumnMetrics(double LongestWordEm, double LongestTextEm);

    /// <summary>
    /// Outcome of the width allocation for one report.
    /// </summary>
    /// <param name="FontSize">
    /// Font size the whole report uses — shrunk below the requested size only
    /// when the columns' longest words cannot all fit the available width at
    /// the requested size.
    /// </param>
    /// <param name="Widths">Final column widths.</param>
    /// <param name="FitsWithoutBreaking">
    /// True when every column is at least as wide as its longest word, so no
    /// word has to break.
    /// </param>
    public sealed record PrintColumnLayout(
        double FontSize,
        double[] Widths,
        bool FitsWithoutBreaking);
}
namespace Boost.App.Core.Services
{
    /// <summary>
    /// Allocates printable column widths from measured content demands.
    /// </summary>
    public static class PrintColumnSizer
    {
        /// <summary>
        /// Absorbs floating-point drift in the width sums so a layout exactly at availableWidth is
        /// not pushed into a worse branch.
        /// </summary>
        private const double Tolerance = 0.01;

        /// <summary>
        /// Allocate widths for one report.
        /// <para>
        /// Starts at <paramref name="requestedFontSize"/>. If every column's
        /// longest word at that size, plus padding, does not fit
        /// <paramref name="availableWidth"/>, the font size is shrunk once to
        /// <c>(width − padding × columns) / Σ longest words</c>, clamped
        /// between <paramref name="minFontSize"/> and
        /// <paramref name="requestedFontSize"/>. One size is used for the
        /// whole report.
        /// </para>
        /// <para>
        /// At that size, each column's floor is its longest word and its want
        /// is its longest text. If all wants fit, they are used as is. If only
        /// the floors fit, the remaining width is spread over the columns in
        /// proportion to how much each wants beyond its floor. Otherwise the
        /// floors are scaled down to the available width and the layout is
        /// marked as not fitting without breaking words.
        /// </para>
        /// </summary>
        public static PrintColumnLayout Calculate(
            IReadOnlyList<PrintColumnMetrics> columns,
            double availableWidth,
            double requestedFontSize,
            double minFontSize,
            double cellPadding)
        {
            var columnCount = columns.Count;
            // No columns: nothing to size, so the requested font size is returned unchanged and
            // reported as fitting.
            if (columnCount == 0)
            {
                return new PrintColumnLayout(
                    requestedFontSize,
                    Array.Empty<double>(),
                    FitsWithoutBreaking: true);
            }

            var totalPadding = columnCount * cellPadding;
            var sumLongestWords = columns.Sum(c => c.LongestWordEm);

            var fontSize = requestedFontSize;
            // The sumLongestWords > 0 guard keeps the shrink division from dividing by zero when
            // every column is empty.
            if (sumLongestWords > 0 && sumLongestWords * fontSize + totalPadding > availableWidth)
            {
                // Solves words × size + padding = width for size. Example: width 500, padding 4 ×
                // 5 = 20, words 60 em gives 8, clamped into [min, requested].
                var shrunkFactor = (availableWidth - totalPadding) / sumLongestWords;
                // Clamping to minFontSize can leave the floors wider than availableWidth; the last
                // branch then scales them down.
                fontSize = Math.Min(requestedFontSize, Math.Max(minFontSize, shrunkFactor));
            }

            var wordFloor = new double[columnCount];
            var textWant = new double[columnCount];
            for (var i = 0; i < columnCount; i++)
            {
                wordFloor[i] = columns[i].LongestWordEm * fontSize + cellPadding;
                // Taking the max keeps want never below floor, so wantSum − floorSum is never
                // negative.
                textWant[i] = Math.Max(wordFloor[i], columns[i].LongestTextEm * fontSize + cellPadding);
            }

            var floorSum = wordFloor.Sum();
            var wantSum = textWant.Sum();

            if (wantSum <= availableWidth + Tolerance)
            {
                return new PrintColumnLayout(fontSize, textWant, FitsWithoutBreaking: true);
            }

            if (floorSum <= availableWidth + Tolerance)
            {
                // Reached only when wantSum exceeds width + Tolerance and floorSum does not, so
                // the divisor is positive; Max(0) covers a floorSum slightly above width within
                // Tolerance.
                var ratio = Math.Max(0, (availableWidth - floorSum) / (wantSum - floorSum));
                var allocated = new double[columnCount];
                for (var i = 0; i < columnCount; i++)
                {
                    // Example: floor 40, want 100, ratio 0.5 gives 70; every column gets the same
                    // share of its own extra want.
                    allocated[i] = wordFloor[i] + (textWant[i] - wordFloor[i]) * ratio;
                }

                return new PrintColumnLayout(fontSize, allocated, FitsWithoutBreaking: true);
            }

            // Scales floors uniformly below each longest word, so words must break and the flag is
            // false.
            var ratioLast = availableWidth / floorSum;
            return new PrintColumnLayout(
                fontSize,
                wordFloor.Select(w => w * ratioLast).ToArray(),
                FitsWithoutBreaking: false);
        }

        /// <summary>
        /// Split <paramref name="text"/> into breakable units: whitespace-separated
        /// words, further split after a hyphen that sits between a letter or
        /// digit and a letter. The hyphen stays with the leading part.
        /// </summary>
        public static string[] SplitWords(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Array.Empty<string>();
            }

            var parts = new List<string>();
            // A null separator array splits on any whitespace; RemoveEmptyEntries drops runs of
            // spaces.
            foreach (var word in text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
            {
                var start = 0;
                // Stops before the last character so a trailing hyphen, and i + 1, never reach
                // past the end; a leading hyphen at index 0 is never a split point.
                for (var i = 1; i < word.Length - 1; i++)
                {
                    // Requiring a letter after the hyphen keeps forms like "5-10" or "A--" whole.
                    if (word[i] == '-' && char.IsLetterOrDigit(word[i - 1]) && char.IsLetter(word[i + 1]))
                    {
                        parts.Add(word.Substring(start, i + 1 - start));
                        start = i + 1;
                    }
                }

                parts.Add(word.Substring(start));
            }

            return parts.ToArray();
        }
    }
}
