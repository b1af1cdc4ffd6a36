/*
 * Builds the filter strip and value popup for a report grid, the header toggle buttons that open
 * the popup, and a helper that formats raw values as a column displays them. The bar keeps no
 * filter state of its own. Each click is forwarded to the attached ColumnFilterCoordinator, which
 * pushes chips and counts back through UpdateChips and UpdateFooter. Each header button finds its
 * grid's coordinator when it loads. OpenKey names the column the popup serves and is cleared only
 * by the popup's Closed event.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Boost.App.Reports.Components.ColumnFilter;

/// <summary>One value in a column's filter popup.</summary>
public sealed record FilterOptionItem(string Value, string Display, int Count, bool IsSelected);

/// <summary>One active column filter, shown as a chip in the bar.</summary>
public sealed record FilterChipItem(string Key, string Label, string Display);

/// <summary>
///   The strip under a filtered grid: a chip per active column filter (each clears its column),
///   "Clear all", the matched-row count, and the popup a header's <see cref="ColumnFilterButton" />
///   opens with the column's values, their counts and a search box.
/// </summary>
public sealed class ColumnFilterBar : UserControl
{
    private readonly WrapPanel _chips = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _footer = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button _clearAll = new() { Content = "Clear all", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1), Visibility = Visibility.Collapsed };
    /// <summary>
    /// With StaysOpen false, a click outside the popup closes it. That raises Closed and so reaches
    /// OnPopupClosed.
    /// </summary>
    private readonly Popup _popup = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
    private readonly TextBlock _popupTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _optionSearch = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly StackPanel _options = new();
    private readonly TextBlock _selectionSummary = new() { Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.Gray };
    private ColumnFilterCoordinator? _coordinator;
    /// <summary>
    /// Holds the options last listed after the search text filtered them. Select all and Clear act
    /// only on these values, not on every value of the column.
    /// </summary>
    private List<FilterOptionItem> _shownOptions = [];

    public ColumnFilterBar()
    {
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_footer, Dock.Right);
        DockPanel.SetDock(_clearAll, Dock.Right);
        panel.Children.Add(_footer);
        panel.Children.Add(_clearAll);
        panel.Children.Add(_chips);
        Content = panel;
        _clearAll.Click += (_, _) => _coordinator?.ClearAll();

        var selectAll = new Button { Content = "Select all", Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
        var clear = new Button { Content = "Clear", Padding = new Thickness(6, 1, 6, 1) };
        selectAll.Click += (_, _) => BulkSelect(true);
        clear.Click += (_, _) => BulkSelect(false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        buttons.Children.Add(selectAll);
        buttons.Children.Add(clear);
        var body = new StackPanel { Width = 260 };
        body.Children.Add(_popupTitle);
        body.Children.Add(_optionSearch);
        body.Children.Add(buttons);
        body.Children.Add(new ScrollViewer { Content = _options, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(_selectionSummary);
        _popup.Child = new Border
        {
            Background = Brushes.White, BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1),
            Padding = new Thickness(8), Child = body,
        };
        // Each keystroke rebuilds the list from the coordinator for the new search text. While no
        // popup is open, OpenKey is null and this does nothing.
        _optionSearch.TextChanged += (_, _) => RefreshOptions();
        _popup.Closed += OnPopupClosed;
    }

    /// <summary>The key of the column whose popup is open, or null.</summary>
    public string? OpenKey { get; private set; }

    internal void Attach(ColumnFilterCoordinator coordinator) => _coordinator = coordinator;

    internal void Detach() => _coordinator = null;

    internal void OpenPopup(string key, string label, ColumnFilterButton button)
    {
        // OpenKey must be set before RefreshOptions, because that method returns early without it.
        OpenKey = key;
        _popupTitle.Text = label;
        // Setting the text raises TextChanged only when it actually changes. The explicit
        // RefreshOptions call below covers a search box that was already empty.
        _optionSearch.Text = string.Empty;
        RefreshOptions();
        _popup.PlacementTarget = button;
        _popup.IsOpen = true;
        // The button's checked look follows the popup, not its own click, because
        // ColumnFilterButton.OnClick skips the base toggle.
        button.IsChecked = true;
        _optionSearch.Focus();
    }

    public void ClosePopup()
    {
        if (_popup.IsOpen) _popup.IsOpen = false;
    }

    internal void UpdateChips(IReadOnlyList<FilterChipItem> chips)
    {
        // Chips are rebuilt from scratch, so the list passed in must be the whole set of active
        // filters, not just a change.
        _chips.Children.Clear();
        foreach (FilterChipItem chip in chips)
        {
            var remove = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0), ToolTip = $"Clear the {chip.Label} filter" };
            // Each lambda captures its own chip's key, so each remove button clears only its own
            // column.
            remove.Click += (_, _) => _coordinator?.ClearColumn(chip.Key);
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = $"{chip.Label}: {chip.Display}", VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(remove);
            _chips.Children.Add(new Border
            {
                Child = content, Padding = new Thickness(6, 2, 2, 2), Margin = new Thickness(0, 2, 6, 2),
                CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromRgb(0xED, 0xE7, 0xF6)),
            });
        }
        _clearAll.Visibility = chips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Called after each computation: the row count and, when open, the popup's counts.</summary>
    internal void UpdateFooter()
    {
        if (_coordinator == null) return;
        // N0 groups thousands in the current culture; for example, 12345 of 40000 reads "Showing
        // 12,345 of 40,000 rows" in English cultures.
        _footer.Text = string.Format(CultureInfo.CurrentCulture, "Showing {0:N0} of {1:N0} rows",
            _coordinator.MatchedRowCount, _coordinator.TotalRowCount);
        // Option counts come from the coordinator, so an open popup is redrawn after each
        // computation to keep them current.
        if (_popup.IsOpen) RefreshOptions();
    }

    private void RefreshOptions()
    {
        if (_coordinator == null || OpenKey is not { } key) return;
        // The items are copied into a list so BulkSelect can later pass exactly the values that
        // were shown.
        _shownOptions = _coordinator.GetOptionItems(key, _optionSearch.Text).ToList();
        _options.Children.Clear();
        foreach (FilterOptionItem option in _shownOptions)
        {
            var box = new CheckBox
            {
                IsChecked = option.IsSelected, Margin = new Thickness(0, 1, 0, 1),
                Content = string.Format(CultureInfo.CurrentCulture, "{0} ({1:N0})", option.Display, option.Count),
            };
            // The checked state is read after WPF has toggled the box, so the coordinator receives
            // the state the user now sees.
            box.Click += (_, _) => _coordinator?.OnOptionToggled(key, option.Value, box.IsChecked == true);
            _options.Children.Add(box);
        }
        _selectionSummary.Text = _coordinator.GetSelectionSummary(key);
    }

    private void BulkSelect(bool select)
    {
        // Under a search such as "ab", Select all passes only the values listed for "ab".
        if (OpenKey is { } key)
            _coordinator?.OnBulkSelect(key, _shownOptions.Select(o => o.Value).ToList(), select);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        // The OpenKey guard turns a second Closed, or one raised with no column popup open, into a
        // no-op.
        if (OpenKey is not { } key) return;
        OpenKey = null;
        _coordinator?.OnPopupClosed(key);
    }
}

/// <summary>
///   The filter toggle in a filterable column header (the <c>Report.DataGridColumnHeader.Filterable</c>
///   styles). It finds its column's key and the grid's coordinator when it loads.
/// </summary>
public sealed class ColumnFilterButton : ToggleButton
{
    /// <summary>
    /// IsFilterActive only changes opacity: 1.0 when the column is filtered and 0.45 otherwise,
    /// matching the opacity the constructor starts with.
    /// </summary>
    public static readonly DependencyProperty IsFilterActiveProperty = DependencyProperty.Register(
        nameof(IsFilterActive), typeof(bool), typeof(ColumnFilterButton),
        new PropertyMetadata(false, (d, e) => ((ColumnFilterButton)d).Opacity = (bool)e.NewValue ? 1.0 : 0.45));

    private ColumnFilterCoordinator? _coordinator;
    private string? _key;

    public ColumnFilterButton()
    {
        Content = "▾";
        Padding = new Thickness(3, 0, 3, 0);
        Opacity = 0.45;
        Focusable = false;
        ToolTip = "Filter this column";
        // Registration waits for Loaded because the header and grid ancestors are found only once
        // the button is in the visual tree.
        Loaded += (_, _) => Register();
        Unloaded += (_, _) =>
        {
            if (_key != null) _coordinator?.UnregisterButton(_key, this);
            _coordinator = null;
        };
    }

    public bool IsFilterActive
    {
        get => (bool)GetValue(IsFilterActiveProperty);
        set => SetValue(IsFilterActiveProperty, value);
    }

    /// <summary>The popup's state drives IsChecked; a click only asks the coordinator.</summary>
    protected override void OnClick()
    {
        // A click before registration succeeded, or after an unload, retries the lookup. A button
        // outside a grid with a coordinator does nothing.
        if (_coordinator == null) Register();
        if (_key != null) _coordinator?.ToggleFilterPopup(_key, this);
    }

    private void Register()
    {
        var header = Boost.App.UI.Components.VisualTreeSearch.FindAncestor<DataGridColumnHeader>(this);
        var grid = Boost.App.UI.Components.VisualTreeSearch.FindAncestor<System.Windows.Controls.DataGrid>(header);
        // The column's SortMemberPath serves as the filter key, so a column without one gets no
        // filter.
        _key = header?.Column?.SortMemberPath;
        _coordinator = grid == null ? null : ColumnFilterHost.GetCoordinator(grid);
        if (string.IsNullOrEmpty(_key) || _coordinator == null) return;
        _coordinator.RegisterButton(_key, this);
    }
}

/// <summary>Formats raw cell values the way a grid column shows them (its binding's converter or string format).</summary>
public static class ColumnDisplayFormatter
{
    /// <summary>Null when the column shows values as they are.</summary>
    public static Func<object?, string>? FromColumn(DataGridColumn column)
    {
        // Only bound columns whose Binding is a plain Binding are handled. Template columns and
        // MultiBindings return null.
        if (column is not DataGridBoundColumn { Binding: Binding binding }) return null;
        CultureInfo culture = binding.ConverterCulture ?? CultureInfo.CurrentCulture;
        // A converter takes precedence over StringFormat. Its result's ToString is used, and a
        // null result reads as empty text.
        if (binding.Converter is { } converter)
            return value => converter.Convert(value, typeof(string), binding.ConverterParameter, culture)?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(binding.StringFormat)) return null;
        // A bare format such as "N2" is wrapped as "{0:N2}" for string.Format, while a composite
        // one like "{0:N2} kg" is used as written.
        string format = binding.StringFormat.Contains("{0") ? binding.StringFormat : "{0:" + binding.StringFormat + "}";
        // Null and DBNull show as empty text rather than being formatted.
        return value => value is null or DBNull ? string.Empty : string.Format(culture, format, value);
    }
}
