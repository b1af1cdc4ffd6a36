/*
 * States one completion pipeline stage can be in, including failed and skipped.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Screens.Completed
{
    public enum PipelineStageState
    {
        Pending,
        Running,
        Done,
        Failed,
        Skipped
    }
}
