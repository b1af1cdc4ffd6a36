/*
 * Collects the SQL Server name and authentication mode and lets the user test the connection, and
 * the page counts as valid only after a test with admin access succeeds for the current inputs.
 * Any edit to the server, credentials or auth mode clears that result and raises
 * ValidationChanged. A generation counter discards test results that arrive after such an edit.
 * Leaving the page copies the values into the shared InstallerConfig.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Boost.Installer.Models;
using Boost.Installer.Services;

namespace Boost.Installer.Pages
{
    public partial class SqlServerPage : System.Windows.Controls.UserControl, Interfaces.IInstallerPage
    {
        private readonly InstallerConfig _config;
        /// <summary>
        /// Set to true only by a test that finishes while its inputs are still current.
        /// </summary>
        private bool _testPassed;
        /// <summary>
        /// Incremented by every reset; a test compares the value it captured before awaiting with
        /// the value after.
        /// </summary>
        private int _testGeneration;

        public SqlServerPage(InstallerConfig config)
        {
            _config = config;
            InitializeComponent();

            // Any edit invalidates a previous passing test.
            ServerNameTextBox.TextChanged += (_, _) => ResetTest();
            UsernameTextBox.TextChanged += (_, _) => ResetTest();
            PasswordBox.PasswordChanged += (_, _) => ResetTest();
            // Switching mode shows or hides the credential fields, refreshes the card styling and
            // invalidates the test.
            SqlAuthRadio.Checked += (_, _) =>
            {
                CredentialsPanel.Visibility = Visibility.Visible;
                UpdateCardHighlights();
                ResetTest();
            };
            WindowsAuthRadio.Checked += (_, _) =>
            {
                CredentialsPanel.Visibility = Visibility.Collapsed;
                UpdateCardHighlights();
                ResetTest();
            };

            // Styles the cards to match whichever radio the markup checks initially.
            UpdateCardHighlights();
        }

        public event EventHandler? ValidationChanged;

        private void ResetTest()
        {
            _testPassed = false;
            _testGeneration++;
            TestResultPanel.Visibility = Visibility.Collapsed;
            // Lets the host re-query Validate, which is now false.
            ValidationChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            TestButton.IsEnabled = false;
            TestButton.Content = "Testing...";
            // Example: captured value 3; if the user types during the test the counter becomes 4,
            // and the result is dropped.
            var generation = _testGeneration;

            // Server and username are trimmed; the password is passed exactly as typed.
            var result = await ConnectionTester.TestConnectionAsync(
                ServerNameTextBox.Text.Trim(),
                WindowsAuthRadio.IsChecked == true,
                UsernameTextBox.Text.Trim(),
                PasswordBox.Password);

            // Inputs changed while testing; this result belongs to the old values.
            if (generation != _testGeneration)
            {
                // Only the button is restored; the reset already hid the result panel and cleared
                // _testPassed.
                TestButton.IsEnabled = true;
                TestButton.Content = "Test Connection";
                return;
            }

            // A connection that succeeds without admin access still leaves the page invalid.
            _testPassed = result is not null && result.Success && result.HasAdminAccess;

            // Display result zone
            TestResultText.Text = result.Message;
            TestResultIndicator.Fill = _testPassed
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));

            TestResultPanel.Visibility = Visibility.Visible;

            TestButton.IsEnabled = true;
            TestButton.Content = "Test Connection";
            ValidationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Checking the radio runs its Checked handler; focusing it triggers the glow through the
        /// focus handlers.
        /// </summary>
        private void SqlAuthCard_Click(object sender, MouseButtonEventArgs e)
        {
            SqlAuthRadio.IsChecked = true;
            SqlAuthRadio.Focus();
        }

        private void WindowsAuthCard_Click(object sender, MouseButtonEventArgs e)
        {
            WindowsAuthRadio.IsChecked = true;
            WindowsAuthRadio.Focus();
        }

        private void SqlAuthRadio_GotFocus(object sender, RoutedEventArgs e) => UpdateCardHighlights();
        private void SqlAuthRadio_LostFocus(object sender, RoutedEventArgs e) => UpdateCardHighlights();
        private void WindowsAuthRadio_GotFocus(object sender, RoutedEventArgs e) => UpdateCardHighlights();
        private void WindowsAuthRadio_LostFocus(object sender, RoutedEventArgs e) => UpdateCardHighlights();

        /// <summary>
        /// Border and background follow the checked state, and the glow follows keyboard focus;
        /// brushes are rebuilt on each call.
        /// </summary>
        private void UpdateCardHighlights()
        {
            var primaryBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED));
            var highlightBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0xF3, 0xFF));
            var normalBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0xE7, 0xEB));
            var normalBg = System.Windows.Media.Brushes.White;

            var glow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED),
                BlurRadius = 4,
                ShadowDepth = 0,
                Opacity = 0.3
            };

            // Highlight when selected, apply glow when focused
            SqlAuthCard.BorderBrush = SqlAuthRadio.IsChecked == true ? primaryBrush : normalBorder;
            SqlAuthCard.Background = SqlAuthRadio.IsChecked == true ? highlightBg : normalBg;
            SqlAuthCard.Effect = SqlAuthRadio.IsFocused ? glow : null;

            WindowsAuthCard.BorderBrush = WindowsAuthRadio.IsChecked == true ? primaryBrush : normalBorder;
            WindowsAuthCard.Background = WindowsAuthRadio.IsChecked == true ? highlightBg : normalBg;
            WindowsAuthCard.Effect = WindowsAuthRadio.IsFocused ? glow : null;
        }

        public bool Validate() => _testPassed;

        public void OnNavigatedTo() { }

        public void OnNavigatedFrom()
        {
            _config.SqlServerName = ServerNameTextBox.Text.Trim();
            _config.UseWindowsAuth = WindowsAuthRadio.IsChecked == true;
            // With Windows authentication the stored admin credentials are left as they were, not
            // cleared.
            if (!_config.UseWindowsAuth)
            {
                _config.AdminUsername = UsernameTextBox.Text.Trim();
                _config.AdminPassword = PasswordBox.Password;
            }
        }
    }
}
