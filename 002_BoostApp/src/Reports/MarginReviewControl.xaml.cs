/*
 * Runs a margin review over a delivered date range and shows the result in three tabs: a per-order
 * summary, per-line detail and one billing group picked from either grid. A run reads the margin
 * rules and calls the MR_Execute stored procedure for four result sets. It builds a
 * MarginReviewDataset from them off the UI thread, then binds its Summary and Detailed tables to
 * two ColumnFilterCoordinators. The two coordinators share a debounced search box and an item
 * filter that narrows both grids to the matching orders. A costing-sequence watermark kept per
 * range and saved with the other inputs lets a later run ask only for orders costed since the last
 * one. Results export as an Excel workbook of filtered rows or as a CSV of the selected tab's full
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Boost.App.Reports.Components;
using Boost.App.Reports.Components.ColumnFilter;
using Boost.App.Reports.MarginReview;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;

namespace Boost.App.Reports
{
	public sealed partial class MarginReviewControl : UserControl, IReportControl, IDisposable
	{
		/// <summary>
		/// Key under which the run inputs and watermarks are saved; the two ids below key each
		/// grid's saved column layout.
		/// </summary>
		private const string SettingsIdentifier = "MarginReview/Parameters";
		private const string SummaryLayoutId = "MarginReview/Summary";
		private const string DetailedLayoutId = "MarginReview/Detailed";

		// Synthetic filter column. It belongs to neither grid. The item filter prunes it to the
		// orders that carry the item, so every grid is filtered down to those orders.
		private const string OrderFilterKey = "__Order";

		/// <summary>
		/// Value of FromGenerated.DateVar that means no generated-from filter: it is sent to the
		/// procedure as DBNull and shown as Any on the parameters sheet.
		/// </summary>
		private const string NoGeneratedFilter = "19800101";
		/// <summary>
		/// In seconds, as CommandTimeout counts them, so the procedure gets up to 30 minutes.
		/// </summary>
		private const int DatabaseCommandTimeout = 1800;

		/// <summary>
		/// Shared wording for the no-results message and the row-count note, so both explain the
		/// shared-invoice exclusion the same way.
		/// </summary>
		private const string SharedInvoiceReason = "an addon, claim, credit or overage shares the invoice number";

		/// <summary>
		/// Cap on saved watermarks; RecordWatermark drops the oldest entries once the list grows
		/// past it.
		/// </summary>
		private const int MaxWatermarks = 24;

		/// <summary>
		/// The settings manager is also handed to both column-visibility helpers, so grid layouts
		/// and run inputs are saved through one instance.
		/// </summary>
		private readonly ReportExportService _exportService = new();
		private readonly UserSettingsManager _settingsManager = new();
		private readonly IAccessControlService _accessControlService;
		private readonly BoostDbContext _boostDbContext;
		private readonly IConfiguration _configuration;

		// One helper per grid: each is bound to one DataTable.
		private readonly ColumnFilterCoordinator _summaryCoordinator;
		private readonly ColumnFilterCoordinator _detailedCoordinator;

		/// <summary>
		/// Restarted on each keystroke, so the search reaches the coordinators 250 ms after typing
		/// stops; the item box waits 400 ms.
		/// </summary>
		private readonly DispatcherTimer _searchDebounce;
		private readonly DispatcherTimer _itemDebounce;
		/// <summary>
		/// OrderBand group names the user has collapsed in the billing-group grid; emptied whenever
		/// a different group is shown or the group is cleared.
		/// </summary>
		private readonly HashSet<string> _collapsedOrders = [];

		// (date range + generated-from filter, costing sequence) for "only orders costed since my last run".
		private readonly List<(string Range, long Sequence)> _watermarks = [];
		/// <summary>
		/// Billing group currently shown on its tab, or null; it also decides whether the Excel
		/// export adds a Billing Group sheet.
		/// </summary>
		private MarginBillingGroup? _billingGroup;

		/// <summary>
		/// Dataset of the last run that returned rows, with the labelled inputs of that run; a run
		/// with no rows leaves both as they were.
		/// </summary>
		private MarginReviewDataset? _dataset;
		private List<(string Label, string Value)> _runParameters = [];
		private bool _disposed;
		/// <summary>
		/// True only while a non-empty item search has matched orders; OnFiltersChanged reads it to
		/// tell a user-cleared order filter from one that was never set.
		/// </summary>
		private bool _itemFilterApplied;
		private ILoadingService? _globalLoadingService;

		// True while the inputs are reset in code, so their TextChanged handlers do
		// not debounce back into the coordinators.
		private bool _syncingUi;

		/// <summary>
		/// Builds one coordinator per grid, each with the same synthetic order filter keyed by
		/// OrderKey, and hooks both before the timers exist. DataContext is the control itself so
		/// the XAML can bind to it. Null dependencies throw straight away.
		/// </summary>
		public MarginReviewControl(
			BoostDbContext boostDbContext,
			IConfiguration configuration,
			IAccessControlService accessControlService)
		{
			_boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
			_accessControlService = accessControlService ?? throw new ArgumentNullException(nameof(accessControlService));
			_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

			InitializeComponent();
			DataContext = this;

			_summaryCoordinator = new ColumnFilterCoordinator(SummaryGrid, SummaryFilterBar);
			_summaryCoordinator.AddSyntheticFilter(OrderFilterKey, "Orders containing item", OrderKey);
			_detailedCoordinator = new ColumnFilterCoordinator(DetailedGrid, DetailedFilterBar);
			_detailedCoordinator.AddSyntheticFilter(OrderFilterKey, "Orders containing item", OrderKey);
			foreach (var coordinator in Coordinators)
			{
				coordinator.FiltersChanged += OnFiltersChanged;
				coordinator.ComputeFailed += OnComputeFailed;
			}

			_searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
			_searchDebounce.Tick += SearchDebounce_Tick;

			_itemDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
			_itemDebounce.Tick += ItemDebounce_Tick;
		}

		/// <summary>
		/// Yields the summary coordinator then the detailed one, so every loop over both touches
		/// them in that order.
		/// </summary>
		private IEnumerable<ColumnFilterCoordinator> Coordinators
		{
			get
			{
				yield return _summaryCoordinator;
				yield return _detailedCoordinator;
			}
		}

		/// <summary>
		/// Does its work synchronously and returns a completed task. Column layouts are restored
		/// before LoadSettings fills the inputs. The threshold button shows when either the feature
		/// or the sub-feature check passes. Any failure is reported in a message box rather than
		/// thrown to the host.
		/// </summary>
		public Task InitializeControlAsync()
		{
			try
			{
				SummaryColumnVisibility.SetSettingsManager(_settingsManager);
				SummaryColumnVisibility.Initialize(SummaryGrid, SummaryLayoutId, []);
				DetailedColumnVisibility.SetSettingsManager(_settingsManager);
				DetailedColumnVisibility.Initialize(DetailedGrid, DetailedLayoutId, []);

				LoadSettings();

				MaintainThresholdsButton.Visibility =
					_accessControlService.HasFeature("BOOST.CCNZCUSTOM.MARGINRULES") ||
					_accessControlService.HasSubFeature("BOOST.CCNZCUSTOM.MARGINRULES")
						? Visibility.Visible
						: Visibility.Collapsed;
			}
			catch (Exception ex)
			{
				_globalLoadingService?.Reset();
				BoostMessageBox.Show(
					$"Error initializing Margin Review report: {ex.Message}",
					"Error",
					BoostMessageBoxType.Warning,
					BoostMessageBoxButtons.OK);
			}

			return Task.CompletedTask;
		}

		public void SetGlobalLoadingService(ILoadingService globalLoadingService)
		{
			_globalLoadingService = globalLoadingService;
		}

		/// <summary>
		/// Safe to call more than once: the flag makes later calls return at once. Timers stop and
		/// coordinator events are unhooked before the coordinators are disposed, layouts are saved
		/// before cleanup, and SaveImmediately writes the settings before the tables are released.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;

			_searchDebounce.Stop();
			_itemDebounce.Stop();
			foreach (var coordinator in Coordinators)
			{
				coordinator.FiltersChanged -= OnFiltersChanged;
				coordinator.ComputeFailed -= OnComputeFailed;
				coordinator.Dispose();
			}
			SummaryColumnVisibility.SaveSettings();
			SummaryColumnVisibility.Cleanup();
			DetailedColumnVisibility.SaveSettings();
			DetailedColumnVisibility.Cleanup();
			_settingsManager.SaveImmediately();

			SummaryGrid.ItemsSource = null;
			DetailedGrid.ItemsSource = null;
			BillingGroupGrid.ItemsSource = null;
			_billingGroup = null;
			_dataset = null;
			GC.SuppressFinalize(this);
		}

		// The synthetic filter keys each row by its order's HeaderSeqNum.
		private static object OrderKey(DataRow row) => row["HeaderSeqNum"];

		/// <summary>
		/// Fills the inputs from saved settings. Without saved dates the range is the whole
		/// previous month: From is that month's first day and To is the day before this month's
		/// first day. FromGenerated keeps its own default unless a non-empty value was saved.
		/// </summary>
		private void LoadSettings()
		{
			var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);
			var today = DateTime.Today;
			var thisMonth = new DateTime(today.Year, today.Month, 1);
			var previousMonth = thisMonth.AddMonths(-1);
			FromDelivered.SetText(UserSettingsManager.GetValue<string>(settings, "FromDelivered",
				previousMonth.ToString("dd/MM/yy", CultureInfo.InvariantCulture)));
			ToDelivered.SetText(UserSettingsManager.GetValue<string>(settings, "ToDelivered",
				previousMonth.AddMonths(1).AddDays(-1).ToString("dd/MM/yy", CultureInfo.InvariantCulture)));

			var fromGenerated = UserSettingsManager.GetValue<string>(settings, "FromGenerated", "");
			if (fromGenerated.Length > 0)
			{
				FromGenerated.SetText(fromGenerated);
			}

			// Defaults only on first use; after that the saved choice wins.
			ExcludeCustomersCheckBox.IsChecked = UserSettingsManager.GetValue<bool>(settings, "ExcludeCustomers", true);
			ExcludeFeeOnlyCheckBox.IsChecked = UserSettingsManager.GetValue<bool>(settings, "ExcludeFeeOnly", true);
			SinceLastRunCheckBox.IsChecked = UserSettingsManager.GetValue<bool>(settings, "SinceLastRun", false);
			// Watermarks are stored as range=sequence pairs joined by semicolons. A pair without
			// exactly one '=' or whose sequence is not an integer is skipped, so an empty saved
			// string yields no entries.
			_watermarks.Clear();
			foreach (var watermark in UserSettingsManager.GetValue<string>(settings, "Watermarks", "").Split(';'))
			{
				var parts = watermark.Split('=');
				if (parts.Length == 2 &&
					long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence))
				{
					_watermarks.Add((parts[0], sequence));
				}
			}
		}

		/// <summary>
		/// Saves the inputs as typed and the watermarks in the range=sequence form LoadSettings
		/// parses; it runs on every run, including runs that return no rows.
		/// </summary>
		private void SaveSettings()
		{
			var settings = new Dictionary<string, object>
			{
				["FromDelivered"] = FromDelivered.DateInputControl?.Text ?? "",
				["ToDelivered"] = ToDelivered.DateInputControl?.Text ?? "",
				["FromGenerated"] = FromGenerated.DateInputControl?.Text ?? "",
				["ExcludeCustomers"] = ExcludeCustomersCheckBox.IsChecked == true,
				["ExcludeFeeOnly"] = ExcludeFeeOnlyCheckBox.IsChecked == true,
				["SinceLastRun"] = SinceLastRunCheckBox.IsChecked == true,
				["Watermarks"] = string.Join(';',
					from watermark in _watermarks select $"{watermark.Range}={watermark.Sequence.ToString(CultureInfo.InvariantCulture)}"),
			};
			_settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
		}

		// The generated filter is in the key so different filters keep separate "since last run"
		// boundaries.
		private string WatermarkRange(string from, string to) => $"{from}-{to}-{FromGenerated.DateVar}";

		/// <summary>
		/// Returns the sequence of the last entry for the range, or null when the range has never
		/// been recorded; RecordWatermark keeps one entry per range.
		/// </summary>
		private long? Watermark(string range)
		{
			var entry = _watermarks.FindLastIndex(w => w.Range == range);
			return entry < 0 ? null : _watermarks[entry].Sequence;
		}

		/// <summary>
		/// Null when the since-last-run box is clear, and also when it is ticked but this range and
		/// generated filter have no watermark yet, so a first ticked run returns every order in
		/// range.
		/// </summary>
		private long? SinceCostingSeq(string from, string to) =>
			SinceLastRunCheckBox.IsChecked == true ? Watermark(WatermarkRange(from, to)) : null;

		private void RecordWatermark(string range, int? maxCostingSeq)
		{
			// Never lower an existing watermark: an empty run (or one limited to older costings)
			// must not drag "since my last run" backwards and re-expose old work.
			var advanced = Math.Max(Watermark(range) ?? 0, maxCostingSeq ?? 0);
			// Example: an existing 500 and a run whose highest costing is 480 keeps 500; no entry
			// and a null run maximum give 0, and nothing is stored.
			if (advanced == 0)
			{
				return;
			}
			// Removing then appending moves the range to the end, so the list runs from least to
			// most recently recorded and the trim below drops the oldest ranges first.
			_watermarks.RemoveAll(w => w.Range == range);
			_watermarks.Add((range, advanced));
			if (_watermarks.Count > MaxWatermarks)
			{
				_watermarks.RemoveRange(0, _watermarks.Count - MaxWatermarks);
			}
		}

		/// <summary>
		/// RunFromInputsAsync catches its own failures, so nothing escapes this async void handler.
		/// </summary>
		private async void Run_Click(object sender, RoutedEventArgs e)
		{
			await RunFromInputsAsync();
		}

		/// <summary>
		/// Opens the rules dialog modally over this window. A save reruns the report with the
		/// current inputs only when a run has already produced a dataset, so the new thresholds
		/// show at once.
		/// </summary>
		private async void MaintainThresholds_Click(object sender, RoutedEventArgs e)
		{
			bool saved;
			try
			{
				var dialog = Boost.App.App.GetService<MarginRulesDialog>();
				dialog.Owner = Window.GetWindow(this);
				saved = dialog.ShowDialog() == true;
			}
			catch (Exception ex)
			{
				BoostMessageBox.Show(
					$"Error opening the threshold maintenance screen: {ex.Message}",
					"Error",
					BoostMessageBoxType.Warning,
					BoostMessageBoxButtons.OK);
				return;
			}

			if (saved && _dataset != null)
			{
				await RunFromInputsAsync();
			}
		}

		/// <summary>
		/// Validates the range, disables Run for the run's length and turns any failure into a
		/// message. The finally block re-enables Run and clears the loading overlay on every path,
		/// including the early return for a bad range.
		/// </summary>
		private async Task RunFromInputsAsync()
		{
			try
			{
				var from = FromDelivered.DateVar;
				var to = ToDelivered.DateVar;
				// Ordinal comparison of the DateVar strings, so the check relies on their text
				// sorting in date order.
				if (string.CompareOrdinal(from, to) > 0)
				{
					BoostMessageBox.Show(
						"Delivered From must be on or before Delivered To.",
						"Check the dates",
						BoostMessageBoxType.Warning,
						BoostMessageBoxButtons.OK);
					return;
				}

				RunButton.IsEnabled = false;
				await RunReportAsync(from, to);
			}
			catch (Exception ex)
			{
				_globalLoadingService?.Reset();
				BoostMessageBox.Show(
					$"Error running the Margin Review report: {ex.Message}",
					"Error",
					BoostMessageBoxType.Warning,
					BoostMessageBoxButtons.OK);
			}
			finally
			{
				RunButton.IsEnabled = true;
				_globalLoadingService?.Reset();
			}
		}

		/// <summary>
		/// Parameters and the watermark key are taken before the query, so they describe the
		/// boundary this run used. The watermark is then advanced and settings saved even when
		/// nothing came back.
		/// </summary>
		private async Task RunReportAsync(string from, string to)
		{
			_globalLoadingService?.ShowLoading("Running Margin Review report...");
			var run = Stopwatch.StartNew();
			var runParameters = DescribeParameters(from, to);
			var range = WatermarkRange(from, to);

			// Rules are read without change tracking; they are only handed to the classifier.
			var rules = await _boostDbContext.MarginRules.AsNoTracking().ToListAsync();

			var tables = await ExecuteProcAsync(from, to);

			_globalLoadingService?.ShowLoading("Classifying orders...");
			// Classification runs on a pool thread; the await resumes on the UI thread before any
			// control is touched.
			var dataset = await Task.Run(() =>
				MarginReviewDataset.Build(tables[0], tables[1], tables[2], tables[3], rules));
			AppLog.Info(
				$"Margin Review {from}-{to} in {run.ElapsedMilliseconds}ms: " +
				$"orders={tables[0].Rows.Count}, excluded={dataset.ExcludedCount}, " +
				$"sharedInvoice={dataset.SharedInvoiceCount}, " +
				$"lines={dataset.Detailed.Rows.Count}, groupMembers={dataset.Members.Rows.Count}");

			RecordWatermark(range, dataset.MaxCostingSeq);
			SaveSettings();

			// Returns before _dataset is replaced, so the previous run's dataset and filters stay
			// as they were while the results area is hidden.
			if (dataset.Summary.Rows.Count == 0)
			{
				ResultsContainer.Visibility = Visibility.Collapsed;
				_globalLoadingService?.Reset();
				BoostMessageBox.Show(
					NoResultsMessage(dataset),
					"No Results Found",
					BoostMessageBoxType.Information,
					BoostMessageBoxButtons.OK,
					Window.GetWindow(this));
				return;
			}

			_dataset = dataset;
			_runParameters = runParameters;
			// Inputs and the billing group from the previous run are cleared before the new tables
			// are bound, so stale item keys or a group from old data never apply to the new rows.
			ResetFilterInputs();
			ClearBillingGroup();

			_summaryCoordinator.SetSource(dataset.Summary);
			ApplyView(SummaryGrid, "BillingGroup, OrderNumber", null);

			_detailedCoordinator.SetSource(dataset.Detailed);
			ApplyView(DetailedGrid, "BillingGroup, OrderNumber, Line", "OrderBand");
			ResultsContainer.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Runs MR_Execute on the context's own connection, opening it only when it is not already
		/// open. The delivered range, the optional generated-from value, the since-last-run
		/// watermark and both exclusion boxes become parameters; a null watermark or the no-filter
		/// date is sent as DBNull.
		/// </summary>
		private async Task<DataTable[]> ExecuteProcAsync(string from, string to)
		{
			var connection = _boostDbContext.Database.GetDbConnection();
			if (connection.State != ConnectionState.Open)
			{
				await connection.OpenAsync();
			}

			await using var command = connection.CreateCommand();
			command.CommandText = "[dbo].[MR_Execute]";
			command.CommandType = CommandType.StoredProcedure;
			command.CommandTimeout = DatabaseCommandTimeout;
			var generated = FromGenerated.DateVar;
			// @DatabaseName comes from BoostConfig:ZenlavoDb in configuration.
			command.Parameters.Add(new SqlParameter("@DatabaseName", _configuration.GetSection("BoostConfig")["ZenlavoDb"]));
			command.Parameters.Add(new SqlParameter("@FromDelivered", from));
			command.Parameters.Add(new SqlParameter("@ToDelivered", to));
			command.Parameters.Add(new SqlParameter("@FromGenerated", generated == NoGeneratedFilter ? DBNull.Value : generated));
			command.Parameters.Add(new SqlParameter("@SinceCostingSeq", SqlDbType.Int)
			{
				Value = SinceCostingSeq(from, to) is long since ? (int)since : DBNull.Value,
			});
			command.Parameters.Add(new SqlParameter("@ExcludeCustomers", ExcludeCustomersCheckBox.IsChecked == true));
			command.Parameters.Add(new SqlParameter("@ExcludeFeeOnly", ExcludeFeeOnlyCheckBox.IsChecked == true));

			// The proc returns exactly four result sets, in this order.
			await using var reader = await command.ExecuteReaderAsync();
			var tables = new DataTable[4];
			// DataTable.Load reads one result set and moves the reader to the next, so each pass
			// fills the next table in order.
			for (var i = 0; i < tables.Length; i++)
			{
				tables[i] = new DataTable();
				tables[i].Load(reader);
			}
			return tables;
		}

		/// <summary>
		/// Picks the most specific reason for an empty run: shared-invoice exclusions first with
		/// the total of both counts, then option exclusions, then the since-last-run case. Example:
		/// 3 excluded and 2 shared gives All 5 orders, 3 by the exclusion options and 2 because of
		/// the shared invoice.
		/// </summary>
		private string NoResultsMessage(MarginReviewDataset dataset)
		{
			if (dataset.SharedInvoiceCount > 0)
			{
				return $"All {dataset.ExcludedCount + dataset.SharedInvoiceCount:N0} orders delivered in this range " +
					$"were left out: {dataset.ExcludedCount:N0} by the exclusion options and " +
					$"{dataset.SharedInvoiceCount:N0} because {SharedInvoiceReason}.";
			}
			if (dataset.ExcludedCount > 0)
			{
				return $"All {dataset.ExcludedCount:N0} orders delivered in this range were excluded by the exclusion options.";
			}
			return SinceLastRunCheckBox.IsChecked == true
				? "No orders have been costed since your last run for this date range."
				: "No orders were delivered in this date range.";
		}

		/// <summary>
		/// Sorts the grid's DataView and resets grouping on its default collection view; clearing
		/// first keeps repeated runs from stacking group descriptions. A grid whose ItemsSource is
		/// not a DataView is left untouched.
		/// </summary>
		private static void ApplyView(DataGrid grid, string sort, string? groupBy)
		{
			if (grid.ItemsSource is not DataView view)
			{
				return;
			}

			view.Sort = sort;
			var collection = CollectionViewSource.GetDefaultView(grid.ItemsSource);
			collection.GroupDescriptions.Clear();
			if (groupBy != null)
			{
				collection.GroupDescriptions.Add(new PropertyGroupDescription(groupBy));
			}
		}

		/// <summary>
		/// The box is blanked under _syncingUi so its handler does not restart the debounce; the
		/// pending search tick is stopped and the empty search goes straight to both coordinators.
		/// </summary>
		private void ResetFilterInputs()
		{
			_syncingUi = true;
			try
			{
				SearchTextBox.Text = "";
			}
			finally
			{
				_syncingUi = false;
			}
			ResetItemFilter();
			_searchDebounce.Stop();
			foreach (var coordinator in Coordinators)
			{
				coordinator.SearchText = "";
			}
		}

		/// <summary>
		/// Resets only the item inputs and flag; the order filter on the coordinators is left to
		/// the caller.
		/// </summary>
		private void ResetItemFilter()
		{
			_syncingUi = true;
			try
			{
				ItemTextBox.Text = "";
				ItemStatusText.Text = "";
			}
			finally
			{
				_syncingUi = false;
			}
			_itemFilterApplied = false;
			_itemDebounce.Stop();
		}

		// One case-insensitive pass over the Detailed rows. The distinct narrowing key is
		// HeaderSeqNum, so the same item on two orders expands to both.
		// Every coordinator's view is then narrowed to the qualifying orders.
		private void ApplyItemFilter()
		{
			if (_dataset == null)
			{
				return;
			}

			// The flag is cleared first, so it is true again only when the last branch finds
			// matches.
			var text = ItemTextBox.Text.Trim();
			_itemFilterApplied = false;
			if (text.Length == 0)
			{
				ItemStatusText.Text = "";
				foreach (var coordinator in Coordinators)
				{
					coordinator.SetFilter(OrderFilterKey, []);
				}
				return;
			}

			// Example: text "abc" matching lines on orders 7, 7 and 12 yields the set {"7", "12"},
			// and both grids narrow to orders 7 and 12. Lines with a null StyleItem never match.
			var keys = (from l in _dataset.Detailed.AsEnumerable()
					where l.Field<string>("StyleItem")?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true
					select l.Field<int>("HeaderSeqNum").ToString(CultureInfo.InvariantCulture))
				.ToHashSet();

			// A search that matches nothing shows the message but sets the same empty order filter
			// as blank text, and leaves the flag false.
			if (keys.Count == 0)
			{
				ItemStatusText.Text = $"No order has an item containing \"{text}\"";
				foreach (var coordinator in Coordinators)
				{
					coordinator.SetFilter(OrderFilterKey, []);
				}
				return;
			}

			ItemStatusText.Text = $"{keys.Count:N0} orders";
			_itemFilterApplied = true;
			foreach (var coordinator in Coordinators)
			{
				coordinator.SetFilter(OrderFilterKey, keys);
			}
		}

		// When a grid lets go of the order filter, the item filter is cleared on every grid.
		private void OnFiltersChanged(object? sender, EventArgs e)
		{
			// ResetItemFilter clears the flag before the other coordinators are reset, so the
			// FiltersChanged events raised by those SetFilter calls skip this branch instead of
			// resetting again.
			if (_itemFilterApplied &&
				sender is ColumnFilterCoordinator coordinator &&
				!coordinator.HasActiveFilter(OrderFilterKey))
			{
				ResetItemFilter();
				foreach (var other in Coordinators)
				{
					other.SetFilter(OrderFilterKey, []);
				}
			}
			// Counts are refreshed on every filter change, whichever branch ran.
			UpdateRowCounts();
		}

		/// <summary>
		/// Swaps each grid for its no-rows placeholder when its filters match nothing, then writes
		/// both tab counts and the status line for the selected tab; the exclusion note appears
		/// only with the summary count.
		/// </summary>
		private void UpdateRowCounts()
		{
			var summaryMatched = _summaryCoordinator.MatchedRowCount > 0;
			SummaryGrid.Visibility = summaryMatched ? Visibility.Visible : Visibility.Collapsed;
			SummaryNoRows.Visibility = summaryMatched ? Visibility.Collapsed : Visibility.Visible;
			var detailedMatched = _detailedCoordinator.MatchedRowCount > 0;
			DetailedGrid.Visibility = detailedMatched ? Visibility.Visible : Visibility.Collapsed;
			DetailedNoRows.Visibility = detailedMatched ? Visibility.Collapsed : Visibility.Visible;

			// Shared-invoice exclusions are named separately from the ones the options caused.
			var excluded = new List<string>();
			// Each count is named only when above zero; with both zero the note is empty.
			if (_dataset?.ExcludedCount is > 0 and var excludedByOptions)
			{
				excluded.Add($"{excludedByOptions:N0} excluded by the options");
			}
			if (_dataset?.SharedInvoiceCount is > 0 and var leftOut)
			{
				excluded.Add($"{leftOut:N0} left out because {SharedInvoiceReason}");
			}
			var excludedNote = excluded.Count > 0 ? $" ({string.Join(", ", excluded)})" : "";

			// Always both counts, not just the active tab's.
			SummaryTabCount.Text = $"{_summaryCoordinator.TotalRowCount:N0} orders";
			DetailedTabCount.Text = $"{_detailedCoordinator.TotalRowCount:N0} lines";

			// The billing-group tab shows the group's own order and line counts rather than filter
			// matches.
			if (ResultsTabControl.SelectedItem == BillingGroupTab)
			{
				RowCountText.Text = _billingGroup is { } group
					? $"Billing group {group.Name}: {group.OrderCount:N0} orders, {group.LineCount:N0} lines"
					: "";
			}
			else
			{
				RowCountText.Text = ResultsTabControl.SelectedItem == DetailedTab
					? $"Showing {_detailedCoordinator.MatchedRowCount:N0} of {_detailedCoordinator.TotalRowCount:N0} lines"
					: $"Showing {_summaryCoordinator.MatchedRowCount:N0} of {_summaryCoordinator.TotalRowCount:N0} orders{excludedNote}";
			}
		}

		/// <summary>
		/// Clears the loading overlay first so the warning is not hidden behind it.
		/// </summary>
		private void OnComputeFailed(object? sender, Exception ex)
		{
			_globalLoadingService?.Reset();
			BoostMessageBox.Show(
				$"The column filters could not be applied: {ex.Message}\n\nClear the filters and try again.",
				"Filter Error",
				BoostMessageBoxType.Warning,
				BoostMessageBoxButtons.OK);
		}

		/// <summary>
		/// Ignored while code resets the box. Stop then Start restarts the 250 ms interval, so only
		/// a pause in typing reaches the tick.
		/// </summary>
		private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_syncingUi)
			{
				return;
			}
			_searchDebounce.Stop();
			_searchDebounce.Start();
		}

		/// <summary>
		/// Stops itself so the timer fires once per pause, then gives both coordinators the same
		/// text.
		/// </summary>
		private void SearchDebounce_Tick(object? sender, EventArgs e)
		{
			_searchDebounce.Stop();
			foreach (var coordinator in Coordinators)
			{
				coordinator.SearchText = SearchTextBox.Text;
			}
		}

		private void ItemTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_syncingUi)
			{
				return;
			}
			_itemDebounce.Stop();
			_itemDebounce.Start();
		}

		/// <summary>
		/// Stops itself so the item filter is applied once per pause in typing.
		/// </summary>
		private void ItemDebounce_Tick(object? sender, EventArgs e)
		{
			_itemDebounce.Stop();
			ApplyItemFilter();
		}

		/// <summary>
		/// Inputs are reset first so no pending debounce tick can re-apply old text after the
		/// column filters are cleared.
		/// </summary>
		private void ClearFilters_Click(object sender, RoutedEventArgs e)
		{
			ResetFilterInputs();
			foreach (var coordinator in Coordinators)
			{
				coordinator.ClearAll();
			}
		}

		// Only the filter toolbar and the visible panel track the tab.
		// Filters stay on whichever coordinator they were applied to.
		private void ResultsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged is a routed event that also bubbles up from selectors inside the
			// tabs, such as the grids, so only the tab control's own changes are handled.
			if (e.OriginalSource != ResultsTabControl)
			{
				return;
			}
			var selected = ResultsTabControl.SelectedItem;
			var onBillingGroup = selected == BillingGroupTab;
			FilterToolbar.Visibility = onBillingGroup ? Visibility.Collapsed : Visibility.Visible;
			SummaryPanel.Visibility = selected == SummaryTab ? Visibility.Visible : Visibility.Collapsed;
			DetailedPanel.Visibility = selected == DetailedTab ? Visibility.Visible : Visibility.Collapsed;
			BillingGroupPanel.Visibility = onBillingGroup ? Visibility.Visible : Visibility.Collapsed;
			UpdateRowCounts();
		}

		/// <summary>
		/// Labelled inputs for the parameters sheet, taken before the run. The since-last-run row
		/// reads Yes only when the box is ticked and a watermark already existed for this range, so
		/// a first ticked run shows No.
		/// </summary>
		private List<(string Label, string Value)> DescribeParameters(string from, string to)
		{
			static string YesNo(CheckBox box) => box.IsChecked == true ? "Yes" : "No";
			return
			[
				("Delivered", $"{FromDelivered.DateInputControl?.Text} to {ToDelivered.DateInputControl?.Text}"),
				("Generated From", FromGenerated.DateVar == NoGeneratedFilter ? "Any" : FromGenerated.DateInputControl?.Text ?? ""),
				("Exclude listed customers", YesNo(ExcludeCustomersCheckBox)),
				("Exclude single-line fee orders", YesNo(ExcludeFeeOnlyCheckBox)),
				("Only orders costed since my last run", SinceCostingSeq(from, to) != null ? "Yes" : "No"),
			];
		}

		/// <summary>
		/// Text of a coordinator's active filters for the parameters sheet, or None when it has
		/// none.
		/// </summary>
		internal static string Describe(ColumnFilterCoordinator coordinator)
		{
			var summary = coordinator.BuildFilterSummary();
			return string.IsNullOrEmpty(summary) ? "None" : summary;
		}

		/// <summary>
		/// Maps each highlight label to the colour of its brand brush for the export. A flag whose
		/// brush is missing or not a solid brush gets no entry, so those rows are written
		/// uncoloured.
		/// </summary>
		private Dictionary<string, ClosedXML.Excel.XLColor> HighlightColors()
		{
			var colors = new Dictionary<string, ClosedXML.Excel.XLColor>();
			foreach (var (flag, brushKey) in new[]
			{
				(LineHighlight.NegativeCost, "Brand.Highlight.Yellow.Brush"),
				(LineHighlight.CostNoSale, "Brand.Highlight.Pink.Brush"),
				(LineHighlight.DiscountOnly, "Brand.Highlight.Orange.Brush"),
			})
			{
				if (BrandColor(brushKey) is { } color)
				{
					colors[MarginHighlight.Label(flag)] = color;
				}
			}
			return colors;
		}

		/// <summary>
		/// Converts a solid brush resource found from this control into an Excel colour, keeping
		/// its alpha; any other resource gives null.
		/// </summary>
		private ClosedXML.Excel.XLColor? BrandColor(string brushKey) =>
			TryFindResource(brushKey) is System.Windows.Media.SolidColorBrush brush
				? ClosedXML.Excel.XLColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B)
				: null;

		/// <summary>
		/// Builds a workbook with Parameters, Summary and Detailed sheets, plus a Billing Group
		/// sheet when a group is open.
		/// </summary>
		private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_dataset == null)
				{
					BoostMessageBox.Show("There is no data to export.", "Export Error",
						BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
					return;
				}

				var saveFileDialog = new SaveFileDialog
				{
					Filter = "Excel files (*.xlsx)|*.xlsx",
					DefaultExt = "xlsx",
					FileName = $"Margin Review Report {ExportFileNames.Date(DateTime.Now)}",
					InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
				};
				if (saveFileDialog.ShowDialog() != true)
				{
					return;
				}
				_globalLoadingService?.ShowLoading("Exporting to Excel...");

				// The export writes every FILTERED row in every column, not the displayed ones.
				var summary = (_summaryCoordinator.FilteredTable ?? _dataset.Summary).Copy();
				var detailed = (_detailedCoordinator.FilteredTable ?? _dataset.Detailed).Copy();
				// Tables are copied and the group, colours and band colour read on the UI thread,
				// so the work inside Task.Run uses a snapshot that later filter changes cannot
				// touch and needs no resource lookups. A coordinator with no filtered table falls
				// back to the full dataset table.
				var billingGroup = _billingGroup;
				var colors = HighlightColors();
				var bandColor = BrandColor("Brand.Border.Light.Brush");

				var excluded = _dataset.ExcludedCount;
				var sharedInvoice = _dataset.SharedInvoiceCount;
				List<(string Label, string Value)> parameters =
				[
					("Report Generated", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
					.. _runParameters,
					("Orders excluded by the options", excluded.ToString("N0", CultureInfo.InvariantCulture)),
					("Orders left out (shared invoice number)", sharedInvoice.ToString("N0", CultureInfo.InvariantCulture)),
					("Summary filters", Describe(_summaryCoordinator)),
					("Detailed filters", Describe(_detailedCoordinator)),
					("Billing Group sheet", billingGroup?.Name ?? "None - no billing group was open"),
					("Data Note", "Summary and Detailed hold the FILTERED rows shown on screen, with every column. Export Raw Data saves every row."),
				];

				// The workbook is built and saved on a pool thread; after the await the file is
				// opened with its default program and success is reported on the UI thread.
				await Task.Run(() =>
				{
					using var workbook = new ClosedXML.Excel.XLWorkbook();
					var configuration = ReportColumnConfigurations.GetMarginReviewColumnConfiguration();

					MarginReviewExport.WriteParameters(workbook.Worksheets.Add("Parameters"),
						"Margin Review Report", parameters);

					_exportService.ExportDataGridToWorksheet(SummaryGrid, workbook.Worksheets.Add("Summary"),
						configuration, summary, null, 1, 1, true);

					var detailedSheet = workbook.Worksheets.Add("Detailed");
					_exportService.ExportDataGridToWorksheet(DetailedGrid, detailedSheet,
						configuration, detailed, null, 1, 1, true);
					// Highlighting starts at row 2 and spans every used column, and is skipped
					// when no detailed rows survived the filters.
					if (detailed.Rows.Count > 0)
					{
						MarginReviewExport.ColorHighlightedRows(detailedSheet, detailed, 2,
							detailedSheet.LastColumnUsed().ColumnNumber(), colors);
					}

					if (billingGroup != null)
					{
						MarginReviewExport.WriteBillingGroup(workbook.Worksheets.Add("Billing Group"),
							billingGroup, colors, bandColor);
					}

					workbook.SaveAs(saveFileDialog.FileName);
				});

				_globalLoadingService?.Reset();
				Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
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
		/// Writes the selected tab's whole table to CSV, ignoring the column filters; the
		/// billing-group tab uses the open group's lines and puts its name in the file name. An
		/// empty or missing table stops before the save dialog.
		/// </summary>
		private async void ExportRawButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(DataGrid grid, DataTable? table, string label) = ResultsTabControl.SelectedItem == BillingGroupTab
					? (BillingGroupGrid, _billingGroup?.Lines, $"Billing Group {_billingGroup?.Name}")
					: ResultsTabControl.SelectedItem == DetailedTab
						? (DetailedGrid, _dataset?.Detailed, "Detailed")
						: (SummaryGrid, _dataset?.Summary, "Summary");
				if (table == null || table.Rows.Count == 0)
				{
					BoostMessageBox.Show("There is no data to export.", "Export Error",
						BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
					return;
				}

				var saveFileDialog = new SaveFileDialog
				{
					Filter = "CSV files (*.csv)|*.csv",
					DefaultExt = "csv",
					FileName = $"Margin Review {label} {ExportFileNames.Date(DateTime.Now)}.csv",
					InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
				};
				if (saveFileDialog.ShowDialog() != true)
				{
					return;
				}
				_globalLoadingService?.ShowLoading("Exporting to CSV...");

				await _exportService.ExportUnifiedDataGridToCsvAsync(grid, saveFileDialog.FileName,
					table, null);

				_globalLoadingService?.Reset();
				Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
				BoostMessageBox.Show("Export completed successfully!", "Export Complete",
					BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
			}
			catch (Exception ex)
			{
				_globalLoadingService?.Reset();
				BoostMessageBox.Show($"Error exporting to CSV: {ex.Message}", "Export Error",
					BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Takes over clicks on a cell of the BillingGroup column in either grid. Marking the event
		/// handled stops the grid's own handling of that click, and the group opens through the
		/// dispatcher so the tab switch runs after the current mouse input has finished.
		/// </summary>
		private void ReportGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var cell = Boost.App.UI.Components.VisualTreeSearch.FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
			if (cell?.Column.SortMemberPath != "BillingGroup")
			{
				return;
			}
			if (cell.DataContext is not DataRowView rowView)
			{
				return;
			}
			e.Handled = true;
			var headerSeqNum = rowView.Row.Field<int>("HeaderSeqNum");
			Dispatcher.InvokeAsync(() => ShowBillingGroup(headerSeqNum));
		}

		/// <summary>
		/// Shows the clicked order's billing group, grouped by OrderBand, and switches to its tab.
		/// Collapsed orders are forgotten because they belonged to the previous group. A failure is
		/// reported in a message box.
		/// </summary>
		private void ShowBillingGroup(int headerSeqNum)
		{
			if (_dataset == null)
			{
				return;
			}
			try
			{
				var group = _dataset.BillingGroupOf(headerSeqNum);
				_billingGroup = group;
				_collapsedOrders.Clear();

				BillingGroupGrid.ItemsSource = group.Lines.DefaultView;
				var collection = CollectionViewSource.GetDefaultView(BillingGroupGrid.ItemsSource);
				collection.GroupDescriptions.Clear();
				collection.GroupDescriptions.Add(new PropertyGroupDescription("OrderBand"));

				BillingGroupTabName.Text = group.Name;
				BillingGroupBandText.Text = group.Band;
				BillingGroupNoSelection.Visibility = Visibility.Collapsed;
				BillingGroupToolbar.Visibility = Visibility.Visible;
				BillingGroupGrid.Visibility = Visibility.Visible;
				ResultsTabControl.SelectedItem = BillingGroupTab;
				UpdateRowCounts();
			}
			catch (Exception ex)
			{
				BoostMessageBox.Show($"The billing group could not be shown: {ex.Message}",
					"Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Empties the billing-group tab and, if it is selected, moves the selection to Summary so
		/// the user is not left on a blank tab.
		/// </summary>
		private void ClearBillingGroup()
		{
			_billingGroup = null;
			_collapsedOrders.Clear();
			BillingGroupGrid.ItemsSource = null;
			BillingGroupTabName.Text = "";
			BillingGroupNoSelection.Visibility = Visibility.Visible;
			BillingGroupToolbar.Visibility = Visibility.Collapsed;
			BillingGroupGrid.Visibility = Visibility.Collapsed;
			if (ResultsTabControl.SelectedItem == BillingGroupTab)
			{
				ResultsTabControl.SelectedItem = SummaryTab;
			}
		}

		// Group expanders are reused as the view regroups, so the remembered expansion is
		// restored both when one loads and when its group changes.
		private void BillingGroupExpander_Loaded(object sender, RoutedEventArgs e) => RestoreExpansion(sender);

		private void BillingGroupExpander_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
			RestoreExpansion(sender);

		/// <summary>
		/// Expands an order group's expander unless the user collapsed its OrderBand name.
		/// IsExpanded is written only when it differs, so no needless Expanded or Collapsed event
		/// is raised. Groups whose name is not a string are ignored.
		/// </summary>
		private void RestoreExpansion(object sender)
		{
			if (sender is not Expander expander || expander.DataContext is not CollectionViewGroup group ||
				group.Name is not string orderNumber)
			{
				return;
			}
			var shouldExpand = !_collapsedOrders.Contains(orderNumber);
			if (expander.IsExpanded != shouldExpand)
			{
				expander.IsExpanded = shouldExpand;
			}
		}

		/// <summary>
		/// Expanded and Collapsed keep _collapsedOrders in step with the user; when
		/// RestoreExpansion sets IsExpanded they just record the same state again.
		/// </summary>
		private void BillingGroupExpander_Expanded(object sender, RoutedEventArgs e)
		{
			if (sender is Expander { DataContext: CollectionViewGroup { Name: string order } })
			{
				_collapsedOrders.Remove(order);
			}
		}

		private void BillingGroupExpander_Collapsed(object sender, RoutedEventArgs e)
		{
			if (sender is Expander { DataContext: CollectionViewGroup { Name: string order } })
			{
				_collapsedOrders.Add(order);
			}
		}

		/// <summary>
		/// Marks every OrderBand in the open group as collapsed and refreshes the view; the
		/// regenerated expanders then read the set in RestoreExpansion.
		/// </summary>
		private void CollapseAll_Click(object sender, RoutedEventArgs e)
		{
			if (_billingGroup == null)
			{
				return;
			}
			_collapsedOrders.UnionWith(_billingGroup.Lines.AsEnumerable().Select(l => l.Field<string>("OrderBand")));
			RefreshBillingGroupExpanders();
		}

		/// <summary>
		/// Forgets every collapse, then refreshes so every group reopens.
		/// </summary>
		private void ExpandAll_Click(object sender, RoutedEventArgs e)
		{
			_collapsedOrders.Clear();
			RefreshBillingGroupExpanders();
		}

		/// <summary>
		/// Refreshing the default view regroups the grid, which loads or re-targets the expanders
		/// and so runs RestoreExpansion for each.
		/// </summary>
		private void RefreshBillingGroupExpanders()
		{
			if (BillingGroupGrid.ItemsSource != null)
			{
				CollectionViewSource.GetDefaultView(BillingGroupGrid.ItemsSource).Refresh();
			}
		}
	}
}
