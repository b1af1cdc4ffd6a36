/*
 * Shows its items in a popup opened by a toggle button from the control template, with a Summary
 * string for display. OnApplyTemplate finds the toggle by name, and the constructor's
 * IsEnabledChanged handler uses it to uncheck the toggle when the control is disabled.
 */
namespace Boost.App.UI.Components;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
///     An <see cref="ItemsControl" /> that composes a <see cref="ToggleButton" />-driven
///     popup. The toggle is unchecked whenever the control is disabled.
/// </summary>
[TemplatePart(Name = "PART_Toggle", Type = typeof(System.Windows.Controls.Primitives.ToggleButton))]
public class FilterDropdown : ItemsControl
{
    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(nameof(Summary), typeof(string), typeof(FilterDropdown),
            new PropertyMetadata(null));

    /// <summary>
    /// Null until the template is applied, or when the template has no ToggleButton named
    /// PART_Toggle; the disable handler then does nothing.
    /// </summary>
    private ToggleButton? _toggle;

    public FilterDropdown() =>
        this.IsEnabledChanged += (_, e) =>
        {
            if ((bool)e.NewValue == false)
            {
                // SetCurrentValue changes IsChecked without replacing any binding set on the
                // toggle.
                this._toggle?.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
            }
        };

    public string? Summary
    {
        get => (string?)this.GetValue(SummaryProperty);
        set => this.SetValue(SummaryProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        this._toggle = this.GetTemplateChild("PART_Toggle") as ToggleButton;
    }
}
