using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Boost.App.Stocktake.Views;

/// <summary>
/// Converts a cloud count <c>status</c> API string into the per-row status-dot brush.
/// </summary>
/// <remarks>
/// <para>
/// Maps the API string through <see cref="CountStatusMapper.FromApiString"/> onto a
/// <see cref="CountStatusType"/> value, then to a brush:
/// </para>
/// <list type="bullet">
/// <item><description><b>Gray</b> — <c>Pending</c> (Not Started)</description></item>
/// <item><description><b>Blue</b> — <c>InProgress</c> (In Progress)</description></item>
/// <item><description><b>Teal</b> — <c>Counted</c> (Submitted)</description></item>
/// <item><description><b>Yellow</b> — <c>Recount</c> (Recount)</description></item>
/// <item><description><b>Green</b> — <c>MatchesExpectedQty</c> / <c>Reconciled</c> (Match)</description></item>
/// <item><description><b>Amber</b> — <c>Variance</c> (Variance)</description></item>
/// <item><description><b>Red</b> — <c>RequiresAdmin</c> (Flagged)</description></item>
/// </list>
/// <para>
/// Any other value, and any non-string input, renders gray.
/// </para>
/// </remarks>
[ValueConversion(typeof(string), typeof(SolidColorBrush))]
public class CountStatusToBrushConverter : IValueConverter
{
    // Same palette as LocationStatusToBrushConverter so the same status renders the same color.
    private static readonly SolidColorBrush GrayBrush = Freeze(new(System.Windows.Media.Color.FromRgb(156, 163, 175)));
    /// <summary>
    /// These brushes are shared statics across every bound row; frozen brushes cannot be modified
    /// and may be used from any thread.
    /// </summary>
    private static readonly SolidColorBrush BlueBrush = Freeze(new(System.Windows.Media.Color.FromRgb(59, 130, 246)));
    private static readonly SolidColorBrush TealBrush = Freeze(new(System.Windows.Media.Color.FromRgb(20, 184, 166)));
    private static readonly SolidColorBrush GreenBrush = Freeze(new(System.Windows.Media.Color.FromRgb(16, 185, 129)));
    private static readonly SolidColorBrush YellowBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 247, 0)));
    private static readonly SolidColorBrush AmberBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 153, 0)));
    private static readonly SolidColorBrush RedBrush = Freeze(new(System.Windows.Media.Color.FromRgb(255, 36, 68)));

    /// <summary>
    /// Non-string input such as null or an unset binding falls back to gray, the same as an
    /// unrecognised status.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string status)
        {
            return GrayBrush;
        }

        // Turning the raw string into an enum is left to CountStatusMapper; any value that does
        // not match an arm below shows gray.
        CountStatusType type = CountStatusMapper.FromApiString(status);
        return type switch
        {
            CountStatusType.Pending => GrayBrush,
            CountStatusType.InProgress => BlueBrush,
            CountStatusType.Counted => TealBrush,
            CountStatusType.Recount => YellowBrush,
            CountStatusType.MatchesExpectedQty => GreenBrush,
            CountStatusType.Variance => AmberBrush,
            CountStatusType.RequiresAdmin => RedBrush,

            // Reconciled uses the same green as the primary Match dot.
            CountStatusType.Reconciled => GreenBrush,

            _ => GrayBrush
        };
    }

    /// <summary>
    /// The dot is display-only, so a two-way binding on this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("CountStatusToBrushConverter only supports one-way conversion.");

    /// <summary>
    /// Freezes before returning, so the static field never holds an unfrozen brush.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
