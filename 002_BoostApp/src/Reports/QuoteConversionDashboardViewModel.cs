using System.ComponentModel;
using System.Globalization;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Boost.App.UI.Components.Charts;

namespace Boost.App.Reports;

/// <summary>
/// Quote-conversion dashboard. Builds LiveCharts series from the quote-conversion
/// result sets: a conversion donut, a
/// conversion-by-rep bar with a store-average reference line, and a
/// conversion-by-job-type bar — beside the KPI tiles.
/// </summary>
public class QuoteConversionDashboardViewModel : INotifyPropertyChanged
{
    // Per-rep result sets carry a footer row (SortOrder 0) holding the combined
    // stores-selected average; reps are those with a non-zero sort order.
    private const string StoreAverageLabel = "STORE AVERAGE";
    // Info-tip copy, kept in one place so the bound tips stay consistent.
    public const string DonutInfo =
        "Share of quotes that converted versus did not, across the selected stores and date range. The center shows the overall conversion rate. Toggle to view the split by dollar value instead of quote count.";
    public const string RepConversionInfo =
        "Percentage of each sales rep's quotes that converted. The line marks the combined store average.";
    public const string RepDaysInfo =
        "Average number of days between a quote and its conversion, per rep. Lower is faster. The line marks the combined store average.";
    public const string RepAvgValueInfo =
        "Average dollar value of each rep's converted quotes. The line marks the combined store average.";
    public const string RepGpInfo =
        "Average gross-profit margin on each rep's converted quotes. This measures how profitable the rep's won work is, not how often they win. The line marks the combined store average.";
    public const string JobTypeConversionInfo =
        "Percentage of quotes that converted, grouped by job type, across the selected stores.";
    // Toggles the donut between conversion by QUOTE COUNT and conversion by
    // QUOTE VALUE.
    private bool _showValueSplit;
    public bool ShowValueSplit
    {
        get => _showValueSplit;
        set
        {
            _showValueSplit = value;
            OnChanged(nameof(ShowValueSplit));
            // The derived properties that read the toggle must be raised as well, or the bound
            // donut and its center text would keep showing the previous split.
            OnChanged(nameof(DonutSeries));
            OnChanged(nameof(CenterRateText));
            OnChanged(nameof(CenterRateCaption));
        }
    }

    /// <summary>Active donut — count or value split, per the toggle.</summary>
    public ISeries[] DonutSeries => ShowValueSplit ? DonutValueSeries : DonutCountSeries;
    public ISeries[] DonutCountSeries { get; private set; } = [];
    public ISeries[] DonutValueSeries { get; private set; } = [];

    /// <summary>Center conversion rate shown inside the donut, count or value.</summary>
    public string CenterRateText => ShowValueSplit ? ValueConversionRateText : ConversionRateText;
    public string CenterRateCaption => ShowValueSplit ? "dollars converted" : "conversion rate";
    public string ConversionRateText { get; private set; } = "0.00%";
    public string ValueConversionRateText { get; private set; } = "0.00%";

    // Donut legend figures.
    public int ConvertedCount { get; private set; }
    public int UnconvertedCount { get; private set; }
    public decimal ConvertedValue { get; private set; }
    public decimal UnconvertedValue { get; private set; }
    public string ConvertedValueText { get; private set; } = "$0.00";
    public string UnconvertedValueText { get; private set; } = "$0.00";

    /// <summary>Pixel height for the rep chart, grown with the number of reps.</summary>
    public double RepChartHeight { get; private set; } = 240;

    // Rep conversion series + the store-average reference line.
    public ISeries[] RepConversionSeries { get; private set; } = [];
    public ICartesianAxis[] RepConversionXAxes { get; private set; } = [];
    public ICartesianAxis[] RepConversionYAxes { get; private set; } = [];
    public RectangularSection[] RepConversionSections { get; private set; } = [];
    public string RepAvgLabel { get; private set; } = string.Empty;

    /// <summary>Pixel height for the job-type chart, grown with the job-type count.</summary>
    public double JobTypeChartHeight { get; private set; } = 220;
    public ISeries[] JobTypeConversionSeries { get; private set; } = [];
    public ICartesianAxis[] JobTypeConversionXAxes { get; private set; } = [];
    public ICartesianAxis[] JobTypeConversionYAxes { get; private set; } = [];

    // Per-rep row-bar charts share the same shape as the conversion chart:
    // category axis on Y, value axis on X with a store-average reference line.
    public ISeries[] RepDaysSeries { get; private set; } = [];
    public ICartesianAxis[] RepDaysXAxes { get; private set; } = [];
    public ICartesianAxis[] RepDaysYAxes { get; private set; } = [];
    public RectangularSection[] RepDaysSections { get; private set; } = [];
    public string RepDaysAvgLabel { get; private set; } = string.Empty;

    public ISeries[] RepAvgValueSeries { get; private set; } = [];
    public ICartesianAxis[] RepAvgValueXAxes { get; private set; } = [];
    public ICartesianAxis[] RepAvgValueYAxes { get; private set; } = [];
    public RectangularSection[] RepAvgValueSections { get; private set; } = [];
    public string RepAvgValueAvgLabel { get; private set; } = string.Empty;

    public ISeries[] RepGpSeries { get; private set; } = [];
    public ICartesianAxis[] RepGpXAxes { get; private set; } = [];
    public ICartesianAxis[] RepGpYAxes { get; private set; } = [];
    public RectangularSection[] RepGpSections { get; private set; } = [];
    public string RepGpAvgLabel { get; private set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds the dashboard from raw result rows. <paramref name="storeTotals"/> is
    /// the single combined-selection total row; <paramref name="perRep"/> and
    /// <paramref name="perJobType"/> are the grouped rows.
    /// </summary>
    public static QuoteConversionDashboardViewModel Build(
        IDictionary<string, object?>? storeTotals,
        IReadOnlyList<IDictionary<string, object?>> perRep,
        IReadOnlyList<IDictionary<string, object?>> perJobType)
    {
        // Each builder sets its own properties from its own rows, and the rep builders each
        // re-filter perRep.
        var vm = new QuoteConversionDashboardViewModel();
        vm.BuildDonutAndKpis(storeTotals);
        vm.BuildRepConversion(perRep);
        vm.BuildJobTypeConversion(perJobType);
        vm.BuildRepDays(perRep);
        vm.BuildRepAvgValue(perRep);
        vm.BuildRepGp(perRep);
        return vm;
    }

    // ── Donut + KPI figures ─────────────────────────────────────────────────

    private void BuildDonutAndKpis(IDictionary<string, object?>? t)
    {
        // A null storeTotals row is allowed; every figure below then reads as zero.
        int total = GetInt(t, "TotalQuoteCount");
        int converted = GetInt(t, "ConvertedQuoteCount");
        decimal convertedValue = GetDecimal(t, "ConvertedQuotesValue");
        decimal unconvertedValue = GetDecimal(t, "UnConvertedQuotesValue");
        decimal rate = GetDecimal(t, "ConversionRate");
        decimal valueRate = GetDecimal(t, "ValueConverted");

        ConvertedCount = converted;
        // This is clamped at zero so a converted count above the total can never produce a
        // negative slice.
        UnconvertedCount = Math.Max(0, total - converted);
        ConvertedValueText = convertedValue.ToString("C2", CultureInfo.CurrentCulture);
        UnconvertedValueText = unconvertedValue.ToString("C2", CultureInfo.CurrentCulture);
        ConvertedValue = convertedValue;
        UnconvertedValue = unconvertedValue;

        // The rates arrive as fractions. P2 multiplies by 100, so 0.2534 is shown as "25.34%".
        ConversionRateText = rate.ToString("P2", CultureInfo.CurrentCulture);
        ValueConversionRateText = valueRate.ToString("P2", CultureInfo.CurrentCulture);

        // Count split — converted vs unconverted by quote count.
        DonutCountSeries =
        [
            Slice("Converted", converted, BrandChartTheme.Converted, CountPieTip),
            Slice("Unconverted", UnconvertedCount, BrandChartTheme.Unconverted, CountPieTip),
        ];
        // Value split — converted vs unconverted by quote $.
        DonutValueSeries =
        [
            Slice("Converted $", (double)convertedValue, BrandChartTheme.Converted, CurrencyPieTip),
            Slice("Unconverted $", (double)unconvertedValue, BrandChartTheme.Unconverted, CurrencyPieTip),
        ];
    }

    private static string CountPieTip(ChartPoint p) =>
        p.Coordinate.PrimaryValue.ToString("N0", CultureInfo.CurrentCulture);

    private static string CurrencyPieTip(ChartPoint p) =>
        p.Coordinate.PrimaryValue.ToString("C2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Each slice is a single-value series, so the legend and tooltip show one entry per slice.
    /// </summary>
    private static PieSeries<double> Slice(
        string name, double value, SkiaSharp.SKColor color, Func<ChartPoint, string> tooltip) => new()
    {
        Name = name,
        Values = [value],
        Fill = BrandChartTheme.FillPaint(color),
        // A 60px hole makes the pie read as a donut.
        InnerRadius = 60,
        DataLabelsPaint = null,
        ToolTipLabelFormatter = tooltip,
    };

    // ── Rep conversion ──────────────────────────────────────────────────────

    private void BuildRepConversion(IReadOnlyList<IDictionary<string, object?>> perRep)
    {
        // Reps are sorted ascending by rate. In a row chart the first label sits at the bottom of
        // the Y axis, so the highest rate is drawn at the top. The labels and values arrays come
        // from this one ordered list, so index i in each refers to the same rep.
        var reps = RepsOnly(perRep)
            .OrderBy(r => GetDecimal(r, "ConversionRate"))
            .ToList();

        string[] labels = reps.Select(r => GetString(r, "SalesRep")).ToArray();
        // The rate is scaled to 0–100 here because the axis and tooltip formats add "%" but do not
        // multiply. For example, 0.2534 becomes 25.34 and the tooltip reads "25.34%".
        double[] values = reps.Select(r => (double)(GetDecimal(r, "ConversionRate") * 100m)).ToArray();

        RepConversionSeries = [Bar(values, labels, PercentTip)];
        RepConversionXAxes = [ValueAxis("{0}%")];
        RepConversionYAxes = [CategoryAxis(labels)];
        // Grow the chart so many reps each keep a readable bar.
        RepChartHeight = Math.Max(240, (reps.Count * 30) + 80);

        // Store-average reference line from the footer row, when present.
        var avg = StoreAverage(perRep);
        if (avg is null)
        {
            RepConversionSections = [];
            RepAvgLabel = string.Empty;
            return;
        }
        // The footer rate is a fraction like the rep rows, so it is scaled the same way to sit on
        // the same axis.
        double avgPct = (double)(GetDecimal(avg, "ConversionRate") * 100m);
        RepConversionSections = [AverageLine(avgPct)];
        RepAvgLabel = "Store avg " + PercentTip(avgPct);
    }

    // ── Job-type conversion ─────────────────────────────────────────────────

    private void BuildJobTypeConversion(IReadOnlyList<IDictionary<string, object?>> perJobType)
    {
        // Per-job-type sets carry a footer row (SortOrder 99) — exclude it so the
        // average job type is not plotted as a real bar. Dedupe to one row per name.
        var rows = perJobType
            .Where(r => GetInt(r, "SortOrder") == 0)
            .GroupBy(r => GetString(r, "JobType"))
            .Select(g => g.First())
            .OrderBy(r => GetDecimal(r, "ConversionRate"))
            .ToList();

        string[] labels = rows.Select(r => GetString(r, "JobType")).ToArray();
        double[] values = rows.Select(r => (double)(GetDecimal(r, "ConversionRate") * 100m)).ToArray();

        JobTypeConversionSeries = [Bar(values, labels, PercentTip)];
        JobTypeConversionXAxes = [ValueAxis("{0}%")];
        JobTypeConversionYAxes = [CategoryAxis(labels)];
        // Each job type takes 34px plus 70px, with 220px as the minimum. For example, 5 types give
        // 240px.
        JobTypeChartHeight = Math.Max(220, (rows.Count * 34) + 70);
    }

    // ── Rep days to conversion ──────────────────────────────────────────────

    private void BuildRepDays(IReadOnlyList<IDictionary<string, object?>> perRep)
    {
        // Sorted descending — slowest conversion first.
        var reps = RepsOnly(perRep)
            .OrderByDescending(r => GetInt(r, "AvgDaysToConversion"))
            .ToList();

        string[] labels = reps.Select(r => GetString(r, "SalesRep")).ToArray();
        // Integer-day values so the per-bar tooltips read as "10 days" rather
        // than a decimal like "10.5 days".
        double[] values = reps.Select(r => (double)GetInt(r, "AvgDaysToConversion")).ToArray();

        RepDaysSeries = [Bar(values, labels, v => DaysTip(v))];
        RepDaysXAxes = [ValueAxis("{0}")];
        RepDaysYAxes = [CategoryAxis(labels)];

        var avg = StoreAverage(perRep);
        if (avg is null)
        {
            RepDaysSections = [];
            RepDaysAvgLabel = string.Empty;
            return;
        }
        // The average is rounded the same way as the rep bars, so the line and the bars can be
        // compared directly.
        double avgDays = GetInt(avg, "AvgDaysToConversion");
        RepDaysSections = [AverageLine(avgDays)];
        RepDaysAvgLabel = "Store avg " + DaysTip(avgDays);
    }

    // ── Rep average quote $ ─────────────────────────────────────────────────

    private void BuildRepAvgValue(IReadOnlyList<IDictionary<string, object?>> perRep)
    {
        var reps = RepsOnly(perRep)
            .OrderBy(r => GetDecimal(r, "AvgConvertedValue"))
            .ToList();

        string[] labels = reps.Select(r => GetString(r, "SalesRep")).ToArray();
        double[] values = reps.Select(r => (double)GetDecimal(r, "AvgConvertedValue")).ToArray();

        RepAvgValueSeries = [Bar(values, labels, CurrencyTip)];
        RepAvgValueXAxes = [ValueAxis("{0:C0}")];
        RepAvgValueYAxes = [CategoryAxis(labels)];

        var avg = StoreAverage(perRep);
        if (avg is null)
        {
            RepAvgValueSections = [];
            RepAvgValueAvgLabel = string.Empty;
            return;
        }
        // The average is plotted on the same currency axis as the bars, and C0 formatting shows it
        // without cents.
        double avgValue = (double)GetDecimal(avg, "AvgConvertedValue");
        RepAvgValueSections = [AverageLine(avgValue)];
        RepAvgValueAvgLabel = "Store avg " + CurrencyTip(avgValue);
    }

    // ── Rep converted-quote GP% ─────────────────────────────────────────────

    private void BuildRepGp(IReadOnlyList<IDictionary<string, object?>> perRep)
    {
        var reps = RepsOnly(perRep)
            .OrderBy(r => GetDecimal(r, "ConvertedQuoteGpPerc"))
            .ToList();

        string[] labels = reps.Select(r => GetString(r, "SalesRep")).ToArray();
        // The margin is a fraction, like the conversion rate. For example, 0.315 is plotted as
        // 31.5%.
        double[] values = reps.Select(r => (double)(GetDecimal(r, "ConvertedQuoteGpPerc") * 100m)).ToArray();

        RepGpSeries = [Bar(values, labels, PercentTip)];
        RepGpXAxes = [ValueAxis("{0}%")];
        RepGpYAxes = [CategoryAxis(labels)];

        var avg = StoreAverage(perRep);
        if (avg is null)
        {
            RepGpSections = [];
            RepGpAvgLabel = string.Empty;
            return;
        }
        // The footer margin is scaled the same way as the rep bars so the line falls on the same
        // axis.
        double avgPct = (double)(GetDecimal(avg, "ConvertedQuoteGpPerc") * 100m);
        RepGpSections = [AverageLine(avgPct)];
        RepGpAvgLabel = "Store avg " + PercentTip(avgPct);
    }

    // ── Shared helpers ──────────────────────────────────────────────────────

    /// <summary>Rep rows only — excludes the per-rep result set's store-average footer.</summary>
    private static IEnumerable<IDictionary<string, object?>> RepsOnly(
        IReadOnlyList<IDictionary<string, object?>> perRep) =>
        perRep.Where(r => GetInt(r, "SortOrder") != 0 &&
                          !string.Equals(GetString(r, "SalesRep"), StoreAverageLabel, StringComparison.OrdinalIgnoreCase));

    /// <summary>The per-rep result set's store-average footer row, or null.</summary>
    private static IDictionary<string, object?>? StoreAverage(
        IReadOnlyList<IDictionary<string, object?>> perRep) =>
        perRep.FirstOrDefault(r => string.Equals(GetString(r, "SalesRep"), StoreAverageLabel, StringComparison.OrdinalIgnoreCase));

    private static RowSeries<double> Bar(double[] values, string[] labels, Func<double, string> valueTip) => new()
    {
        Values = values,
        Fill = BrandChartTheme.FillPaint(BrandChartTheme.PaletteAt(1)),
        Stroke = null,
        Rx = 3,
        Ry = 3,
        // Hovering a bar shows its category label + value together (row-bar chart:
        // X holds the value, Y holds the category).
        XToolTipLabelFormatter = point => valueTip(point.Coordinate.PrimaryValue),
        YToolTipLabelFormatter = point => LabelAt(labels, point.Index),
    };

    /// <summary>
    /// This guards against an index outside the labels array and returns an empty label rather than
    /// throwing.
    /// </summary>
    private static string LabelAt(string[] labels, int index) =>
        index >= 0 && index < labels.Length ? labels[index] : string.Empty;

    /// <summary>
    /// This drops trailing zeros, so 25.00 gives "25%" and 25.5 gives "25.5%".
    /// </summary>
    private static string PercentTip(double v) => v.ToString("0.##", CultureInfo.CurrentCulture) + "%";

    private static string CurrencyTip(double v) => v.ToString("C0", CultureInfo.CurrentCulture);

    private static Axis CategoryAxis(string[] labels) => new()
    {
        Labels = labels,
        TextSize = 12,
        MinStep = 1,
        ForceStepToMin = true,
        LabelsPaint = BrandChartTheme.TextSecondaryPaint(),
        SeparatorsPaint = null,
    };

    private static Axis ValueAxis(string labelFormat) => new()
    {
        MinLimit = 0,
        TextSize = 12,
        LabelsPaint = BrandChartTheme.TextSecondaryPaint(),
        SeparatorsPaint = BrandChartTheme.SeparatorPaint(),
        Labeler = value => string.Format(CultureInfo.CurrentCulture, labelFormat, value),
    };

    /// <summary>Vertical reference line at a category/value x position.</summary>
    private static RectangularSection AverageLine(double x) => new()
    {
        Xi = x,
        Xj = x,
        // Draw the reference line on top of the bars so the threshold never reads
        // as "interrupting" a bar that is en route to it.
        ZIndex = 10,
        Stroke = new SolidColorPaint(BrandChartTheme.TextSecondary)
        {
            StrokeThickness = 2,
            PathEffect = new DashEffect([6, 4], 0),
        },
    };

    private static string DaysTip(double v) =>
        v.ToString("0", CultureInfo.CurrentCulture) + (Math.Abs(v - 1.0) < 0.5 ? " day" : " days");

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Missing keys, null values and a null dictionary all give 0. Convert.ToInt32 rounds a decimal
    /// or double to the nearest even integer, so an average of 10.5 days becomes 10 and 11.5
    /// becomes 12.
    /// </summary>
    private static int GetInt(IDictionary<string, object?>? d, string key) =>
        d is not null && d.TryGetValue(key, out var v) && v is not null
            ? Convert.ToInt32(v, CultureInfo.InvariantCulture)
            : 0;

    /// <summary>
    /// Missing keys, null values and a null dictionary all give 0m, so a missing storeTotals row
    /// gives an all-zero donut and "0.00%" rates.
    /// </summary>
    private static decimal GetDecimal(IDictionary<string, object?>? d, string key) =>
        d is not null && d.TryGetValue(key, out var v) && v is not null
            ? Convert.ToDecimal(v, CultureInfo.InvariantCulture)
            : 0m;

    /// <summary>
    /// Missing keys and null values give an empty string, so a nameless rep still gets a bar with a
    /// blank label.
    /// </summary>
    private static string GetString(IDictionary<string, object?>? d, string key) =>
        d is not null && d.TryGetValue(key, out var v) && v is not null ? v.ToString() ?? string.Empty : string.Empty;
}
