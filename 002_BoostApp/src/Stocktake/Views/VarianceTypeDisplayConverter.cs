using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Stocktake.Views;

/// <summary>
/// Maps a transaction's <c>varianceType</c> DB code (<c>"found"</c>/<c>"variance"</c>) to the label shown in
/// the Documentation tab. <c>"found"</c> is the user-facing term for an inventory surplus ("Found Inv."), a
/// display-only change — the stored code is unchanged. Any other string passes through unchanged;
/// <see langword="null"/> becomes an empty string.
/// </summary>
[ValueConversion(typeof(string), typeof(string))]
public class VarianceTypeDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-string value, and null, becomes an empty string; matching is case-insensitive,
        // so "FOUND" also shows "Found Inv.".
        string? code = value as string;
        return code switch
        {
            not null when string.Equals(code, "found", StringComparison.OrdinalIgnoreCase) => "Found Inv.",
            not null when string.Equals(code, "variance", StringComparison.OrdinalIgnoreCase) => "Variance",
            not null => code,
            _ => string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("VarianceTypeDisplayConverter only supports one-way conversion.");
}
