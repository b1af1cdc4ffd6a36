/*
 * Pre-fills the saved SQL username and focuses the password box when a username is present. Save
 * trims the username, stores the login through SqlCredentialManager and closes on success.
 * Argument and invalid-operation errors are shown in the window; other exceptions propagate.
 */
using System.Windows;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>Asks for the SQL Server login and saves it, encrypted, through <see cref="SqlCredentialManager"/>.</summary>
    public partial class SqlCreds : BrandWindow
    {
        public SqlCreds()
        {
            InitializeComponent();
            // Empty when no credentials are saved.
            UsernameTextBox.Text = SqlCredentialManager.GetCredentials()?.Username ?? string.Empty;
            Loaded += (_, _) => (UsernameTextBox.Text.Length == 0 ? (UIElement)UsernameTextBox : PasswordBox).Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SqlCredentialManager.SaveCredentials(UsernameTextBox.Text.Trim(), PasswordBox.Password);
                DialogResult = true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // For an ArgumentException, the framework's " (Parameter 'name')" suffix is cut
                // off, leaving the readable text. For an InvalidOperationException, the inner
                // exception's message is appended, or nothing when there is none.
                ErrorText.Text = ex is ArgumentException ? ex.Message.Split(" (Parameter")[0] : "The login could not be saved: " + ex.InnerException?.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }
    }
}
