/*
 * Modal WPF dialog that collects either Windows or SQL Server credentials, sends them to the
 * maintenance service's GrantAsync and reports the outcome through Result and DialogResult.
 * Picking an auth card or radio shows or hides the username and password fields. Pressing Enter in
 * the password box takes the same path as the Grant button. While an attempt is in flight, _isBusy
 * and the disabled window stop the dialog from closing or starting a second attempt.
 */
using Boost.App.Core.Services;
using Boost.App.UI.Windows;
using System.Windows;
using System.Windows.Input;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Asks for the credentials used to grant the elevated permissions. Called only when the
/// permission check finds a gap, so day-to-day use never prompts.
/// </summary>
public partial class GrantAccessWindow : BrandWindow
{
    private readonly IInventoryMaintenanceService _service;
    private bool _isBusy;

    public GrantAccessWindow(IInventoryMaintenanceService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));

        InitializeComponent();

        Loaded += (_, _) => PasswordBox.Focus();
        // Cancelling the close while busy keeps the window open until the grant call returns and
        // the click handler can finish.
        Closing += (_, e) =>
        {
            if (_isBusy)
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// The grant outcome; valid only when the dialog closes with <see cref="Window.DialogResult"/> true.
    /// </summary>
    public GrantResult? Result { get; private set; }

    private bool UseWindowsAuth => WindowsAuthRadio.IsChecked == true;

    private void SqlAuthCard_Click(object sender, MouseButtonEventArgs e)
    {
        SqlAuthRadio.IsChecked = true;
    }

    private void WindowsAuthCard_Click(object sender, MouseButtonEventArgs e)
    {
        WindowsAuthRadio.IsChecked = true;
    }

    private void AuthRadio_Changed(object sender, RoutedEventArgs e)
    {
        // The Changed event can fire while the XAML is still loading, before CredentialsPanel
        // exists, so it is ignored then.
        if (CredentialsPanel is null)
        {
            return;
        }

        // Windows authentication needs no username or password, so the fields are hidden for it.
        CredentialsPanel.Visibility = UseWindowsAuth ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marked handled so Enter does nothing else; the key event is passed on as the
        // RoutedEventArgs the click handler expects.
        e.Handled = true;
        GrantButton_Click(sender, e);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = false;
    }

    private async void GrantButton_Click(object sender, RoutedEventArgs e)
    {
        // The window is disabled during an attempt, so any request arriving then is dropped.
        if (!IsEnabled)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;

        var useWindows = UseWindowsAuth;

        // Only the username is required; an empty password is passed on as is.
        if (!useWindows && string.IsNullOrWhiteSpace(UserNameTextBox.Text))
        {
            ShowError("Enter the SQL Server username.");
            return;
        }

        var credentials = new AdminCredentials(
            useWindows,
            useWindows ? null : UserNameTextBox.Text.Trim(),
            useWindows ? null : PasswordBox.Password);

        // The busy flag, disabled window and wait cursor are set together here and cleared
        // together once the service call returns or throws.
        _isBusy = true;
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        GrantResult result;
        try
        {
            result = await _service.GrantAsync(credentials);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a failed result, so it reaches the same error display as
            // a failure the service reports.
            result = new GrantResult(false, false, ex.Message);
        }

        Mouse.OverrideCursor = null;
        IsEnabled = true;
        _isBusy = false;

        // The password was only needed for this attempt.
        PasswordBox.Clear();

        // A failed inventory grant keeps the dialog open with the error shown and focus on the
        // control for the next attempt.
        if (!result.InventoryGranted)
        {
            // Let the attempt be tried again.
            if (useWindows)
            {
                GrantButton.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }

            ShowError(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "Boost was unable to obtain permission to correct inventory figures."
                : result.ErrorMessage);
            return;
        }

        // Missing server-state permission only adds a warning; the dialog still closes as a
        // success.
        if (!result.ServerStateGranted)
        {
            // The lack of VIEW SERVER STATE is surfaced for follow-up rather than blocking the run.
            var login = SqlCredentialManager.GetCredentials()?.Username ?? "the Boost SQL login";
            BoostMessageBox.Show(
                $"Boost can now correct inventory figures, but couldn't obtain permission to see who else is connected. Maintenance can still run. Ask your IT administrator to grant VIEW SERVER STATE to {login} so the connection check works in the future.",
                "Partial Access Granted",
                BoostMessageBoxType.Warning,
                owner: this);
        }

        // Result is set before DialogResult because setting DialogResult closes the dialog, and
        // the caller reads Result right after.
        Result = result;
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
