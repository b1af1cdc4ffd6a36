using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Boost.App.UI.Components
{
    /// <summary>
    /// Keeps every grid column at least as wide as its header text, so a column can be narrowed,
    /// hidden and shown again without its heading being cut.
    /// </summary>
    public static class DataGridHeaderMinWidth
    {
        /// <summary>Sort arrow and cell padding beside the header text.</summary>
        private const double HeaderAllowance = 24;

        /// <summary>Applies the rule to every DataGrid when it loads.</summary>
        public static void Register() =>
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => Apply((DataGrid)sender)));

        public static void Apply(DataGrid grid)
        {
            var typeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.SemiBold, grid.FontStretch);
            var pixelsPerDip = VisualTreeHelper.GetDpi(grid).PixelsPerDip;
            foreach (var column in grid.Columns)
            {
                if (column.Header is not string header || header.Length == 0) continue;
                var text = new FormattedText(header, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                    grid.FontSize, Brushes.Black, pixelsPerDip);
                var minimum = Math.Ceiling(text.Width + HeaderAllowance);
                if (column.MinWidth < minimum) column.MinWidth = minimum;
            }
        }
    }

    /// <summary>Draws grid column headers above the cells, so frozen and scrolled cells never paint over them.</summary>
    public static class DataGridHeaderPaintOrder
    {
        public static void Register() =>
            EventManager.RegisterClassHandler(typeof(DataGridColumnHeadersPresenter), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => Panel.SetZIndex((UIElement)sender, 1)));
    }
}
