/*
 * Takes a deployment name and a company name, shows the SQL login name derived from the deployment
 * name as it is typed, and copies both trimmed values into InstallerConfig when the page is left.
 * Input filters keep the name to letters, digits and underscores, and Validate checks the same
 * rule again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Boost.Installer.Interfaces;
using Boost.Installer.Models;

namespace Boost.Installer.Pages;

public partial class DeploymentPage : UserControl, IInstallerPage
{
    private readonly InstallerConfig _config;

    public DeploymentPage(InstallerConfig config)
    {
        _config = config;
        InitializeComponent();

        DeploymentNameTextBox.TextChanged += (_, _) =>
        {
            UpdateDerivedValues();
            ValidationChanged?.Invoke(this, EventArgs.Empty);
        };
        CompanyNameTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);

        // Block invalid characters at input time
        DeploymentNameTextBox.PreviewTextInput += (_, e) =>
        {
            foreach (char c in e.Text)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    // Rejects the whole input chunk if any one character is outside the allowed
                    // set, not just that character.
                    e.Handled = true;
                    return;
                }
            }
        };

        DataObject.AddPastingHandler(DeploymentNameTextBox, (_, e) =>
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string))!;
                // A paste with any disallowed character is cancelled entirely rather than
                // filtered. Data without a string format is let through unchecked.
                if (!text.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    e.CancelCommand();
            }
        });
    }

    public event EventHandler? ValidationChanged;

    public bool Validate()
    {
        var name = DeploymentNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
            return false;

        // Must be alphanumeric + underscore only
        if (!name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            return false;

        return !string.IsNullOrWhiteSpace(CompanyNameTextBox.Text);
    }

    public void OnNavigatedTo()
    {
    }

    public void OnNavigatedFrom()
    {
        _config.DeploymentName = DeploymentNameTextBox.Text.Trim();
        _config.CompanyName = CompanyNameTextBox.Text.Trim();
    }

    private void UpdateDerivedValues()
    {
        var name = DeploymentNameTextBox.Text.Trim();
        // For example, " Acme_01 " gives BOOST_Acme_01, and an empty name leaves just the prefix.
        SqlLoginText.Text = string.IsNullOrEmpty(name) ? "BOOST_" : $"BOOST_{name}";
    }
}
