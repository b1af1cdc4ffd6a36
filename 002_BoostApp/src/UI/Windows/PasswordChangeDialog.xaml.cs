/*
 * Makes the forced password change after a sign-in that requires one. The new password is checked
 * locally with PasswordChangeForm, then sent with the temporary token from the sign-in. On success
 * the user is told to sign in again and the dialog closes with DialogResult true. On failure an
 * error is shown and the button re-enabled. PasswordChangeForm holds the checks and error display
 * shared with the self-service dialog.
 */
using System.Windows;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>The forced password change after a sign-in that requires one, made with the sign-in's temporary token.</summary>
    public partial class PasswordChangeDialog : BrandWindow
    {
        private readonly IAuthenticationService _authService;
        private readonly string _temporaryToken;

        public PasswordChangeDialog(IAuthenticationService authService, string temporaryToken)
        {
            _authService = authService;
            _temporaryToken = temporaryToken;
            InitializeComponent();
        }

        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty or mismatched new password stops here without calling the server.
            if (PasswordChangeForm.Problem(NewPasswordBox.Password, ConfirmPasswordBox.Password) is { } problem)
            {
                PasswordChangeForm.ShowError(ErrorText, problem);
                return;
            }

            // Re-enabled only on failure, because success closes the dialog.
            ChangeButton.IsEnabled = false;
            if (await _authService.ChangePasswordWithTempTokenAsync(_temporaryToken, NewPasswordBox.Password))
            {
                BoostMessageBox.Show("Your password has been changed. Sign in with your new password.", "Password Changed",
                    BoostMessageBoxType.Success, BoostMessageBoxButtons.OK, this);
                DialogResult = true;
                return;
            }
            // The service reports only success or failure, so one message covers both possible
            // causes.
            PasswordChangeForm.ShowError(ErrorText, "The password could not be changed. It may not meet the password rules, or the change has expired; sign in again.");
            ChangeButton.IsEnabled = true;
        }
    }

    /// <summary>The checks both password dialogs make before asking the server.</summary>
    internal static class PasswordChangeForm
    {
        /// <summary>
        /// Emptiness is checked first, so two empty boxes give "Enter a new password." rather than
        /// a match result. Null means both checks pass; password rules are left to the server.
        /// </summary>
        public static string? Problem(string newPassword, string confirmation) =>
            newPassword.Length == 0 ? "Enter a new password."
            : newPassword != confirmation ? "The new passwords do not match."
            : null;

        public static void ShowError(System.Windows.Controls.TextBlock errorText, string message)
        {
            errorText.Text = message;
            errorText.Visibility = Visibility.Visible;
        }
    }
}
