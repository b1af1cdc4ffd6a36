using System.Globalization;

namespace Boost.App.Core.Services
{
    /// <summary>Dates as exports, prints and report headers show them (day first).</summary>
    public static class ExportDates
    {
        public static string Date(DateTime date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        public static string DateAndTime(DateTime date) => date.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        public static string DateAndShortTime(DateTime date) => date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        public static string DateRange(DateTime from, DateTime to) => $"{Date(from)} - {Date(to)}";
    }

    /// <summary>Dates as they appear in suggested export file names: sortable, with no character a file name refuses.</summary>
    public static class ExportFileNames
    {
        public static string Date(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static string DateRange(DateTime from, DateTime to, string separator = "_") => Date(from) + separator + Date(to);
    }
}
