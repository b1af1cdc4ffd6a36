/*
 * Code-behind for the counting screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Counting
{
    public partial class CountingScreenView : UserControl
    {
        public CountingScreenView() => InitializeComponent();
    }
}
