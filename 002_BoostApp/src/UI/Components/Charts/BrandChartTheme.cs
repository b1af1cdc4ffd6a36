using System.Collections.Generic;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Boost.App.UI.Components.Charts;

/// <summary>
///     Brand color tokens for the LiveCharts-based charts: brand violet for conversion accents,
///     sky-blue for comparisons, a categorical palette for multi-series charts, and a neutral
///     grey for non-converted slices.
/// </summary>
public static class BrandChartTheme
{
    /// <summary>Brand violet for the Converted slices.</summary>
    public static readonly SKColor Converted = new(0x7c, 0x3a, 0xed);

    /// <summary>Neutral grey for the Unconverted slice (distinct from the categorical palette).</summary>
    public static readonly SKColor Unconverted = new(0xb3, 0xb3, 0xb3);

    /// <summary>
    /// These text and border tokens share their hex values with the literals in ChartCard.xaml
    /// (#1F2937, #6B7280, #E5E7EB), so a change here needs the matching change there.
    /// </summary>
    public static readonly SKColor TextPrimary = new(0x1f, 0x29, 0x37);
    public static readonly SKColor TextSecondary = new(0x6b, 0x72, 0x80);
    public static readonly SKColor Border = new(0xe5, 0xe7, 0xeb);
    public static readonly SKColor Background = SKColors.White;

    /// <summary>Brand violet leads, sky-blue complements, then status hues.</summary>
    public static readonly IReadOnlyList<SKColor> CategoricalPalette =
    [
        new SKColor(0x7c, 0x3a, 0xed), // brand violet
        new SKColor(0x33, 0x93, 0xdf), // sky-blue
        new SKColor(0x10, 0xb9, 0x81), // emerald
        new SKColor(0xf5, 0x9e, 0x0b), // amber
        new SKColor(0xef, 0x44, 0x44), // red
        new SKColor(0x6d, 0x28, 0xd9)  // violet-dark
    ];

    /// <summary>
    /// One typeface is created when the class first loads and shared by every text paint, so chart
    /// text always renders in Segoe UI.
    /// </summary>
    private static readonly SKTypeface SegoeUi = SKTypeface.FromFamilyName("Segoe UI");

    /// <summary>Palette colour at an arbitrary index, wrapping the list.</summary>
    public static SKColor PaletteAt(int index) => CategoricalPalette[System.Math.Abs(index) % CategoricalPalette.Count];

    /// <summary>
    /// Each call returns a new paint, so separate charts never share one mutable paint object.
    /// </summary>
    public static SolidColorPaint TextPaint() =>
        new(TextPrimary) { SKTypeface = SegoeUi };

    public static SolidColorPaint TextSecondaryPaint() =>
        new(TextSecondary) { SKTypeface = SegoeUi };

    /// <summary>
    /// The 1px stroke in the border colour gives separators the same weight as the card outline in
    /// ChartCard.xaml.
    /// </summary>
    public static SolidColorPaint SeparatorPaint() =>
        new(Border) { StrokeThickness = 1f };

    /// <summary>
    /// This is a plain fill with no typeface or stroke, used for series and slice colours such as
    /// PaletteAt results.
    /// </summary>
    public static SolidColorPaint FillPaint(SKColor color) => new(color);
}
