/*
 * Carries out the maintenance tool's user interaction through modal windows and message boxes,
 * each owned by the window passed in so it stays over that window. The Task-returning methods
 * block on ShowDialog and hand back tasks that have already completed, so awaiting them yields the
 * user's answer at once. Progress is shown through the loading service around work the caller
 * supplies. The save dialog supplies the path the change log is written to.
 */
using Boost.App.Core.Services;
using Boost.App.UI.Windows;
using Microsoft.Win32;
using System.Windows;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Real dialogs for the inventory maintenance tool, shown modally over its window.
/// </summary>
public sealed class InventoryMaintenanceDialogs : IInventoryMaintenanceDialogs
{
    private const string Title = "Inventory Maintenance";

    private readonly Window _owner;
    private readonly ILoadingService _loading;
    private readonly IInventoryMaintenanceService _service;

    public InventoryMaintenanceDialogs(
        Window owner,
        ILoadingService loading,
        IInventoryMaintenanceService service)
    {
        _owner = owner;
        _loading = loading;
        _service = service;
    }

    public void ShowBlocked(string reason)
    {
        BoostMessageBox.Show(reason, Title, BoostMessageBoxType.Warning, owner: _owner);
    }

    public Task<GrantResult?> RequestGrantAsync(MaintenancePermissions current)
    {
        var window = new GrantAccessWindow(_service);
        // Owner is assigned only when one was supplied; otherwise the dialog is unowned.
        if (_owner is not null)
        {
            window.Owner = _owner;
        }

        // Cancelling or closing the window yields null; only a confirmed dialog passes on the
        // window's Result.
        var confirmed = window.ShowDialog() == true;
        return Task.FromResult(confirmed ? window.Result : null);
    }

    public Task<bool> ConfirmOtherSessionsAsync(
        OtherSessionsResult sessions,
        Func<Task<OtherSessionsResult>> recheck)
    {
        var window = new OtherSessionsWindow(sessions, recheck);
        if (_owner is not null)
        {
            window.Owner = _owner;
        }

        // True only when the sessions window closes with a true DialogResult; recheck is handed to
        // it so it can query the sessions again.
        return Task.FromResult(window.ShowDialog() == true);
    }

    public bool ConfirmRun()
    {
        var result = BoostMessageBox.Show(
            "Inventory maintenance will correct small rounding errors in ZENLAVO roll and item inventory figures. Every change is recorded so it can be reviewed and reversed if needed. Make sure no one is using ZENLAVO before beginning.\n\nRun inventory maintenance now?",
            Title,
            BoostMessageBoxType.Question,
            BoostMessageBoxButtons.YesNo,
            _owner);

        // Any answer other than Yes counts as declining.
        return result == BoostMessageBoxResult.Yes;
    }

    public async Task<T> RunWithProgressAsync<T>(string message, Func<Task<T>> work)
    {
        // The loading service may be null, in which case the work runs without an indicator.
        _loading?.ShowLoading(message);
        try
        {
            var result = await work();
            // Reset runs on success and on failure so the indicator is cleared either way; the
            // original exception is rethrown unchanged.
            _loading?.Reset();
            return result;
        }
        catch
        {
            _loading?.Reset();
            throw;
        }
    }

    public void ShowFailure(string message)
    {
        BoostMessageBox.Show(message, Title, BoostMessageBoxType.Warning, owner: _owner);
    }

    public void ShowSummary(MaintenanceRunDetail detail)
    {
        BoostMessageBox.Show(InventoryMaintenanceText.Summary(detail), Title,
            BoostMessageBoxType.Success, owner: _owner);
    }

    public string? PickExportPath(string defaultFileName)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = defaultFileName,
            // The change log defaults to the desktop, where it's easy to find.
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        // Null means the user cancelled the save dialog.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public void ShowExportError(string message)
    {
        BoostMessageBox.Show(
            "The change log couldn't be saved. " + message,
            Title,
            BoostMessageBoxType.Warning,
            owner: _owner);
    }
}
