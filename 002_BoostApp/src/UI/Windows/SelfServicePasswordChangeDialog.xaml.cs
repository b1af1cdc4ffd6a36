/*
 * Changes the signed-in user's own password. The current password must be non-empty, then the
 * shared new and confirmation checks run, then ChangePasswordAsync is called. Success closes the
 * dialog. Failure shows the server's message, or a generic one, and re-enables the button.
 */
using System.Windows;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>The signed-in user's own password change (Administration - Change Password).</summary>
    public partial class SelfServicePasswordChangeDialog : BrandWindow
    {
        private readonly IAuthenticationService _authService;

        public SelfServicePasswordChangeDialog(IAuthenticationService authService)
        {
            _authService = authService;
            InitializeComponent();
        }

        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the shared checks, so a missing current password is reported first.
            if (CurrentPasswordBox.Password.Length == 0)
            {
                PasswordChangeForm.ShowError(ErrorText, "Enter your current password.");
                return;
            }
            if (PasswordChangeForm.Problem(NewPasswordBox.Password, ConfirmPasswordBox.Password) is { } problem)
            {
                PasswordChangeForm.ShowError(ErrorText, problem);
                return;
            }

            // Disabled while the request runs; re-enabled only on failure, because success closes
            // the dialog.
            ChangeButton.IsEnabled = false;
            var result = await _authService.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password);
            if (result.Success)
            {
                BoostMessageBox.Show("Your password has been changed.", "Password Changed",
                    BoostMessageBoxType.Success, BoostMessageBoxButtons.OK, this);
                DialogResult = true;
                return;
            }
            // Uses the server's message when it is not blank.
            PasswordChangeForm.ShowError(ErrorText, string.IsNullOrWhiteSpace(result.Message) ? "The password could not be changed." : result.Message);
            ChangeButton.IsEnabled = true;
        }
    }
}
