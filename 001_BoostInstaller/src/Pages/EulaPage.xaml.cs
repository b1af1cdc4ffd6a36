/*
 * Shows the licence text from an embedded resource and counts the page as valid only while the
 * accept checkbox is ticked. It writes nothing to InstallerConfig.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Boost.Installer.Interfaces;
using Boost.Installer.Models;

namespace Boost.Installer.Pages;

public partial class EulaPage : UserControl, IInstallerPage
{
    private readonly InstallerConfig _config;

    public EulaPage(InstallerConfig config)
    {
        _config = config;
        InitializeComponent();
        LoadEulaText();

        // Ticking and unticking are the only changes that can alter the result of Validate.
        AcceptCheckBox.Checked += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        AcceptCheckBox.Unchecked += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ValidationChanged;

    private void LoadEulaText()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("Boost.Installer.Resources.EULA.txt");
        
        // A missing resource gives a null stream. A placeholder message is shown instead, and the
        // page can still be accepted.
        if (stream != null)
        {
            using var reader = new StreamReader(stream);
            EulaTextBlock.Text = reader.ReadToEnd();
        }
        else
        {
            EulaTextBlock.Text = "[EULA.txt not found in embedded resources. Run build script to include.]";
        }
    }

    public bool Validate()
    {
        return AcceptCheckBox.IsChecked == true;
    }

    public void OnNavigatedTo()
    {
    }

    public void OnNavigatedFrom()
    {
    }
}
