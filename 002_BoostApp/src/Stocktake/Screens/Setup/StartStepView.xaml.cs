using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>The "Start Counting" step; its DataContext is the <see cref="StartStepViewModel"/>.</summary>
public partial class StartStepView : UserControl
{
    public StartStepView() => InitializeComponent();
}
