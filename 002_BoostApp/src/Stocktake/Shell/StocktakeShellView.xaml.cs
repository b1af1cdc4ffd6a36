using System.Windows.Controls;

namespace Boost.App.Stocktake.Shell;

/// <summary>The stocktake shell's view; its DataContext is the <see cref="StocktakeShellViewModel"/>.</summary>
public partial class StocktakeShellView : UserControl
{
    public StocktakeShellView() => InitializeComponent();
}
