using Boost.App.UI.Windows;
using Boost.App.Stocktake.Dialogs;
using System;
using System.Windows;
using System.Windows.Input;

namespace Boost.App.Stocktake;

/// <summary>
/// Stateless host dialogs for the Stocktake shell, backed by Boost.App.UI's
/// BoostMessageBox engine.
/// </summary>
public static class StocktakeDialogs
{
    /// <summary>
    /// Every message box passes through here so a leftover wait cursor is cleared before the dialog
    /// appears.
    /// </summary>
    public static BoostMessageBoxResult Show(
        string message,
        string title = "Message",
        BoostMessageBoxType messageType = BoostMessageBoxType.Information,
        BoostMessageBoxButtons buttons = BoostMessageBoxButtons.OK,
        Exception? exception = null)
    {
        ResetBeforeShow();
        return BoostMessageBox.Show(message, title, messageType, buttons, null, exception);
    }

    /// <summary>
    /// Returns true only when the dialog closes with DialogResult true; closing it any other way
    /// counts as not cancelling.
    /// </summary>
    public static bool ShowCancelStocktake(string sessionName, CancelStocktakeSummary? abortSummary = null)
    {
        ResetBeforeShow();
        // Resolved owner may be null, in which case the dialog opens without an owner window.
        Window? owner = DialogOwner.Resolve();

        var dialog = new CancelStocktakeDialog(sessionName, abortSummary)
        {
            Owner = owner
        };

        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Setting OverrideCursor to null restores each control's own cursor.
    /// </summary>
    internal static void ResetBeforeShow()
    {
        // Clear any wait cursor still in effect before a dialog is shown.
        Mouse.OverrideCursor = null;
    }
}
