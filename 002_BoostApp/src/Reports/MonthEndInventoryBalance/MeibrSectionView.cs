using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Boost.App.Core.Services;
using Boost.App.Reports.Components;
using Boost.App.Reports.Components.ColumnFilter;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// One section's panel: its column picker and filter bar, the grid of its rows (grouped by store,
/// or combined into one list), its footnotes, and the grand and filtered totals.
/// </summary>
internal sealed class MeibrSectionView : IDisposable
{
    /// <summary>"Yes" on the rows the Boost version marks with fix reasons (its <c>Corrected</c> column).</summary>
    private const string CorrectedMarker = "__Corrected";

    private readonly MeibrVersion _version;
    private readonly MeibrSectionStyles _styles;
    private readonly IReadOnlyList<MeibrColumnDef> _columns;
    private readonly ColumnVisibilityControl _columnPicker = new() { HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _empty = new() { Text = MeibrLayout.NoStockMessage, Margin = new Thickness(8), Visibility = Visibility.Collapsed };
    private readonly TextBlock _totals = new() { Margin = new Thickness(8, 4, 8, 0), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _filteredTotals = new() { Margin = new Thickness(8, 2, 8, 0), TextWrapping = TextWrapping.Wrap };
    private MeibrSectionData? _data;
    private bool _combined;

    public MeibrSectionView(MeibrSection section, MeibrVersion version, MeibrSectionStyles styles, UserSettingsManager settings)
    {
        Section = section;
        _version = version;
        _styles = styles;
        _columns = MeibrLayout.Columns(section, version);

        Grid = new DataGrid { Style = styles.Grid, AutoGenerateColumns = false, IsReadOnly = true };
        if (version == MeibrVersion.Boost)
            Grid.RowStyle = styles.CorrectedRow;
        foreach (var def in _columns)
            Grid.Columns.Add(Column(def));

        var bar = new ColumnFilterBar { Margin = new Thickness(0, 0, 0, 4) };
        Coordinator = new ColumnFilterCoordinator(Grid, bar) { UseDisplayText = true };
        Coordinator.AddSyntheticFilter(CorrectedMarker, "Corrected", row => row.Table.Columns.Contains(CorrectedMarker) ? row[CorrectedMarker] : null);

        _columnPicker.SetSettingsManager(settings);
        _columnPicker.Initialize(Grid, $"MonthEndInventoryBalance/{version}/{section}", (IEnumerable<string>?)null);

        var footnotes = new StackPanel { Margin = new Thickness(8, 4, 8, 0) };
        foreach (var note in MeibrLayout.Footnotes(section, version))
            footnotes.Children.Add(new TextBlock { Text = note, FontStyle = FontStyles.Italic });

        var panel = new DockPanel { Visibility = Visibility.Collapsed };
        var top = new DockPanel();
        DockPanel.SetDock(_columnPicker, Dock.Right);
        top.Children.Add(_columnPicker);
        top.Children.Add(bar);
        foreach (var (element, dock) in new (UIElement, Dock)[] { (top, Dock.Top), (_filteredTotals, Dock.Bottom), (_totals, Dock.Bottom), (footnotes, Dock.Bottom), (_empty, Dock.Top) })
        {
            DockPanel.SetDock(element, dock);
            panel.Children.Add(element);
        }
        panel.Children.Add(Grid);
        Panel = panel;
    }

    public MeibrSection Section { get; }

    public FrameworkElement Panel { get; }

    public DataGrid Grid { get; }

    public ColumnFilterCoordinator Coordinator { get; }

    /// <summary>Shows a run's rows for this section, grouped by store unless <paramref name="combined"/>.</summary>
    public void Show(MeibrSectionData data, bool combined)
    {
        _data = data;
        var rows = data.Rows.Copy();
        // The marker column follows the Corrected text: a row with any fix reason reads "Yes".
        if (rows.Columns.Contains(MeibrColumns.Corrected))
            rows.Columns.Add(CorrectedMarker, typeof(string), $"IIF(ISNULL({MeibrColumns.Corrected}, '') = '', 'No', 'Yes')");
        Coordinator.SetSource(rows);
        _empty.Visibility = rows.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _totals.Text = TotalsText(MeibrLayout.GrandTotalsLabel, data.GrandTotals);
        SetCombined(combined);
        UpdateFilteredTotals();
    }

    /// <summary>Lists the rows as one list in their sort order, or grouped by store.</summary>
    public void SetCombined(bool combined)
    {
        _combined = combined;
        if (CollectionViewSource.GetDefaultView(Grid.ItemsSource) is not { } view)
            return;
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            Grid.GroupStyle.Clear();
            if (!combined)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription(MeibrColumns.StoreGroup));
                Grid.GroupStyle.Add(_styles.StoreGroup);
            }
            if (view.SortDescriptions.Count == 0)
                view.SortDescriptions.Add(new SortDescription(MeibrColumns.SortKey, ListSortDirection.Ascending));
        }
    }

    /// <summary>The grid's column sort as a DataView sort ("Column ASC"), or null when it follows the sort key.</summary>
    public string? ColumnSort()
    {
        var sorted = Grid.Columns.Where(c => c.SortDirection is not null && !string.IsNullOrEmpty(c.SortMemberPath))
            .Select(c => $"[{c.SortMemberPath}] {(c.SortDirection == ListSortDirection.Descending ? "DESC" : "ASC")}")
            .ToList();
        return sorted.Count == 0 ? null : string.Join(", ", sorted);
    }

    /// <summary>Back to the procedure's sort key order.</summary>
    public void ClearSort()
    {
        foreach (var column in Grid.Columns)
            column.SortDirection = null;
        if (CollectionViewSource.GetDefaultView(Grid.ItemsSource) is { } view)
            view.SortDescriptions.Clear();
        SetCombined(_combined);
    }

    /// <summary>The totals of the rows the filters leave, shown while any filter or search narrows the section.</summary>
    public void UpdateFilteredTotals()
    {
        var narrowed = Coordinator.TotalRowCount > 0 && Coordinator.MatchedRowCount < Coordinator.TotalRowCount;
        _filteredTotals.Visibility = narrowed ? Visibility.Visible : Visibility.Collapsed;
        if (narrowed)
            _filteredTotals.Text = TotalsText(MeibrLayout.FilteredTotalLabel, MeibrTotals.Sum(Section, Coordinator.FilteredTable.AsEnumerable()));
    }

    /// <summary>The Store filter value of a store (as the Store column shows it), or null when the section has no row for it.</summary>
    public string? StoreCodeOf(int storeAtD)
    {
        var row = _data?.Rows.AsEnumerable().FirstOrDefault(r => r[MeibrColumns.StoreAtD] is int at && at == storeAtD);
        var store = _columns.FirstOrDefault(c => c.Column == MeibrColumns.Store);
        return row is null || store is null ? null : MeibrFormatting.Format(row[MeibrColumns.Store], store.Format);
    }

    /// <summary>The keys of the visible columns, in their on-screen order.</summary>
    public IReadOnlyList<string> VisibleColumnKeys() =>
        Grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex)
            .Select(c => c.SortMemberPath).ToList();

    public void Dispose()
    {
        _columnPicker.SaveSettings();
        Coordinator.Dispose();
    }

    private DataGridTextColumn Column(MeibrColumnDef def) => new()
    {
        Header = def.Header,
        Binding = new Binding(def.Column) { Converter = new CellFormat(def.Format) },
        SortMemberPath = def.Column,
        Visibility = def.VisibleByDefault ? Visibility.Visible : Visibility.Collapsed,
        ElementStyle = def.RightAligned ? _styles.NumberText : def.Centered ? _styles.CenteredText : _styles.LabelText,
        HeaderStyle = def.RightAligned ? _styles.NumberColumnHeader : def.Centered ? _styles.CenteredColumnHeader : _styles.ColumnHeader,
    };

    private string TotalsText(string label, MeibrTotals totals) =>
        label + "   " + string.Join("   ", _columns.Where(c => totals.Columns.Contains(c.Column))
            .Select(c => $"{c.Header}: {MeibrFormatting.FormatTotal(totals[c.Column], c.Format)}"));

    /// <summary>Shows a cell as the report formats its column.</summary>
    private sealed class CellFormat(MeibrFormat format) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => MeibrFormatting.Format(value, format);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

/// <summary>A summary cell: the store's section value, blank where the section has none.</summary>
internal sealed class MeibrSummaryValueConverter : IMultiValueConverter
{
    public static MeibrSummaryValueConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Length > 0 && values[0] is double value ? MeibrFormatting.Money(value) : string.Empty;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
