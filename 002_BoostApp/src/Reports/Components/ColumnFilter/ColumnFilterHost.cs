/*
 * Attached property that lets a DataGrid carry a ColumnFilterCoordinator, which defaults to null
 * and is read and written through the typed GetCoordinator and SetCoordinator accessors.
 */
using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Reports.Components.ColumnFilter;

public static class ColumnFilterHost
{
    public static readonly DependencyProperty CoordinatorProperty =
        DependencyProperty.RegisterAttached(
            "Coordinator",
            typeof(ColumnFilterCoordinator),
            typeof(ColumnFilterHost),
            new PropertyMetadata(null));

    public static void SetCoordinator(DataGrid grid, ColumnFilterCoordinator? value) => grid.SetValue(CoordinatorProperty, value);
    public static ColumnFilterCoordinator? GetCoordinator(DataGrid grid) => (ColumnFilterCoordinator?)grid.GetValue(CoordinatorProperty);
}
