using System.Globalization;
using System.Windows.Data;
using Boost.App.Core.Services;

namespace Boost.App.UI.Converters;

/// <summary>
/// Shows a UTC timestamp in the user's time zone (TimezoneService), in the format the parameter
/// names or the culture's short date and time.
/// </summary>
public sealed class UtcToLocalDateTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime utc
            ? TimezoneService.ConvertUtcToLocal(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToString(parameter as string ?? "g", culture)
            : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
