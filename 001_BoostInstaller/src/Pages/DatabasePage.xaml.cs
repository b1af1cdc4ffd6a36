/*
 * Collects two database names and a password typed twice, checks them, and writes the names and
 * the password into the shared InstallerConfig when the page is left. Each password has a masked
 * PasswordBox and a plain TextBox twin. A flag for each pair tells Validate and OnNavigatedFrom
 * which control holds the current value, and the toggle handlers copy the value across so both
 * controls in a pair stay in step. Every edit to any of the six inputs raises ValidationChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Boost.Installer.Interfaces;
using Boost.Installer.Models;

namespace Boost.Installer.Pages;

public partial class DatabasePage : UserControl, IInstallerPage
{
    private readonly InstallerConfig _config;
    /// <summary>
    /// Each flag is true while its plain TextBox is shown and its PasswordBox is collapsed. Both
    /// start false, so the masked boxes hold the values first.
    /// </summary>
    private bool _confirmPasswordVisible;
    private bool _passwordVisible;

    public DatabasePage(InstallerConfig config)
    {
        _config = config;
        InitializeComponent();

        ZenlavoDbTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        BoostDbSuffixTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        PasswordBox.PasswordChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        ConfirmPasswordBox.PasswordChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        // The plain twins are subscribed too, because while one is visible it is the control the
        // user types into.
        PasswordTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
        ConfirmPasswordTextBox.TextChanged += (_, _) => ValidationChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ValidationChanged;

    public void OnNavigatedTo()
    {
        // Shows the login name already held in the config. This page never edits it.
        LoginNameText.Text = _config.BoostLoginName;
    }

    public bool Validate()
    {
        if (string.IsNullOrWhiteSpace(ZenlavoDbTextBox.Text))
            return false;

        if (string.IsNullOrWhiteSpace(BoostDbSuffixTextBox.Text))
            return false;

        var password = _passwordVisible ? PasswordTextBox.Text : PasswordBox.Password;
        var confirmPassword = _confirmPasswordVisible ? ConfirmPasswordTextBox.Text : ConfirmPasswordBox.Password;

        // A whitespace-only password fails, but one with leading or trailing spaces passes and is
        // kept untrimmed.
        if (string.IsNullOrWhiteSpace(password))
            return false;

        // Both must match
        return password == confirmPassword;
    }

    public void OnNavigatedFrom()
    {
        _config.ZenlavoDbName = ZenlavoDbTextBox.Text.Trim();
        _config.BoostDbSuffix = BoostDbSuffixTextBox.Text.Trim();
        // Only the first password is stored, and unlike the names it is not trimmed. The
        // confirmation value is used only for the match in Validate.
        _config.BoostLoginPassword = _passwordVisible ? PasswordTextBox.Text : PasswordBox.Password;
    }

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;

        if (_passwordVisible)
        {
            // Show plain text, hide password box
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
            TogglePasswordButton.Content = "Hide";
        }
        else
        {
            // Show password box, hide plain text
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            TogglePasswordButton.Content = "Show";
        }
    }

    private void ToggleConfirmPassword_Click(object sender, RoutedEventArgs e)
    {
        _confirmPasswordVisible = !_confirmPasswordVisible;

        if (_confirmPasswordVisible)
        {
            // Show plain text, hide password box
            ConfirmPasswordTextBox.Text = ConfirmPasswordBox.Password;
            ConfirmPasswordBox.Visibility = Visibility.Collapsed;
            ConfirmPasswordTextBox.Visibility = Visibility.Visible;
            ToggleConfirmPasswordButton.Content = "Hide";
        }
        else
        {
            // Show password box, hide plain text
            ConfirmPasswordBox.Password = ConfirmPasswordTextBox.Text;
            ConfirmPasswordBox.Visibility = Visibility.Visible;
            ConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
            ToggleConfirmPasswordButton.Content = "Show";
        }
    }
}
