/*
 * WPF converter that yields true only when the bound value is a negative number; values of other
 * types fall back to parsing their text with the binding culture, and conversion runs one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Reports;

/// <summary>
/// Converts numeric values to boolean (true if value is negative).
/// </summary>
[ValueConversion(typeof(object), typeof(bool))]
public class NegativeValueConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return false;

        // Boxed signed numerics are compared directly; unsigned types such as byte or uint fall
        // through to the text parse, which gives false.
        if (value is double dbl) return dbl < 0;
        if (value is float flt) return flt < 0f;
        if (value is decimal dec) return dec < 0m;
        if (value is int integer) return integer < 0;
        if (value is long lng) return lng < 0L;
        if (value is short shrt) return shrt < 0;
        if (value is sbyte sb) return sb < 0;

        // Try parsing the text form
        if (double.TryParse(value.ToString(), NumberStyles.Any, culture, out var result))
            return result < 0;

        // Null-free values whose text is not a number, for example "n/a", end here.
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any binding that writes back through this converter gets this exception.
        throw new NotSupportedException("NegativeValueConverter only supports one-way conversion.");
    }
}
