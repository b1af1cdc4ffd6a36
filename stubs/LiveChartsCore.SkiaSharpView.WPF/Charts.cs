// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart and PieChart (the package is not
// served here). Each control draws its series as a still image with the served in-memory SkiaSharp
// charts, again whenever its data or size changes; it has no pointer interaction, so
// HoveredPointsChanged is never raised.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartImage : Image
{
    private static readonly object Gate = new();
    private static bool _configured;

    protected ChartImage() => SizeChanged += (_, _) => Redraw();

    protected static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ChartImage)d).Redraw();

    protected abstract InMemorySkiaSharpChart Build(int width, int height);

    private void Redraw()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0) return;
        lock (Gate)
        {
            if (!_configured) LiveCharts.Configure(config => config.AddSkiaSharp().AddDefaultMappers());
            _configured = true;
        }

        using var stream = new MemoryStream();
        Build(width, height).SaveImage(stream, SKEncodedImageFormat.Png, 100);
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        Source = image;
    }
}

public class CartesianChart : ChartImage
{
    /// <summary>
    /// In this stub a chart redraws only when Series, XAxes, YAxes or Sections is replaced, or when
    /// its size changes; adding to a collection or changing a value draws nothing new, unlike
    /// LiveCharts, which observes its collections and values.
    /// </summary>
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty SectionsProperty = DependencyProperty.Register(nameof(Sections), typeof(IEnumerable<CoreSection>), typeof(CartesianChart), new PropertyMetadata(null, Changed));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
    public IEnumerable<CoreSection>? Sections { get => (IEnumerable<CoreSection>?)GetValue(SectionsProperty); set => SetValue(SectionsProperty, value); }

    protected override InMemorySkiaSharpChart Build(int width, int height)
    {
        var chart = new SKCartesianChart { Width = width, Height = height, Series = Series ?? [] };
        if (XAxes is not null) chart.XAxes = XAxes;
        if (YAxes is not null) chart.YAxes = YAxes;
        if (Sections is not null) chart.Sections = Sections;
        return chart;
    }
}

public class PieChart : ChartImage
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart), new PropertyMetadata(null, Changed));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }

#pragma warning disable CS0067 // a still image is never hovered
    public event ChartPointHoverHandler? HoveredPointsChanged;
#pragma warning restore CS0067

    protected override InMemorySkiaSharpChart Build(int width, int height) =>
        new SKPieChart { Width = width, Height = height, Series = Series ?? [] };
}
