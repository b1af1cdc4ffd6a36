/*
 * Gathers an install directory and an optional shortcut folder, which the user can type or pick
 * with a Windows Forms folder dialog, and writes them with the shortcut choice into
 * InstallerConfig when the page is left. The shortcut controls start from the config and are
 * enabled only while the checkbox is ticked. The shortcut path is validated only in that state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Boost.Installer.Interfaces;
using Boost.Installer.Models;
using WinForms = System.Windows.Forms;

namespace Boost.Installer.Pages;

public partial class DirectoryPage : UserControl, IInstallerPage
{
    private readonly InstallerConfig _config;

    public DirectoryPage(InstallerConfig config)
    {
        _config = config;
        InitializeComponent();

        ShortcutPathTextBox.Text = _config.ShortcutLocation;
        // This is set before the handlers below are attached, so the initial value raises no
        // Checked event. The enabled state is therefore applied by the direct call that follows.
        CreateShortcutCheckBox.IsChecked = _config.CreateShortcut;
        UpdateShortcutControlsEnabled();

        PathTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        ShortcutPathTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        CreateShortcutCheckBox.Checked += (_, _) => { UpdateShortcutControlsEnabled(); ValidationChanged?.Invoke(this, EventArgs.Empty); };
        CreateShortcutCheckBox.Unchecked += (_, _) => { UpdateShortcutControlsEnabled(); ValidationChanged?.Invoke(this, EventArgs.Empty); };
    }

    private void UpdateShortcutControlsEnabled()
    {
        var enabled = CreateShortcutCheckBox.IsChecked == true;
        ShortcutPathTextBox.IsEnabled = enabled;
        ShortcutBrowseButton.IsEnabled = enabled;
    }

    public event EventHandler? ValidationChanged;

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select installation directory",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            PathTextBox.Text = dialog.SelectedPath;
        }
    }

    private void ShortcutBrowseButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select shortcut location",
            ShowNewFolderButton = true,
            SelectedPath = ShortcutPathTextBox.Text
        };

        // A cancelled dialog leaves the current text unchanged.
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            ShortcutPathTextBox.Text = dialog.SelectedPath;
        }
    }

    public bool Validate()
    {
        var path = PathTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(path))
            return false;

        // GetFullPath throws for a path it cannot parse, and that case counts as invalid. The
        // folder does not need to exist.
        try
        {
            Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        // With the box unticked, an empty or malformed shortcut path does not block the page.
        if (CreateShortcutCheckBox.IsChecked == true)
        {
            var shortcutPath = ShortcutPathTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(shortcutPath))
                return false;

            try { Path.GetFullPath(shortcutPath); }
            catch { return false; }
        }

        return true;
    }

    public void OnNavigatedTo()
    {
    }

    public void OnNavigatedFrom()
    {
        _config.InstallDirectory = PathTextBox.Text.Trim();
        _config.CreateShortcut = CreateShortcutCheckBox.IsChecked == true;
        // The shortcut path is saved even when no shortcut is wanted.
        _config.ShortcutLocation = ShortcutPathTextBox.Text.Trim();
    }
}
