/*
 * Event data carrying a cloud stocktake session, which must be set during initialization.
 */
namespace Boost.App.Stocktake.Shell;

public sealed class CompletionPipelineStartedEventArgs : EventArgs
{
    public required CloudStocktakeSession Session { get; init; }
}
