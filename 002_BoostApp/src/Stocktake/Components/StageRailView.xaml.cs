using System.Windows.Controls;

namespace Boost.App.Stocktake.Components;

/// <summary>
/// The shared stage-rail band.
/// </summary>
public partial class StageRailView : UserControl
{
    /// <summary>
    /// The band defines no elements of its own, so this only loads the empty markup.
    /// </summary>
    public StageRailView() => InitializeComponent();
}
