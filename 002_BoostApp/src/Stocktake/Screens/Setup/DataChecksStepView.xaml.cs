/*
 * Wraps the three check grids in layout coordinators, each with its own settings key, while the
 * view is loaded. The constructor attaches them, Unloaded disposes and forgets them, and each
 * later Loaded attaches new ones.
 */
using System.Windows;
using System.Windows.Controls;
using Boost.App.UI.Components;

namespace Boost.App.Stocktake.Screens.Setup;

public partial class DataChecksStepView : UserControl
{
    private readonly List<DataGridLayoutCoordinator> _layoutCoordinators = [];

    public DataChecksStepView()
    {
        InitializeComponent();
        AttachLayout();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// On the first Loaded the constructor's coordinators are still in the list, so the guard makes
    /// this a no-op.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => AttachLayout();

    private void AttachLayout()
    {
        // Attached once; Unloaded detaches the coordinators and the next Loaded attaches them again.
        if (_layoutCoordinators.Count > 0) return;

        _layoutCoordinators.Add(DataGridLayoutCoordinator.Attach(UncostedGrid,
            new GridLayoutOptions { SettingsKey = "StocktakeSetupUncostedGrid" }));
        _layoutCoordinators.Add(DataGridLayoutCoordinator.Attach(InvalidLocationsGrid,
            new GridLayoutOptions { SettingsKey = "StocktakeSetupInvalidLocationsGrid" }));
        _layoutCoordinators.Add(DataGridLayoutCoordinator.Attach(FinalReviewGrid,
            new GridLayoutOptions { SettingsKey = "StocktakeSetupFinalReviewGrid" }));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        foreach (var coordinator in _layoutCoordinators) coordinator.Dispose();
        // Emptying the list reopens the count guard so the next Loaded attaches fresh
        // coordinators.
        _layoutCoordinators.Clear();
    }
}
