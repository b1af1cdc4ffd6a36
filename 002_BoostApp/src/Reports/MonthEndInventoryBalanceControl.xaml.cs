/*
 * Hosts the Month End Inventory Balance report: it takes a month, a version and a set of stores,
 * runs the query, and shows a per-store summary plus one tab per section. A run goes from RunAsync
 * through MeibrQuery and MeibrDataset.Build to ShowResult, which fills the summary grid and hands
 * each section's data to its MeibrSectionView. _dataset holds the last result, and
 * UpdateStaleNote, export and print all read it. The search box, the Corrected only switch and
 * Combine are applied to every section view's filter coordinator. The _syncingUi flag lets code
 * set inputs without their change handlers reacting.
 */
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Printing;
using Boost.App.Core.Services;
using Boost.App.Reports.Components.ColumnFilter;
using Boost.App.Reports.MonthEndInventoryBalance;
using Boost.App.Reports.Components;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Boost.App.Reports;

/// <summary>
/// The Month End Inventory Balance report: a per-store summary and one tab per
/// inventory section, column-filtered, stale-aware and exportable to Excel.
/// </summary>
public sealed partial class MonthEndInventoryBalanceControl : UserControl, IReportControl
{
    /// <summary>
    /// The key under which the version and store choice are saved and loaded, so LoadSettings and
    /// SaveSettings must use the same identifier.
    /// </summary>
    private const string SettingsIdentifier = "MonthEndInventoryBalance/Parameters";
    private const string MessageTitle = "Month End Inventory Balance";

    /// <summary>
    /// One tab per MeibrSection, created once in the constructor and kept for the control's life;
    /// only the section views behind them are rebuilt.
    /// </summary>
    private readonly Dictionary<MeibrSection, TabItem> _sectionTabs = new();
    /// <summary>
    /// The section views in enum order, rebuilt by BuildSectionViews whenever a run's version
    /// differs from _builtVersion.
    /// </summary>
    private readonly List<MeibrSectionView> _sectionViews = new();

    private readonly BoostDbContext _boostDbContext;
    private readonly IConfiguration _configuration;
    private readonly IOrganizationApiClient _organizationApiClient;
    private readonly UserSettingsManager _settingsManager;
    /// <summary>
    /// Lets the constructor and Dispose attach and detach a change handler for MonthInput's
    /// SelectedMonth property, which raises no ordinary event.
    /// </summary>
    private readonly DependencyPropertyDescriptor _monthDescriptor =
        DependencyPropertyDescriptor.FromProperty(MonthYearInput.SelectedMonthProperty, typeof(MonthYearInput));
    /// <summary>
    /// Delays applying search text until 250 ms after the last keystroke, so the sections are not
    /// refiltered on every character.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;

    private ILoadingService? _globalLoadingService;
    private MeibrDataset? _dataset;
    /// <summary>
    /// Set for the length of a run; it blocks a second run and, through LeaveBlockedReason, blocks
    /// leaving the report.
    /// </summary>
    private bool _running;
    private bool _disposed;
    /// <summary>
    /// While true, the handlers that check it ignore changes that the code itself makes to inputs,
    /// so they don't refilter or recompute the stale note.
    /// </summary>
    private bool _syncingUi;
    /// <summary>
    /// The version the current section views were built for; it stays null until the first result
    /// is shown, so that result always builds them.
    /// </summary>
    private MeibrVersion? _builtVersion;

    public MonthEndInventoryBalanceControl(
        BoostDbContext boostDbContext,
        IConfiguration configuration,
        IOrganizationApiClient organizationApiClient) :
        this(boostDbContext, configuration, organizationApiClient, new UserSettingsManager())
    {
    }

    /// <summary>
    /// The constructor that takes the settings manager as a parameter; the public constructor
    /// passes it a new UserSettingsManager.
    /// </summary>
    internal MonthEndInventoryBalanceControl(
        BoostDbContext boostDbContext,
        IConfiguration configuration,
        IOrganizationApiClient organizationApiClient,
        UserSettingsManager settingsManager)
    {
        _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _organizationApiClient = organizationApiClient ?? throw new ArgumentNullException(nameof(organizationApiClient));
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));

        InitializeComponent();

        // Month and store changes only refresh the stale note; they never start a run.
        _monthDescriptor.AddValueChanged(MonthInput, Parameter_Changed);
        StoreSelector.FilterGrid.SelectionChanged += Parameter_Changed;

        // Tabs are added after any tabs declared in markup, so the summary tab comes first and the
        // sections follow in enum order.
        foreach (MeibrSection section in Enum.GetValues<MeibrSection>())
        {
            var tab = new TabItem { Header = MeibrLayout.TabTitle(section) };
            _sectionTabs[section] = tab;
            ResultsTabControl.Items.Add(tab);
        }

        BuildSummaryColumns();

        // The timer is created stopped; SearchTextBox_TextChanged starts it and
        // SearchDebounce_Tick stops it.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _searchDebounce.Tick += SearchDebounce_Tick;
    }

    /// <summary>Leaving is blocked while the report is running.</summary>
    public string? LeaveBlockedReason => _running ? "The report is still running." : null;

    public async Task InitializeControlAsync()
    {
        try
        {
            StoreSelector.Initialize(_organizationApiClient);
            // Saved stores are applied before the store list loads, and select-all runs only after
            // it loads and only when nothing was saved.
            var hasSavedStores = LoadSettings();
            await StoreSelector.LoadStoresAsync();
            if (!hasSavedStores)
                StoreSelector.SelectAll();
        }
        catch (Exception e)
        {
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"Error initializing the Month End Inventory Balance report: {e.Message}",
                "Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
    }

    public void SetGlobalLoadingService(ILoadingService globalLoadingService)
    {
        _globalLoadingService = globalLoadingService;
    }

    public void Dispose()
    {
        // Guarded so that a second Dispose call does nothing.
        if (_disposed)
            return;
        _disposed = true;

        _searchDebounce.Stop();
        _monthDescriptor.RemoveValueChanged(MonthInput, Parameter_Changed);
        StoreSelector.FilterGrid.SelectionChanged -= Parameter_Changed;

        foreach (var view in _sectionViews)
            view.Dispose();
        _sectionViews.Clear();

        // Writes the settings at once, including those saved by SaveSettings during runs, before
        // the control goes away.
        _settingsManager.SaveImmediately();

        SummaryGrid.ItemsSource = null;
        _dataset = null;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Summary column bindings by position: index 0 is the store label and the last index is the
    /// adjusted total. MeibrLayout.SummaryHeaders is read with the same indexes, so the two must
    /// line up.
    /// </summary>
    private static readonly string[] SummaryProperties =
        ["StoreLabel", nameof(MeibrSummaryLine.RollValue), nameof(MeibrSummaryLine.ItemValue), nameof(MeibrSummaryLine.CutDeliveredValue),
         nameof(MeibrSummaryLine.RollUncostedValue), nameof(MeibrSummaryLine.ItemUncostedValue), nameof(MeibrSummaryLine.PartialBilledValue),
         nameof(MeibrSummaryLine.AdjustedCostedInventory)];

    /// <summary>
    /// Returns true only when a non-empty store list was saved. The version defaults to Boost when
    /// no setting exists, and any saved value other than "ZENLAVO" also reads as Boost.
    /// </summary>
    private bool LoadSettings()
    {
        var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);
        _syncingUi = true;
        try
        {
            VersionToggle.IsChecked = UserSettingsManager.GetValue(settings, "Version", "Boost") == "ZENLAVO";
        }
        finally
        {
            _syncingUi = false;
        }

        var storesString = UserSettingsManager.GetValue(settings, "SelectedStores", "");
        if (storesString.Length == 0)
            return false;
        StoreSelector.SelectStoresByValue(storesString);
        return true;
    }

    private void SaveSettings(MeibrRunParameters parameters)
    {
        _settingsManager.SaveWindowSettings(SettingsIdentifier, new Dictionary<string, object>
        {
            ["Version"] = parameters.Version == MeibrVersion.Zenlavo ? "ZENLAVO" : "Boost",
            ["SelectedStores"] = string.Join(",", parameters.Stores.Select(s => s.ToString(CultureInfo.InvariantCulture)))
        });
    }

    private MeibrVersion SelectedVersion()
    {
        return VersionToggle.IsChecked == true ? MeibrVersion.Zenlavo : MeibrVersion.Boost;
    }

    /// <summary>
    /// Parses the selector's comma-separated values and drops blanks and anything that isn't an
    /// integer; for example "12, 7,,x" gives [12, 7].
    /// </summary>
    private List<int> SelectedStores()
    {
        return StoreSelector.GetSelectedStoreValues()
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var store) ? (int?)store : null)
            .OfType<int>()
            .ToList();
    }

    private void Parameter_Changed(object? sender, EventArgs e)
    {
        if (_syncingUi)
            return;
        UpdateStaleNote();
    }

    // Clicking an option selects it without ever leaving the field empty.
    private void BoostOption_Click(object sender, MouseButtonEventArgs e)
    {
        VersionToggle.IsChecked = false;
    }

    private void ZenlavoOption_Click(object sender, MouseButtonEventArgs e)
    {
        VersionToggle.IsChecked = true;
    }

    /// <summary>
    /// Flags the shown results once the month, version or stores on screen no longer
    /// match the run; a month that is not a valid selection counts as a change.
    /// </summary>
    private void UpdateStaleNote()
    {
        if (_dataset is null)
        {
            StaleNote.Visibility = Visibility.Collapsed;
            return;
        }

        var parameters = _dataset.Parameters;
        // Stores are compared after sorting, so a different order is not a change, but a different
        // count of the same store is.
        var stale = MonthInput.SelectedMonth != parameters.Month
            || SelectedVersion() != parameters.Version
            || !SelectedStores().Order().SequenceEqual(parameters.Stores.Order());
        StaleNote.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync();
    }

    private async void MonthInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        await RunAsync();
    }

    private async Task RunAsync()
    {
        // Both the Run button and Enter in the month field come here, so this flag keeps a second
        // request from starting while one is in progress.
        if (_running)
            return;
        _running = true;
        RunButton.IsEnabled = false;

        try
        {
            // A month that is not a valid selection stops the run before anything is saved or
            // queried, and focus goes back to the month entry.
            if (MonthInput.SelectedMonth is not { } month)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show(MonthInput.SelectionProblem, MessageTitle, BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                MonthInput.FocusEntry();
                return;
            }

            var stores = SelectedStores();
            if (stores.Count == 0)
            {
                _globalLoadingService?.Reset();
                BoostMessageBox.Show("Please select at least one store.", MessageTitle, BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                return;
            }

            var parameters = new MeibrRunParameters(month, stores, StoreSelector.GetSelectedGuiStoreValues(),
                SelectedVersion(), DateTime.Now);
            // Settings are saved before the query runs, so the choice is kept even when the run
            // then fails.
            SaveSettings(parameters);

            _globalLoadingService?.ShowLoading("Running Month End Inventory Balance Report...");

            var stopwatch = Stopwatch.StartNew();
            var result = await new MeibrQuery(_boostDbContext, _configuration).RunAsync(parameters);
            // Store names are looked up here on the UI thread because they come from the store
            // selector; only the dataset build goes to the thread pool.
            var storeNames = StoreNames(result.ResultSets, stores);
            var dataset = await Task.Run(() => MeibrDataset.Build(result.ResultSets, parameters, storeNames, result.Messages));

            AppLog.Info($"Month End Inventory Balance {parameters.ReportDateParameter} {MeibrVersions.Label(parameters.Version)} "
                + $"stores=[{string.Join(",", stores)}] in {stopwatch.ElapsedMilliseconds}ms: "
                + string.Join(", ", dataset.Sections.Select(s => $"{s.Section}={s.Rows.Rows.Count}")));

            _globalLoadingService?.Reset();
            // The loading indicator is reset before ShowResult so it isn't shown while the results
            // are laid out; the finally block resets it again for the failure paths.
            ShowResult(dataset);
        }
        catch (Microsoft.Data.SqlClient.SqlException sqlException)
        {
            _globalLoadingService?.Reset();
            AppLog.Error("Month End Inventory Balance run failed", sqlException);
            // SQL errors are logged in full, but the user sees the text that
            // MeibrMessages.UserError makes from the message.
            BoostMessageBox.Show(MeibrMessages.UserError(sqlException.Message), MessageTitle, BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
        catch (MeibrConfigurationException error)
        {
            // Configuration errors are logged as warnings without the exception, and their message
            // is shown as is.
            _globalLoadingService?.Reset();
            AppLog.Warn($"Month End Inventory Balance run failed: {error.Message}");
            BoostMessageBox.Show(error.Message, MessageTitle, BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
        catch (Exception ex)
        {
            _globalLoadingService?.Reset();
            AppLog.Error("Month End Inventory Balance run failed", ex);
            BoostMessageBox.Show($"Error running the Month End Inventory Balance report: {ex.Message}", "Error",
                BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
        finally
        {
            _running = false;
            RunButton.IsEnabled = true;
            _globalLoadingService?.Reset();
        }
    }

    /// <summary>
    /// The store-name lookup for the summary, named by the store selector.
    /// Every selected store is named even with nothing in any result set.
    /// </summary>
    private Dictionary<int, string> StoreNames(IReadOnlyList<DataTable> resultSets, IEnumerable<int> selected)
    {
        // Starts from the selected stores and adds every non-null StoreAtD from any result set
        // that has that column. For example, selected {3} with rows for stores 3 and 5 gives names
        // for 3 and 5.
        var keys = new HashSet<int>(selected);
        foreach (DataTable table in resultSets)
            if (table.Columns.Contains("StoreAtD"))
                foreach (DataRow row in table.Rows)
                    if (row["StoreAtD"] is not DBNull)
                        keys.Add(Convert.ToInt32(row["StoreAtD"], CultureInfo.InvariantCulture));
        return keys.ToDictionary(c => c, c => StoreSelector.LookupStoreDisplay(c.ToString(CultureInfo.InvariantCulture)).storeName);
    }

    /// <summary>
    /// Can be called with a dataset built elsewhere; _dataset is set first because the stale note,
    /// export and print all read it.
    /// </summary>
    public void ShowResult(MeibrDataset dataset)
    {
        var parameters = dataset.Parameters;
        var boostVersion = parameters.Version == MeibrVersion.Boost;
        _dataset = dataset;

        // The section panels are rebuilt only when a run changes version.
        if (_builtVersion != parameters.Version)
            BuildSectionViews(parameters.Version);

        // The search text and the Corrected only switch do not survive a new run.
        ResetFilterInputs();

        foreach (var view in _sectionViews)
        {
            var data = dataset.Section(view.Section);
            // Each section takes the current Combine state, because the views may have just been
            // rebuilt without it.
            view.Show(data, CombineCheckBox.IsChecked == true);
            // The tab header shows the section's unfiltered row count, for example "Title (42)".
            _sectionTabs[view.Section].Header = $"{MeibrLayout.TabTitle(view.Section)} ({data.Rows.Rows.Count})";
        }

        ShowSummary(dataset);

        VersionChipText.Text = MeibrVersions.Label(parameters.Version);
        VersionChip.SetResourceReference(Border.BackgroundProperty, boostVersion ? "Brand.Primary.Brush" : "Brand.Background.Inactive.Brush");
        VersionChipText.SetResourceReference(TextBlock.ForegroundProperty, boostVersion ? "Brand.Text.OnPrimary.Brush" : "Brand.Text.Primary.Brush");

        RunDetailsText.Text = $"As at {ExportDates.Date(parameters.ReportDate.ToDateTime(TimeOnly.MinValue))}   |   "
            + $"Stores: {parameters.StoresDisplay}";

        MessagesList.ItemsSource = dataset.Messages;
        MessagesBanner.Visibility = dataset.Messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        CorrectedOnlyCheckBox.Visibility = boostVersion ? Visibility.Visible : Visibility.Collapsed;

        // The parameters stay open only when the summary has no rows, which leaves them in reach
        // for another run.
        ParametersExpander.IsExpanded = dataset.Summary.Count == 0;

        ResultsContainer.Visibility = Visibility.Visible;
        // Each run opens on the summary, whichever tab was selected before.
        ResultsTabControl.SelectedItem = SummaryTab;
        ShowSelectedPanel();
        UpdateStaleNote();

        // With the parameters collapsed, focus moves to the results, but only from a
        // focus that is still somewhere in the report.
        if (!ParametersExpander.IsExpanded)
            FocusResultsAfterLayout();
    }

    /// <summary>
    /// Focuses the selected results tab once the results are laid out, unless the
    /// user has moved focus out of the report.
    /// </summary>
    private void FocusResultsAfterLayout()
    {
        // Loaded priority defers the focus change until the new results have been laid out, so the
        // selected tab can take focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (CanMoveFocusToResults(this, Keyboard.FocusedElement))
                (ResultsTabControl.SelectedItem as TabItem)?.Focus();
        });
    }

    // True when there is no focused element (the run came from outside this control) or focus
    // is still somewhere in the report; false once focus has moved outside the report.
    internal static bool CanMoveFocusToResults(Visual report, object? focused)
    {
        return focused is not Visual element || report.IsAncestorOf(element);
    }

    private void BuildSectionViews(MeibrVersion version)
    {
        // Old views are disposed and their panels removed before new ones are added, so PanelHost
        // holds only the current version's panels.
        foreach (var view in _sectionViews)
        {
            view.Dispose();
            PanelHost.Children.Remove(view.Panel);
        }
        _sectionViews.Clear();

        // The grid and header styles are looked up once per rebuild and shared by all section
        // views.
        var styles = new MeibrSectionStyles(
            (Style)FindResource("Brand.Report.Grid"),
            (Style)FindResource("Brand.Report.Text.Number"),
            (Style)FindResource("Brand.Report.Text.Left"),
            (Style)FindResource("Brand.Report.Text.Center"),
            (GroupStyle)FindResource("StoreGroupStyle"),
            (Style)FindResource("CorrectedRow"),
            (Style)FindResource("Report.DataGridColumnHeader.Filterable"),
            (Style)FindResource("Report.DataGridColumnHeader.Filterable.Right"),
            (Style)FindResource("Report.DataGridColumnHeader.Filterable.Center"));

        foreach (MeibrSection section in Enum.GetValues<MeibrSection>())
        {
            var view = new MeibrSectionView(section, version, styles, _settingsManager);
            // Every view raises filter changes and compute failures to this control, which keeps
            // the Corrected only switch and the filtered totals in step.
            view.Coordinator.FiltersChanged += OnFiltersChanged;
            view.Coordinator.ComputeFailed += OnComputeFailed;
            _sectionViews.Add(view);
            PanelHost.Children.Add(view.Panel);
        }

        _builtVersion = version;
    }

    private void BuildSummaryColumns()
    {
        // The first column is the store; the value columns have right-aligned headers,
        // and all but the last are shown as links to their section.
        var headers = MeibrLayout.SummaryHeaders;
        var last = SummaryProperties.Length - 1;
        for (var c = 0; c < SummaryProperties.Length; c++)
        {
            // Column 0 is the left-aligned store, the last column is a plain number, and every
            // column between them uses the link style.
            var carryStyle = c == 0 ? "Brand.Report.Text.Left" : c == last ? "Brand.Report.Text.Number" : "SummaryLinkText";
            var column = new DataGridTextColumn
            {
                Header = headers[c],
                Binding = c == 0 ? new Binding(SummaryProperties[c]) : SummaryValueBinding(SummaryProperties[c]),
                SortMemberPath = SummaryProperties[c],
                ElementStyle = (Style)FindResource(carryStyle),
                MinWidth = c == 0 ? 160 : 110
            };
            if (c > 0)
                column.HeaderStyle = (Style)FindResource("Report.DataGridColumnHeader.Right");
            SummaryGrid.Columns.Add(column);
        }
    }

    /// <summary>
    /// Gives MeibrSummaryValueConverter two values: the value of the named property first, then the
    /// row's StoreAtD.
    /// </summary>
    private static MultiBinding SummaryValueBinding(string property)
    {
        return new MultiBinding
        {
            Converter = MeibrSummaryValueConverter.Instance,
            Bindings =
            {
                new Binding(property),
                new Binding(nameof(MeibrSummaryLine.StoreAtD))
            }
        };
    }

    private void ShowSummary(MeibrDataset dataset)
    {
        // A copy of the summary rows, with the total row, when present, added as the last line.
        var lines = dataset.Summary.ToList();
        if (dataset.SummaryTotal is { } total)
            lines.Add(total);

        SummaryGrid.ItemsSource = lines;
        SummaryEmpty.Visibility = lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // The summary value shown for each section.
    private static double? SectionValue(MeibrSummaryLine line, MeibrSection section)
    {
        // Any section not listed, including PartialBilled, falls through to the partial billed
        // value.
        return section switch
        {
            MeibrSection.RollInventory => line.RollValue,
            MeibrSection.ItemInventory => line.ItemValue,
            MeibrSection.CutDelivered => line.CutDeliveredValue,
            MeibrSection.RollUncosted => line.RollUncostedValue,
            MeibrSection.ItemUncosted => line.ItemUncostedValue,
            _ => line.PartialBilledValue
        };
    }

    /// <summary>
    /// A summary activation: the click names its column, and every value present
    /// opens the section behind it for that store.
    /// </summary>
    private void SummaryGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press on the text inside a cell counts; the TextBlock ancestor is found first,
        // then the cell that holds it.
        var cell = (e.OriginalSource as DependencyObject)
            .FindAncestor<TextBlock>()
            .FindAncestor<DataGridCell>();

        if (cell?.DataContext is not MeibrSummaryLine line)
            return;
        var columnIndex = SummaryGrid.Columns.IndexOf(cell.Column);
        // The column's index is cast to MeibrSection, so only column positions that are defined
        // values of that enum open a section, and the section opened is the one with that number.
        if (!Enum.IsDefined(typeof(MeibrSection), columnIndex))
            return;
        var section = (MeibrSection)columnIndex;
        // Empty values are not links, so a press on them is left to the grid as a normal click.
        if (SectionValue(line, section) is null)
            return;

        e.Handled = true;
        // Marking the press as handled keeps the grid from acting on it, and the section is opened
        // after the mouse event has finished.
        _ = Dispatcher.InvokeAsync(() => OpenSectionForStore(section, line.StoreAtD));
    }

    private void OpenSectionForStore(MeibrSection section, int? storeAtD)
    {
        var view = _sectionViews.FirstOrDefault(v => v.Section == section);
        if (view is null)
            return;

        // Narrow the section to the clicked store; the total row, which names no
        // store, clears the filter and opens the section whole.
        var store = storeAtD is int at ? view.StoreCodeOf(at) : null;
        // A store that the section can't map to a store code also clears the store filter and
        // opens the section whole.
        if (store is not null)
            view.Coordinator.SetFilter("Store", new[] { store });
        else
            view.Coordinator.ClearColumn("Store");

        ResultsTabControl.SelectedItem = _sectionTabs[section];
    }

    private void ResetFilterInputs()
    {
        // Both input changes happen under _syncingUi, so neither TextChanged nor
        // CorrectedOnly_Changed reacts to them.
        _syncingUi = true;
        try
        {
            SearchTextBox.Text = "";
            CorrectedOnlyCheckBox.IsChecked = false;
        }
        finally
        {
            _syncingUi = false;
        }
        // A pending debounce tick is cancelled so it can't bring back the old search text after
        // the reset.
        _searchDebounce.Stop();
        foreach (var view in _sectionViews)
            view.Coordinator.SearchText = "";
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingUi)
            return;
        // Restarting the timer on each change means typing "abc" quickly applies the search once,
        // 250 ms after the last key.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchDebounce_Tick(object? sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per pause rather than every 250 ms.
        _searchDebounce.Stop();
        foreach (var view in _sectionViews)
            view.Coordinator.SearchText = SearchTextBox.Text;
    }

    private void CorrectedOnly_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingUi)
            return;
        // "Yes" keeps only corrected rows; the empty set releases the filter, which is the same
        // value OnFiltersChanged uses to clear it.
        var allow = CorrectedOnlyCheckBox.IsChecked == true
            ? (IReadOnlyCollection<string>)new[] { "Yes" }
            : Array.Empty<string>();
        foreach (var view in _sectionViews)
            view.Coordinator.SetFilter("__Corrected", allow);
    }

    private void Combine_Changed(object sender, RoutedEventArgs e)
    {
        // Switches every section, not only the visible one, so all sections stay in the same mode.
        foreach (var view in _sectionViews)
            view.SetCombined(CombineCheckBox.IsChecked == true);
    }

    /// <summary>
    /// The combined view's sort keys, or null while the sections are listed one by
    /// one.
    /// </summary>
    internal MeibrCombinedOrder? CombinedOrder(MeibrDataset dataset)
    {
        if (CombineCheckBox.IsChecked != true)
            return null;
        // Sorts are read from the current views at the time of the call, so an export or print
        // uses the column sorts shown on screen.
        return new MeibrCombinedOrder(dataset, _sectionViews.ToDictionary(v => v.Section, v => v.ColumnSort()));
    }

    // A click that reaches the page rather than a grid row clears the grid selections.
    private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that land on a grid row are left alone so that row selection still works.
        if ((e.OriginalSource as DependencyObject).FindAncestor<DataGridRow>() is not null)
            return;
        SummaryGrid.UnselectAll();
        foreach (var view in _sectionViews)
            view.Grid.UnselectAll();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        ResetFilterInputs();
        foreach (var view in _sectionViews)
        {
            // Filters and sorts are cleared in every section, not only the visible one.
            view.Coordinator.ClearAll();
            view.ClearSort();
        }
    }

    private void OnFiltersChanged(object? sender, EventArgs e)
    {
        // Once a section no longer filters on corrected rows, the Corrected only
        // switch is released and the filter cleared in every section.
        if (CorrectedOnlyCheckBox.IsChecked == true && sender is ColumnFilterCoordinator coordinator
            && !coordinator.HasActiveFilter("__Corrected"))
        {
            // The switch is turned off under _syncingUi so CorrectedOnly_Changed doesn't run as
            // well.
            _syncingUi = true;
            try
            {
                CorrectedOnlyCheckBox.IsChecked = false;
            }
            finally
            {
                _syncingUi = false;
            }
            // Each of these calls raises FiltersChanged again, but the switch is already off by
            // then, so this branch doesn't run a second time.
            foreach (var view in _sectionViews)
                view.Coordinator.SetFilter("__Corrected", Array.Empty<string>());
        }
        // Only the section that raised the change recomputes its filtered totals.
        _sectionViews.FirstOrDefault(v => v.Coordinator == sender)?.UpdateFilteredTotals();
    }

    private void OnComputeFailed(object? sender, Exception ex)
    {
        // The loading indicator is reset in case the failure happened while it was shown.
        _globalLoadingService?.Reset();
        BoostMessageBox.Show(
            $"The column filters could not be applied: {ex.Message}\n\nClear the filters and try again.",
            "Filter Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
    }

    private void ResultsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selection changes in grids and other selectors
        // inside the tabs also arrive here and are ignored.
        if (!ReferenceEquals(e.OriginalSource, ResultsTabControl))
            return;
        ShowSelectedPanel();
    }

    // One panel at a time: the summary or the selected section, under its toolbar.
    private void ShowSelectedPanel()
    {
        var selected = ResultsTabControl.SelectedItem;
        // The toolbar is shown only with a section panel; the summary panel has none.
        SummaryPanel.Visibility = selected == SummaryTab ? Visibility.Visible : Visibility.Collapsed;
        SectionToolbar.Visibility = selected == SummaryTab ? Visibility.Collapsed : Visibility.Visible;
        foreach (var view in _sectionViews)
            view.Panel.Visibility = selected == _sectionTabs[view.Section] ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is exported until a run has produced a dataset.
            if (_dataset is not { } dataset)
            {
                BoostMessageBox.Show("There is no data to export.", "Export Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                return;
            }

            var saveFile = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = MeibrExport.DefaultFileName(dataset.Parameters),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            if (saveFile.ShowDialog() != true)
                return;

            _globalLoadingService?.ShowLoading("Exporting to Excel...");

            // The combined order is read on the UI thread because it reads the Combine check box
            // and the grids' sorts; only the workbook writing runs on the thread pool.
            var combined = CombinedOrder(dataset);
            var path = saveFile.FileName!;
            await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();
                MeibrExport.Write(workbook, dataset, combined);
                workbook.SaveAs(path);
            });

            _globalLoadingService?.Reset();
            try
            {
                // Opens the saved file with its default application through the shell.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Month End Inventory Balance export saved but could not be opened: {ex.Message}");
                BoostMessageBox.Show(MeibrMessages.ExportNotOpened(path, ex.Message), "Export Complete",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                // If the file can't be opened, the warning is shown in place of the success
                // message, which is not shown as well.
                return;
            }

            BoostMessageBox.Show("Export completed successfully!", "Export Complete",
                BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
        }
        catch (Exception ex)
        {
            _globalLoadingService?.Reset();
            BoostMessageBox.Show($"An error occurred during export: {ex.Message}", "Export Error",
                BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
    }

    /// <summary>
    /// Print preview of the current results: the combined order while it is enabled
    /// and each section's visible columns.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_dataset is not { } dataset)
            return;

        try
        {
            // The company name is read from configuration under BoostConfig:CompanyName and passed
            // with the combined order and each section's visible column keys.
            var document = MeibrPrintDocumentBuilder.Build(dataset, _configuration["BoostConfig:CompanyName"], CombinedOrder(dataset),
                _sectionViews.ToDictionary(v => v.Section, v => v.VisibleColumnKeys()));
            new ReportPrintService(_settingsManager).ShowPreview(document, Window.GetWindow(this));
        }
        catch (Exception ex)
        {
            _globalLoadingService?.Reset();
            // Clears any cursor left set for the print preview, so a failed print doesn't leave
            // the wait cursor showing.
            Mouse.OverrideCursor = null;
            BoostMessageBox.Show($"Unable to print the report: {ex.Message}", "Print Error",
                BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
    }
}
