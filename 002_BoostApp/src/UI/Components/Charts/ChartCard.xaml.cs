using System.Windows;
using System.Windows.Controls;

namespace Boost.App.UI.Components.Charts;

/// <summary>
///     Titled card shell that hosts a chart visual in its <see cref="ChartContent"/> slot.
///     The chart content is any UIElement; <see cref="HeaderContent"/> fills the top-right
///     header slot; <see cref="InfoText"/> drives the info popup.
/// </summary>
public partial class ChartCard : UserControl
{
    /// <summary>
    /// Title and InfoText default to empty strings, so the header and popup bindings never receive
    /// null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ChartCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty InfoTextProperty =
        DependencyProperty.Register(nameof(InfoText), typeof(string), typeof(ChartCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ChartContentProperty =
        DependencyProperty.Register(nameof(ChartContent), typeof(object), typeof(ChartCard),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderContentProperty =
        DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(ChartCard),
            new PropertyMetadata(null));

    /// <summary>
    /// The XAML binds through ElementName=ChartCardRoot, so these properties work without setting
    /// DataContext.
    /// </summary>
    public ChartCard()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string InfoText
    {
        get => (string)GetValue(InfoTextProperty);
        set => SetValue(InfoTextProperty, value);
    }

    /// <summary>
    /// This is typed as object so any visual, such as a live chart or an image, can fill the body
    /// row.
    /// </summary>
    public object ChartContent
    {
        get => GetValue(ChartContentProperty);
        set => SetValue(ChartContentProperty, value);
    }

    /// <summary>
    /// It is docked right in a DockPanel with LastChildFill off, so it stays at its natural width.
    /// </summary>
    public object HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }
}
