using System.Windows;

namespace Boost.Installer;

public partial class App : Application
{
}
