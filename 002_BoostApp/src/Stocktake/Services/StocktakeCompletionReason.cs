/*
 * Why a stocktake ended: counting finished, review completed, resolutions completed, or aborted.
 */
using Boost.App.Stocktake.Screens.Resolution;

namespace Boost.App.Stocktake.Services
{
    public enum StocktakeCompletionReason
    {
        FinishCounting,
        CompleteReview,
        ResolutionsComplete,
        Aborted
    }
}
