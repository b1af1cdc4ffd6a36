using System;
using System.Threading.Tasks;
using Boost.App.Core.Logging;
using Boost.App.Tools.InventoryMaintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The optional inventory-maintenance card's state and behaviour (#103): last-run line, the
/// block (checked when the wizard opens and re-checked after every run), Run disabled while the
/// block text shows, the run gate (permission to run), and the reload-after-run via
/// <see cref="AfterRun"/>.
/// </summary>
public sealed partial class InventoryMaintenanceCardViewModel : ObservableObject
{
    private readonly IInventoryMaintenanceService _service;
    private readonly InventoryMaintenanceRunner _runner;
    private readonly bool _canRun;
    private readonly Func<IInventoryMaintenanceDialogs> _dialogsFactory;
    private int _loadVersion;
    // True until the blocking check completes. The check owns Run's initial
    // enabled state rather than relying on the async load to disable the card.
    private bool _blockCheckPending;

    public InventoryMaintenanceCardViewModel(
        IInventoryMaintenanceService service,
        InventoryMaintenanceRunner runner,
        bool canRun,
        Func<IInventoryMaintenanceDialogs> dialogsFactory)
    {
        _service = service;
        _runner = runner;
        _canRun = canRun;
        _dialogsFactory = dialogsFactory;
        // Starts pending so Run is disabled and the checking text shows before the first LoadAsync
        // completes.
        _blockCheckPending = true;
        _lastRunText = string.Empty;
    }

    [ObservableProperty]
    private string _lastRunText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunEnabled))]
    [NotifyPropertyChangedFor(nameof(BlockText))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private string? _blockReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunEnabled))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunEnabled))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isHostBusy;

    public const string UnknownLastRun = "Last run unknown";

    public const string CheckingBlockText = "Checking for stocktakes in progress...";

    /// <summary>
    /// Only reports checking when the user can run; otherwise the no-permission message stands
    /// alone.
    /// </summary>
    private bool IsCheckingBlock => _canRun && _blockCheckPending;

    public bool CanRun => _canRun;

    public bool ShowNoPermission => !_canRun;

    /// <summary>
    /// Every input here raises RunEnabled and the command's CanExecute when it changes, so the
    /// button tracks all five.
    /// </summary>
    public bool RunEnabled =>
        _canRun && !IsCheckingBlock && BlockReason is null && !IsRunning && !IsHostBusy;

    public string NoPermissionMessage =>
        "You don't have permission to run inventory maintenance. Contact your administrator to " +
        "check whether it should be run before this stocktake.";

    public string? BlockText => IsCheckingBlock ? CheckingBlockText : BlockReason;

    /// <summary>Reloads the data check rows after a successful Run (set by the step view model).</summary>
    public Func<Task>? AfterRun { get; set; }

    public async Task LoadAsync()
    {
        // Each call takes a new version so a slower earlier load cannot overwrite a newer one; the
        // check at the end drops stale results.
        var version = ++_loadVersion;
        SetBlockCheckPending(true);
        string? blockReason = null;
        string lastRun;
        try
        {
            // A failed read only degrades the last-run line; the block check still runs.
            lastRun = InventoryMaintenanceText.LastRun(await _service.GetLastAppliedRunAsync());
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not read the last inventory maintenance run for the stocktake wizard", ex);
            lastRun = UnknownLastRun;
        }

        // Without permission the block is never read, and IsCheckingBlock is already false, so
        // BlockText stays null.
        if (_canRun)
        {
            try
            {
                blockReason = (await _runner.GetBlockAsync()).Reason;
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not check for stocktakes in progress before inventory maintenance", ex);
                // A failed check is treated as a block, so Run stays disabled rather than allowing
                // a run that might overlap a stocktake.
                blockReason = "Boost couldn't confirm that no stocktake is in progress. Try again.";
            }
        }

        // A later LoadAsync started while this one awaited, so its results win and this one leaves
        // the pending flag for it to clear.
        if (version != _loadVersion)
        {
            return;
        }

        LastRunText = lastRun;
        BlockReason = blockReason;
        SetBlockCheckPending(false);
    }

    [RelayCommand(CanExecute = nameof(RunEnabled))]
    private async Task RunAsync()
    {
        IsRunning = true;
        MaintenanceRunResult? result;
        try
        {
            // A thrown run is logged and handled as a null result, so the checks are not reloaded
            // but the block is still re-read.
            result = await _runner.RunAsync(_dialogsFactory());
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not run inventory maintenance from the stocktake wizard", ex);
            result = null;
        }
        finally
        {
            // Keep Run disabled until the block has been re-checked.
            SetBlockCheckPending(true);
            IsRunning = false;
        }

        // An applied or unknown run lets the step view model reload its check rows; the block is
        // re-read and Run re-evaluated either way.
        await Task.WhenAll(
            result?.Status is MaintenanceRunStatus.Applied or MaintenanceRunStatus.Unknown
                ? ReloadChecksAsync()
                : Task.CompletedTask,
            LoadAsync());
    }

    private async Task ReloadChecksAsync()
    {
        try
        {
            if (AfterRun is not null)
            {
                await AfterRun();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not reload the data checks after inventory maintenance", ex);
        }
    }

    /// <summary>
    /// Raised by hand because the pending flag is a plain field with no generated change
    /// notification.
    /// </summary>
    private void SetBlockCheckPending(bool value)
    {
        if (_blockCheckPending == value)
        {
            return;
        }

        _blockCheckPending = value;
        OnPropertyChanged(nameof(BlockText));
        OnPropertyChanged(nameof(RunEnabled));
        RunCommand.NotifyCanExecuteChanged();
    }
}
