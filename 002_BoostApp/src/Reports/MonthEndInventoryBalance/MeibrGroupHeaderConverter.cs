using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Reports.MonthEndInventoryBalance
{
    /// <summary>
    /// Maps a row's Group value to its section header for the grid's group header template.
    /// </summary>
    internal sealed class MeibrGroupHeaderConverter : IValueConverter
    {
        private readonly IReadOnlyDictionary<string, string> _headers;

        public MeibrGroupHeaderConverter(IReadOnlyDictionary<string, string> headers) { _headers = headers; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = value as string ?? "";
            // An unknown or null Group falls back to the raw key (an empty string for null), so
            // the header is never left blank.
            return _headers.TryGetValue(key, out var header) ? header : key;
        }
        /// <summary>
        /// The converter is one-way; binding it TwoWay throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
