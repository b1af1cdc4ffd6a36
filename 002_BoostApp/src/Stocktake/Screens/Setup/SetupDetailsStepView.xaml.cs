/*
 * Code-behind that only loads the step's XAML layout.
 */
using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Setup;

public partial class SetupDetailsStepView : UserControl
{
    public SetupDetailsStepView()
    {
        InitializeComponent();
    }
}
