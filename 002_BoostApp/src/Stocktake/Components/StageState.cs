/*
 * Three positions a stage can show: upcoming, current or completed.
 */
namespace Boost.App.Stocktake.Components
{
    public enum StageState
    {
        Upcoming,
        Current,
        Completed
    }
}
