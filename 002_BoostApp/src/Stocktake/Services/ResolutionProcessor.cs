/*
 * Declares batch processing of resolution rows for a cloud session. The caller passes the rows as
 * an ordered list, the candidates as an unordered collection, a progress sink for done and total
 * counts, and an interaction. The interaction returns the user's yes or no for a row with an
 * unverified attempt. The result is a ResolutionBatchResult.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Boost.App.Stocktake.Dialogs;
using Boost.App.Stocktake.Screens.Resolution;

namespace Boost.App.Stocktake.Services
{
    public interface IResolutionProcessor
    {
        /// <param name="cloudSessionId">Possibly-empty cloud session id captured by the caller.</param>
        Task<ResolutionBatchResult> ProcessAsync(string cloudSessionId,
            IReadOnlyList<ResolutionRowViewModel> rows,
            IReadOnlyCollection<ResolutionRowViewModel> candidates,
            IResolutionInteraction interaction, IProgress<(int done, int total)> progress);
    }

    public interface IResolutionInteraction
    {
        /// <summary>Returns the user's confirmation.</summary>
        Task<bool> ConfirmUnverifiedAsync(ResolutionRowViewModel row, UnverifiedAttemptInfo info);
    }
}
