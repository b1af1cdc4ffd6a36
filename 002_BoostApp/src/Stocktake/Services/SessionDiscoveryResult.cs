#nullable enable

namespace Boost.App.Stocktake.Services
{
    /// <summary>
    /// The named-Location session list (v84 section 1). A failed call carries an
    /// empty list with a message - an unreachable API must not look like "no sessions".
    /// </summary>
    public sealed class SessionDiscoveryResult
    {
        public bool Success { get; init; }
        public string? UserMessage { get; init; }
        /// <summary>
        /// It is initialised to an empty list so callers can iterate without a null check, even on
        /// failure.
        /// </summary>
        public List<CloudStocktakeSession> Sessions { get; init; } = new List<CloudStocktakeSession>();
    }
}
