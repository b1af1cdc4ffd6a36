/*
 * Shows an admin-count control only when the second bound value is true and the first is a count
 * status that AdminCountEligibility accepts. Missing or mistyped values leave it collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Boost.App.Stocktake.Screens.Counting
{
    public sealed class CanAdminCountToVisibilityConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            var status = values.Length > 0 ? values[0] as string : null;
            var eligible = values.Length > 1 && values[1] is bool b && b;
            return eligible && AdminCountEligibility.IsItemEligible(status) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
