using Boost.App.Stocktake.Api;
using Boost.App.UI.Windows;

namespace Boost.App.Stocktake;

/// <summary>
/// UI abstraction for stocktake dialogs. The stocktake service and ViewModels depend
/// on this interface rather than on WPF/MaterialDesign dialog classes so the stocktake
/// module can be compiled to WebAssembly, where none of those exist. The WPF window and
/// ViewModels call <see cref="Show"/>/<see cref="Confirm"/> directly (that logic is
/// unchanged from before); the WASM module supplies its own implementation.
/// </summary>
public interface IStocktakeDialogs
{
    /// <summary>
    /// An exception, when given, is passed along with the message.
    /// </summary>
    void ShowMessage(string message, string title, BoostMessageBoxType type = BoostMessageBoxType.Information, Exception? exception = null);

    /// <summary>
    /// Returns true only when the user confirms.
    /// </summary>
    bool Confirm(string message, string title, BoostMessageBoxType type = BoostMessageBoxType.Question);

    /// <summary>
    /// Use this when the dialog needs more buttons than a yes/no confirmation.
    /// </summary>
    BoostMessageBoxResult Show(string message, string title, BoostMessageBoxType type, BoostMessageBoxButtons buttons);

    /// <summary>
    /// The abort summary is optional and, when given, shows what cancelling will affect.
    /// </summary>
    bool ConfirmCancelStocktake(string sessionName, CancelStocktakeSummary? abortSummary = null);
}
