using System.IO;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace Boost.App.UI.Components.Charts;

/// <summary>
///     Produces PNG bytes for a LiveCharts-based chart.
///     Builds a fresh <see cref="SKCartesianChart"/>/<see cref="SKPieChart"/> off-screen per
///     call (same series/axes a CartesianChart would have), applies the brand background, and
///     encodes PNG.
/// </summary>
public static class ChartImageExporter
{
    /// <summary>Cartesian chart → PNG bytes.</summary>
    public static byte[] RenderCartesian(IEnumerable<ISeries> series,
        ICartesianAxis[] xAxes, ICartesianAxis[] yAxes, RectangularSection[] sections,
        int width = 720, int height = 360)
    {
        // Off-screen charts need the SkiaSharp backend and mappers registered before they are
        // built.
        ChartEngine.EnsureInitialized();

        var chart = new SKCartesianChart
        {
            Width = width,
            Height = height,
            Background = BrandChartTheme.Background,
            Series = series,
            XAxes = xAxes,
            YAxes = yAxes,
            Sections = sections
        };

        // A new chart is built for every call, so exports never change an on-screen chart's state.
        return Encode(chart);
    }

    /// <summary>Pie chart → PNG bytes.</summary>
    public static byte[] RenderPie(IEnumerable<ISeries> series, int width, int height)
    {
        ChartEngine.EnsureInitialized();

        var chart = new SKPieChart
        {
            Width = width,
            Height = height,
            Background = BrandChartTheme.Background,
            Series = series,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom,
            LegendTextPaint = BrandChartTheme.TextSecondaryPaint()
        };

        return Encode(chart);
    }

    /// <summary>
    /// The stream is disposed after ToArray copies its bytes out, so the caller owns the array.
    /// </summary>
    private static byte[] Encode(InMemorySkiaSharpChart chart)
    {
        using var stream = new MemoryStream();
        // PNG is a lossless format, so quality 100 is passed only to satisfy the method signature.
        chart.SaveImage(stream, SKEncodedImageFormat.Png, quality: 100);
        return stream.ToArray();
    }
}
