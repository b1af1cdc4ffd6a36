/*
 * Declares screen navigation for the stocktake shell, with one Show method per screen. It also
 * exposes two flags about background transitions and a Task that callers can await until
 * navigation completes.
 */
using System.Threading.Tasks;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Screens.Setup;
using Boost.App.Stocktake.Services;

namespace Boost.App.Stocktake.Shell
{
    public interface IStocktakeNavigator
    {
        bool CanInterruptForBackgroundTransition { get; }
        bool HasPendingBackgroundTransition { get; }
        Task NavigationCompletion { get; }

        void ShowHome();
        void ShowSetup(CloudStocktakeSession? draftOrTemplate, bool copy);
        void ShowCounting();
        void ShowResolution(bool reviewJustCompleted = false);
        void ShowCompleted(CompletionPipelineResult result, CloudStocktakeSession session);
        void ShowSettings();
    }
}
