/*
 * WPF code-behind for the setup screen; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Setup;

public partial class SetupScreenView : UserControl
{
	public SetupScreenView()
	{
		InitializeComponent();
	}
}
