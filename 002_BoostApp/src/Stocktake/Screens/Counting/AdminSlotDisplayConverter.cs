/*
 * Picks which quantity an admin-count cell shows. The third bound value is the slot number: slot 3
 * takes the first value, any other slot the second, and a non-decimal gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Stocktake.Screens.Counting
{
    public sealed class AdminSlotDisplayConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Length < 3 || values[2] is not int slot)
            {
                return null;
            }

            var source = slot == 3 ? values[0] : values[1];
            return source is decimal qty ? qty : null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
