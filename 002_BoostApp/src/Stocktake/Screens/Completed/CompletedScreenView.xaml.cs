/*
 * Code-behind for the completed screen; it only loads its markup.
 */
namespace Boost.App.Stocktake.Screens.Completed;

using System.Windows.Controls;

public partial class CompletedScreenView : UserControl
{
	public CompletedScreenView()
	{
		InitializeComponent();
	}
}
