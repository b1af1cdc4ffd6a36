using System.Windows.Controls;

namespace Boost.App.Stocktake.Screens.Settings;

/// <summary>The stocktake Settings screen; its DataContext is the <see cref="SettingsScreenViewModel"/>.</summary>
public partial class SettingsScreenView : UserControl
{
    public SettingsScreenView() => InitializeComponent();
}
