/*
 * Dialog that lists the other connections to the ZENLAVO database and lets the user recheck,
 * continue or cancel. The constructor shows the initial result, and a successful recheck redraws
 * the window through the same Apply path. While a recheck is running, the window is disabled and
 * refuses to close. Continue and Cancel set DialogResult to true or false, which closes the dialog
 * when it is shown modally.
 */
using System.Windows;
using System.Windows.Input;

using Boost.App.Core.Logging;
using Boost.App.UI.Windows;

namespace Boost.App.Tools.InventoryMaintenance;

public partial class OtherSessionsWindow : BrandWindow
{
    private const string ListText =
        "These computers and programs are connected to the ZENLAVO database. Inventory maintenance is designed to run when no one is using ZENLAVO.";

    private const string CouldNotCheckText = "Boost could not check whether other users are connected.";

    private const string RecheckFailedText =
        "Boost couldn't refresh the list, so it may be out of date. Try again, or continue anyway.";

    private readonly Func<Task<OtherSessionsResult>> _recheck;
    private bool _isBusy;

    public OtherSessionsWindow(OtherSessionsResult sessions, Func<Task<OtherSessionsResult>> recheck)
    {
        _recheck = recheck ?? throw new ArgumentNullException(nameof(recheck));

        InitializeComponent();
        Apply(sessions);
        Closing += (_, e) =>
        {
            if (_isBusy) e.Cancel = true;
        };
    }

    private void Apply(OtherSessionsResult sessions)
    {
        RecheckErrorText.Visibility = Visibility.Collapsed;

        // When the check itself failed, the grid and recheck button are hidden, leaving only
        // continue or cancel.
        if (!sessions.CouldCheck)
        {
            MessageText.Text = CouldNotCheckText;
            SessionsGrid.Visibility = Visibility.Collapsed;
            RecheckButton.Visibility = Visibility.Collapsed;
            return;
        }

        MessageText.Text = ListText;
        SessionsGrid.ItemsSource = sessions.Sessions;
        SessionsGrid.Visibility = Visibility.Visible;
        RecheckButton.Visibility = Visibility.Visible;
    }

    private async void RecheckButton_Click(object sender, RoutedEventArgs e)
    {
        OtherSessionsResult? result = null;
        _isBusy = true;
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Any exception is logged and leaves result null, which is then handled the same as a
            // failed recheck.
            result = await _recheck();
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not recheck the other ZENLAVO connections", ex);
        }
        Mouse.OverrideCursor = null;
        IsEnabled = true;
        _isBusy = false;

        // A failed recheck keeps the previous list on screen and only shows a warning; Apply hides
        // that warning after the next successful recheck.
        if (result is null)
        {
            RecheckErrorText.Text = RecheckFailedText;
            RecheckErrorText.Visibility = Visibility.Visible;
            return;
        }

        Apply(result);
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
