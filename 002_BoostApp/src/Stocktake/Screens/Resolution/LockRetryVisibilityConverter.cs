using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Boost.App.Stocktake.Screens.Resolution;

public sealed class LockRetryVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not a ResolutionLockState hides the control. It is shown only in the
        // states whose message offers Try Again: a failed check, a lost hold and a hold on another
        // computer.
        var show = value is ResolutionLockState state &&
                   (state == ResolutionLockState.Error ||
                    state == ResolutionLockState.Lost ||
                    state == ResolutionLockState.HeldElsewhere);

        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This is a one-way binding, so there is no conversion from Visibility back to a lock state.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
