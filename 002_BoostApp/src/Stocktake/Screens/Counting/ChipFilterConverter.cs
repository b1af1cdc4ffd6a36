/*
 * Binds a chip to an ItemsChipFilter. It is checked when the value's name equals the parameter,
 * checking it parses the parameter back, and unchecking changes nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Stocktake.Screens.Counting
{
    public sealed class ChipFilterConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value?.ToString() == (string?)parameter;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true ? Enum.Parse<ItemsChipFilter>((string)parameter!) : Binding.DoNothing;
    }
}
