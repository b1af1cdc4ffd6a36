/*
 * Signs the user in. It checks the fields, calls LoginAsync, then saves or clears the remembered
 * email. A user who must change their password leaves with the flag and token set, and the caller
 * handles the change. Otherwise the installation binding is checked: an unbound installation is
 * bound to the user's organisation, and a user of another organisation is logged out and shown an
 * error. Success closes the window through DialogResult.
 */
using System.Windows;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Signs the user in. The first successful sign-in binds this installation to the user's
    /// organisation; after that only users of that organisation may sign in here. A user whose
    /// password must change leaves with <see cref="RequiresPasswordChange"/> and the temporary token.
    /// </summary>
    public partial class LoginWindow : BrandWindow
    {
        private const string SettingsName = "Login";
        private const string EmailKey = "Email";

        private readonly IAuthenticationService _authService;
        private readonly UserSettingsManager _settings;
        private readonly IInstallationBindingService _binding;

        public LoginWindow(IAuthenticationService authService, UserSettingsManager settings, IInstallationBindingService binding)
        {
            _authService = authService;
            _settings = settings;
            _binding = binding;
            InitializeComponent();

            // Empty when no email was saved. Both the checkbox and the first focused field follow
            // from whether an email was remembered.
            var email = UserSettingsManager.GetValue(_settings.LoadWindowSettings(SettingsName), EmailKey, string.Empty);
            EmailTextBox.Text = email;
            RememberEmailCheckBox.IsChecked = email.Length > 0;
            // Focus is set once the window has loaded: the password box when the email is already
            // filled in, else the email box.
            Loaded += (_, _) => (email.Length == 0 ? (UIElement)EmailTextBox : PasswordBox).Focus();
        }

        public bool RequiresPasswordChange { get; private set; }

        public string TemporaryToken { get; private set; } = string.Empty;

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text.Trim();
            // The email is trimmed; the password is checked and sent as typed.
            if (email.Length == 0 || PasswordBox.Password.Length == 0)
            {
                ShowError("Enter your email and password.");
                return;
            }

            // Disabled during the request. The finally block re-enables it on every path.
            LoginButton.IsEnabled = false;
            try
            {
                var response = await _authService.LoginAsync(email, PasswordBox.Password);
                if (!response.Success)
                {
                    ShowError(MessageFor(response));
                    return;
                }

                // Saved after every successful sign-in, before the password-change and binding
                // checks. With the box unchecked, an empty string is stored, which forgets the
                // email.
                _settings.SaveWindowSettings(SettingsName, new Dictionary<string, object?>
                {
                    [EmailKey] = RememberEmailCheckBox.IsChecked == true ? email : string.Empty,
                });

                // The binding check is skipped here, and the caller continues with the temporary
                // token.
                if (response.RequiresPasswordChange)
                {
                    RequiresPasswordChange = true;
                    TemporaryToken = response.TemporaryToken;
                    DialogResult = true;
                    return;
                }

                var organization = _authService.CurrentOrganization!;
                if (!_binding.IsProvisioned)
                {
                    // The first full sign-in binds this installation to the user's organisation.
                    await _binding.ProvisionAsync(organization.Id, organization.Name);
                }
                else if (!_binding.IsOrgMatch(organization.Id))
                {
                    // Logs the user out so no session of another organisation stays open on this
                    // installation.
                    await _authService.LogoutAsync();
                    ShowError($"This Boost installation belongs to {_binding.BoundOrgName}. Sign in with an account of that organisation.");
                    return;
                }

                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Exceptions from sign-in, binding or logout are shown in the window instead of
                // closing it.
                ShowError("Sign-in failed: " + ex.Message);
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private static string MessageFor(LoginResponse response)
        {
            // A server message takes priority over the error-code texts. Unknown codes fall back
            // to ErrorMessage, or "Sign-in failed." when that is blank.
            if (!string.IsNullOrWhiteSpace(response.UserMessage)) return response.UserMessage;
            return response.ErrorCode switch
            {
                AuthErrorCodes.InvalidCredentials => "The email or password is incorrect.",
                AuthErrorCodes.UserDisabled => "This account has been disabled. Contact your administrator.",
                AuthErrorCodes.OrganizationInactive => "Your organisation's Boost subscription is not active.",
                AuthErrorCodes.PasswordExpired => "Your password has expired. Contact your administrator to reset it.",
                AuthErrorCodes.ConcurrentLimitReached => "Your organisation has reached its limit of signed-in users. Try again later.",
                AuthErrorCodes.NetworkError or AuthErrorCodes.ServiceUnavailable => "The sign-in service could not be reached. Check your network connection and try again.",
                _ => string.IsNullOrWhiteSpace(response.ErrorMessage) ? "Sign-in failed." : response.ErrorMessage,
            };
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
