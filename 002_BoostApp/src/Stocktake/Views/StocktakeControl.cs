/*
 * Hosts the stocktake shell view inside this control and forwards the loading service, the
 * leave-blocked reason, initialization and disposal to the shell view model. The view model
 * becomes the shell view's DataContext before the view is placed in ShellHost.
 * InitializeControlAsync awaits the view model's own initialization.
 */
using System.Windows;
using System.Windows.Controls;
using Boost.App.Core.Services;
using Boost.App.Reports;
using Boost.App.Stocktake.Shell;

namespace Boost.App.Stocktake.Views;

/// <summary>
/// Thin WPF host used by the main Stocktake shell.
/// Owns the lifetime of the default UserShell-embedded instance.
/// </summary>
public sealed partial class StocktakeControl : UserControl, IReportControl, IDisposable
{
    private readonly StocktakeShellView _shellView;
    private readonly StocktakeShellViewModel _shellViewModel;
    private bool _disposed;

    public StocktakeControl(StocktakeShellView shellView, StocktakeShellViewModel shellViewModel)
    {
        _shellView = shellView;
        _shellViewModel = shellViewModel;

        // Set before the view is hosted, so its bindings resolve against the view model once it
        // appears.
        _shellView.DataContext = _shellViewModel;
        InitializeComponent();
        ShellHost.Content = _shellView;
    }

    public void SetGlobalLoadingService(ILoadingService globalLoadingService)
    {
        _shellViewModel.SetLoadingService(globalLoadingService);
    }

    /// <summary>
    /// Read straight from the view model on each access; nothing is cached here.
    /// </summary>
    public string? LeaveBlockedReason => _shellViewModel.LeaveBlockedReason;

    public async System.Threading.Tasks.Task InitializeControlAsync()
    {
        await _shellViewModel.InitializeAsync();
    }

    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        // The flag is set before disposing, so a second Dispose call returns early. Only the view
        // model is disposed here.
        this._disposed = true;
        _shellViewModel.Dispose();
    }
}
