using System.Windows;
using System.Windows.Input;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// The base of Boost's windows: a window in the brand chrome (the <c>Brand.Window</c> style of
    /// UI/Themes/Brand.xaml), whose template holds the title bar panel <c>TitleBarGrid</c> with the
    /// minimise, maximise and close buttons.
    /// </summary>
    public class BrandWindow : Window
    {
        public BrandWindow()
        {
            SetResourceReference(StyleProperty, "Brand.Window");
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
                (_, _) =>
                {
                    if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
                    else SystemCommands.MaximizeWindow(this);
                },
                (_, e) => e.CanExecute = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip));
        }
    }
}
