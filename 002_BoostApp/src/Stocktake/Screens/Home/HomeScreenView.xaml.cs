using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Home;

/// <summary>
/// View for the Stocktake home screen.
/// </summary>
public partial class HomeScreenView : UserControl
{
    /// <summary>
    /// Initializes a new instance of <see cref="HomeScreenView"/>.
    /// </summary>
    public HomeScreenView() => InitializeComponent();
}
