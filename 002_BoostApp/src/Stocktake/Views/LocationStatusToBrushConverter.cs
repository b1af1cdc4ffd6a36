/*
 * Picks the status-dot brush for a location row from its LocationStatusType. The brushes are
 * static and frozen, so every row shares the same instances. Conversion is one-way only.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Boost.App.Stocktake.Views;

/// <summary>
/// Converts a <see cref="LocationStatusType"/> to the matching <see cref="SolidColorBrush"/>
/// for the location row's status dot. Palette matches CountStatusToBrushConverter
/// (Pending=Gray, InProgress=Blue, Completed=Green, CompletedWithVariance=Amber,
/// RecountRequired=Yellow, RequiresAdmin=Red).
/// </summary>
[ValueConversion(typeof(LocationStatusType), typeof(SolidColorBrush))]
public class LocationStatusToBrushConverter : IValueConverter
{
    // Same palette as the count-side converter so the same status renders the same color.
    private static readonly SolidColorBrush GrayBrush = Freeze(new(System.Windows.Media.Color.FromRgb(156, 163, 175)));
    /// <summary>
    /// Each brush is frozen once at type initialization so that the shared instance cannot change.
    /// </summary>
    private static readonly SolidColorBrush BlueBrush = Freeze(new(System.Windows.Media.Color.FromRgb(59, 130, 246)));
    private static readonly SolidColorBrush GreenBrush = Freeze(new(System.Windows.Media.Color.FromRgb(16, 185, 129)));
    private static readonly SolidColorBrush YellowBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 247, 0)));
    private static readonly SolidColorBrush AmberBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 153, 0)));
    private static readonly SolidColorBrush RedBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 36, 68)));

    /// <summary>
    /// Also used as the fallback for any unexpected input.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, or a boxed value of any other type, gives gray. For example, the string
        // "Completed" renders gray, not green.
        if (value is not LocationStatusType status)
        {
            return GrayBrush;
        }

        // A numeric value cast to the enum but not defined in it reaches the discard arm and also
        // renders gray.
        return status switch
        {
            LocationStatusType.Pending => GrayBrush,
            LocationStatusType.InProgress => BlueBrush,
            LocationStatusType.Completed => GreenBrush,
            LocationStatusType.CompletedWithVariance => AmberBrush,
            LocationStatusType.RecountRequired => YellowBrush,
            LocationStatusType.RequiresAdmin => RedBrush,
            _ => GrayBrush,
        };
    }

    /// <summary>
    /// Bindings that use this converter must be one-way, because writing back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("LocationStatusToBrushConverter only supports one-way conversion.");

    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        // A frozen Freezable is read-only and can be used from any thread, which lets one static
        // brush serve every row.
        brush.Freeze();
        return brush;
    }
}
