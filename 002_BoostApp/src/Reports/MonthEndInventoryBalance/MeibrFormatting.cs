using System.Globalization;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// Display formatting for a MEIBR result cell. Dates are shown DD/MM/YY.
/// </summary>
public static class MeibrFormatting
{
    /// <summary>Formats <paramref name="value" /> for display in a column of the given format.</summary>
    public static string Format(object? value, MeibrFormat format)
    {
        if (value is null or DBNull)
        {
            return "";
        }

        switch (format)
        {
            case MeibrFormat.Date:
                // Convert.ToString can return null; FormatDate turns null or blank into an empty
                // string.
                return FormatDate(Convert.ToString(value, CultureInfo.InvariantCulture));
            case MeibrFormat.Number2:
                return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture), "F2");
            case MeibrFormat.Currency2:
                return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture), "N2");
            case MeibrFormat.Currency3:
                return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture), "N3");
            case MeibrFormat.LineNumber4:
                // Convert.ToInt32 rounds a fractional value to even, e.g. 2.5 gives 0002, and
                // throws on non-numeric input.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString("D4", CultureInfo.InvariantCulture);
            default:
                // Unlike the other cases this uses the current culture, so the text follows the
                // user's locale.
                return Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        }
    }

    /// <summary>
    /// YYYYMMDD -> DD/MM/YY. A value that is not a valid date is returned unchanged.
    /// </summary>
    public static string FormatDate(string? yyyymmdd)
    {
        if (string.IsNullOrWhiteSpace(yyyymmdd))
        {
            return "";
        }

        string text = yyyymmdd.Trim();
        return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? parsed.ToString("dd'/'MM'/'yy", CultureInfo.InvariantCulture)
            : text;
    }

    /// <summary>
    /// A money amount to two decimals, grouped.
    /// </summary>
    public static string Money(double value) => Number(value, "N2");

    /// <summary>
    /// An amount formatted the way a column of the given format shows it, with a dollar sign in front
    /// (after any minus sign) when the format is a money format.
    /// </summary>
    public static string FormatTotal(double value, MeibrFormat format)
    {
        string number = Format(value, format);
        return format is MeibrFormat.Currency2 or MeibrFormat.Currency3
            ? number.StartsWith('-') ? "-$" + number[1..] : "$" + number
            : number;
    }

    /// <summary>
    /// A money total with the dollar sign and two decimals.
    /// </summary>
    public static string MoneyTotal(double value) => FormatTotal(value, MeibrFormat.Currency2);

    /// <summary>
    /// Rounds half away from zero to the number of decimals the format names, then formats in the current culture.
    /// </summary>
    /// <remarks>
    /// Adding zero turns a negative zero into a plain zero, so no "-0.00" is shown.
    /// </remarks>
    private static string Number(double value, string format) =>
        (Math.Round(value, format[1] - '0', MidpointRounding.AwayFromZero) + 0).ToString(format, CultureInfo.CurrentCulture);
}
