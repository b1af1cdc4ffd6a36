using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace Boost.App.UI.Components.Charts;

/// <summary>
///     Process-wide one-time LiveCharts configuration. Call <see cref="EnsureInitialized"/>
///     before building a chart; repeated calls are safe.
/// </summary>
public static class ChartEngine
{
    private static readonly object Gate = new();
    /// <summary>
    /// The field is volatile so the unlocked fast-path read sees the write made inside the lock.
    /// </summary>
    private static volatile bool _initialized;

    public static void EnsureInitialized()
    {
        if (_initialized) return;

        lock (Gate)
        {
            // This second check stops a thread that waited on the lock from configuring LiveCharts
            // a second time.
            if (_initialized) return;

            LiveCharts.Configure(config => config
                .AddSkiaSharp()
                .AddDefaultMappers());

            _initialized = true;
        }
    }
}
