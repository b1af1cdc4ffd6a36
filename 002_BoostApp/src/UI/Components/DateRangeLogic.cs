/*
 * States a typed month entry can be in, from empty to valid.
 */
using System.Text.Json;

namespace Boost.App.UI.Components
{
    public enum MonthEntryStatus
    {
        Empty,

        Incomplete,

        Invalid,

        Future,
        Valid
    }
}
