/*
 * Keeps a persisted column layout on the locations grid and mirrors the grid's selection into the
 * view model. The layout coordinator is attached in the constructor and again on each Loaded, and
 * disposed on Unloaded, so a control that leaves and re-enters the visual tree gets a fresh one.
 */
using System.Windows.Controls;
using Boost.App.Stocktake.Data;
using Boost.App.UI.Components;

namespace Boost.App.Stocktake.Screens.Counting;

public partial class LocationsView : UserControl
{
    private DataGridLayoutCoordinator? _layoutCoordinator;

    public LocationsView()
    {
        InitializeComponent();
        AttachLayout();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        => AttachLayout();

    private void AttachLayout()
    {
        // The constructor and every Loaded both call here, so this keeps a single coordinator per
        // load cycle.
        if (_layoutCoordinator is not null)
        {
            return;
        }

        _layoutCoordinator = DataGridLayoutCoordinator.Attach(
            LocationsGrid,
            new GridLayoutOptions
            {
                SettingsKey = "Stocktake/Locations",
                LayoutVersion = 2, // Bump to invalidate layouts created before the current template.
                EnableColumnChips = false,
            });
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        _layoutCoordinator?.Dispose();
        // Nulling the field lets the next Loaded attach again.
        _layoutCoordinator = null;
    }

    private void LocationsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not LocationsViewModel vm)
        {
            return;
        }

        // Rebuilt from scratch on each change so the view model holds exactly the grid's
        // LocationRow selection; other item types are skipped.
        vm.SelectedLocations.Clear();
        foreach (var item in LocationsGrid.SelectedItems)
        {
            if (item is LocationRow row)
            {
                vm.SelectedLocations.Add(row);
            }
        }
    }
}
