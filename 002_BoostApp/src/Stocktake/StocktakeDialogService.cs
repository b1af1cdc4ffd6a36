/*
 * Implements IStocktakeDialogs by forwarding each call to the static StocktakeDialogs helpers, so
 * callers can depend on the interface instead of the static UI. It keeps no fields. ShowMessage
 * always shows only an OK button, and ConfirmCancelStocktake hands the session name and optional
 * summary to the cancel dialog.
 */
using Boost.App.UI.Windows;
using System;

namespace Boost.App.Stocktake;

/// <summary>
/// Stateless host UI service used by stocktake actions.
/// </summary>
public sealed class StocktakeDialogService : IStocktakeDialogs
{
    public void ShowMessage(
        string message,
        string title,
        BoostMessageBoxType type = BoostMessageBoxType.Information,
        Exception? exception = null)
    {
        StocktakeDialogs.Show(message, title, type, BoostMessageBoxButtons.OK, exception);
    }

    public bool Confirm(
        string message,
        string title,
        BoostMessageBoxType type = BoostMessageBoxType.Question)
    {
        // True only for Yes; No or any other result gives false.
        return StocktakeDialogs.Show(
            message,
            title,
            type,
            BoostMessageBoxButtons.YesNo) == BoostMessageBoxResult.Yes;
    }

    public BoostMessageBoxResult Show(
        string message,
        string title,
        BoostMessageBoxType type,
        BoostMessageBoxButtons buttons)
    {
        return StocktakeDialogs.Show(message, title, type, buttons);
    }

    public bool ConfirmCancelStocktake(
        string sessionName,
        CancelStocktakeSummary? abortSummary = null)
    {
        return StocktakeDialogs.ShowCancelStocktake(sessionName, abortSummary);
    }
}
