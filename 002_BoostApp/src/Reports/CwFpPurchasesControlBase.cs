/*
 * Implements a WPF report control that loads franchise-partner purchase figures for a date range,
 * shows a summary grid with totals, shows one partner's product detail on demand, and exports both
 * to an Excel workbook. A subclass must first hand over its XAML elements through BindElements.
 * InitializeControlAsync then reads the fiscal-year start month and restores the saved date range.
 * Run_Click fetches summary and detail rows in parallel through the abstract fetch methods,
 * converts them to DataTables, and keeps every detail row in memory, so choosing a partner filters
 * locally without another query. ExportToExcel_Click copies the current tables and writes them
 * with ClosedXML on a background thread, leaving out privileged columns when ShowPrivilegedColumns
 * is false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ClosedXML.Excel;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Reports
{
    /// <summary>
    /// Shared spine for the Franchise Partner Chargeable Work (CW) Purchases report.
    /// 
    /// This class owns all logic that is identical between the privileged (admin) and
    /// non-privileged (franchise user) variants of the report:
    /// <list type="bullet">
    /// <item><description>FY-aware date range loading and settings persistence</description></item>
    /// <item><description>Run / Export orchestration</description></item>
    /// <item><description>Franchise-partner dropdown population and filtering</description></item>
    /// <item><description>Summary + detail DataTable building</description></item>
    /// <item><description>ClosedXML-based Excel export</description></item>
    /// <item><description>Standard user-control lifecycle (loading, clear focus, disposal)</description></item>
    /// </list>
    /// 
    /// Concrete subclasses supply the data source. The grids' columns bind to the
    /// DataTable column names produced from the query results, so the two variants
    /// simply acquire different columns by virtue of different data.
    /// 
    /// Derived classes must:
    /// <list type="number">
    /// <item><description>Override <see cref="ShowPrivilegedColumns"/> — gates Cost of Goods in summary totals and detail columns, and the Cost/GP portion of the detail grid's per-product-code header.</description></item>
    /// <item><description>Override <see cref="SettingsIdentifier"/> — must be unique per subclass for save/restore of date range settings.</description></item>
    /// <item><description>Override <see cref="FetchSummaryAsync"/> and <see cref="FetchDetailAsync"/> — call the appropriate stored procedure.</description></item>
    /// <item><description>Override <see cref="CaptureElements"/> to locate the variant's named elements.</description></item>
    /// </list>
    /// 
    /// The constructor receives BoostDbContext and IBoostDbContextFactory directly, with
    /// UserSettingsManager instantiated directly rather than injected.
    /// </summary>
    public abstract class CwFpPurchasesControlBase : System.Windows.Controls.UserControl, IReportControl, IDisposable
    {
        #region Protected Fields

        /// <summary>
        /// Key of the BoostOptions row whose Value holds the fiscal year's first month as text,
        /// read once in LoadFYStartMonthAsync.
        /// </summary>
        private const string FYFirstMonthParameter = "FY_FirstMonth";

        protected readonly BoostDbContext _boostDbContext;
        /// <summary>
        /// Factory used to create a short-lived context for the fiscal-month lookup, separate from
        /// the injected context.
        /// </summary>
        protected readonly IBoostDbContextFactory _dbContextFactory;
        private readonly UserSettingsManager _settingsManager;

        private ILoadingService _globalLoadingService;
        /// <summary>
        /// Detail rows for all partners from the last successful run.
        /// PartnerComboBox_SelectionChanged filters this list by CustSeqNum, so a partner change
        /// never queries the database. It stays null until the first run, and the selection handler
        /// checks for that.
        /// </summary>
        private List<dynamic> _allDetailResults;
        /// <summary>
        /// Summary table bound to the summary grid. A null or empty table hides the totals row and
        /// makes Export refuse with a "no data" message.
        /// </summary>
        private DataTable _summaryDataTable;
        /// <summary>
        /// Full detail table for the partner most recently shown, before its rows are filtered to
        /// Product Total and Color Detail. Export writes this table, so the exported detail sheet
        /// also includes Product Code Total rows and plain product codes.
        /// </summary>
        private DataTable _currentDetailDataTable;
        /// <summary>
        /// Month number from 1 to 12. It starts at 4 and is replaced only by a valid BoostOptions
        /// value.
        /// </summary>
        private int _fyStartMonth;
        /// <summary>
        /// Makes Dispose idempotent, so a second call does not dispose the tables again.
        /// </summary>
        private bool _disposed;

        // Named element references — handed over by the subclass through BindElements()
        private System.Windows.Controls.Expander _parametersExpander;
        private System.Windows.Controls.TextBlock _toggleArrowText;
        private DateRangePresetSelector _dateRangeSelector;
        private System.Windows.Controls.Button _runButton;
        private System.Windows.UIElement _resultsContainer;
        private System.Windows.Controls.DataGrid _summaryGrid;
        private System.Windows.UIElement _summaryTotalsRow;
        private System.Windows.Documents.Run _totalMaterialChargeValue;
        private System.Windows.Documents.Run _totalServiceChargeValue;
        private System.Windows.Documents.Run _totalMiscChargeValue;
        private System.Windows.Documents.Run _totalCostOfGoodsValue;
        private System.Windows.Documents.Run _totalPurchasesValue;
        private System.Windows.Controls.ComboBox _partnerComboBox;
        private System.Windows.Controls.DataGrid _detailGrid;
        private System.Windows.UIElement _noDetailMessage;
        private System.Windows.Controls.TextBlock _parameterInfoTextBlock;

        #endregion

        #region Abstract / Virtual Members

        /// <summary>
        /// True for the privileged (admin) variant — includes Cost of Goods in summary and
        /// detail. False for the non-privileged (franchise user) variant.
        /// </summary>
        protected abstract bool ShowPrivilegedColumns { get; }

        /// <summary>
        /// Identifier used by UserSettingsManager to persist date range settings for this
        /// control type. MUST be unique per subclass to prevent settings collision between variants.
        /// </summary>
        protected abstract string SettingsIdentifier { get; }

        /// <summary>
        /// Calls the summary stored procedure. Returns a list of dynamic rows matching the
        /// summary result shape for this variant.
        /// </summary>
        protected abstract Task<List<dynamic>> FetchSummaryAsync(string startDate, string endDate);

        /// <summary>
        /// Calls the detail stored procedure. Returns a list of dynamic rows matching the
        /// detail result shape for this variant.
        /// </summary>
        protected abstract Task<List<dynamic>> FetchDetailAsync(string startDate, string endDate);

        /// <summary>
        /// Derived classes locate the named elements declared in their XAML here.
        /// The base class does NOT call this.
        /// </summary>
        protected abstract void CaptureElements();

        #endregion

        #region Constructor

        /// <summary>
        /// Both data dependencies are required and throw ArgumentNullException when null. The
        /// settings manager is created here rather than passed in. The fiscal month defaults to 4
        /// until InitializeControlAsync loads the configured value.
        /// </summary>
        protected CwFpPurchasesControlBase(
            BoostDbContext boostDbContext,
            IBoostDbContextFactory dbContextFactory)
        {
            _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _settingsManager = new UserSettingsManager();
            _fyStartMonth = 4;
        }

        #endregion

        #region IReportControl — InitializeControlAsync

        /// <summary>
        /// Expands the parameters and sets the arrow to match, then loads the fiscal month and
        /// restores saved settings. Any failure shows a warning and is rethrown to the caller. The
        /// finally block resets the loading overlay on both paths.
        /// </summary>
        public async Task InitializeControlAsync()
        {
            try
            {
                _globalLoadingService?.ShowLoading("Initializing report...");

                // Start with parameters visible (report is fresh, nothing displayed yet)
                _parametersExpander.IsExpanded = true;
                _toggleArrowText.Text = "▲";

                // Order matters here: the selector receives the fiscal start month before
                // LoadSettings assigns a saved preset to it.
                await LoadFYStartMonthAsync();
                _dateRangeSelector.FyFirstMonth = _fyStartMonth;
                LoadSettings();
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show(
                    $"Error initializing report: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Warning);
                // Rethrowing lets the host see the initialization failure as well as the user; the
                // loading overlay is still reset by the finally block.
                throw;
            }
            finally
            {
                _globalLoadingService?.Reset();
            }
        }

        /// <summary>
        /// Optional dependency. Every use of the service is null-conditional, so if this is never
        /// called the report runs without a loading overlay.
        /// </summary>
        public void SetGlobalLoadingService(ILoadingService globalLoadingService)
        {
            _globalLoadingService = globalLoadingService;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes only the summary table and the latest detail table; the in-memory detail row
        /// list is simply left to the garbage collector.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _summaryDataTable?.Dispose();
            _currentDetailDataTable?.Dispose();
        }

        #endregion

        #region Constructor-time element binding — called by subclass XAML code-behind

        /// <summary>
        /// Subclass calls this after InitializeComponent to hand over references to its
        /// named elements. Keeps all UI lookups out of the shared logic path.
        /// </summary>
        protected void BindElements(
            System.Windows.Controls.Expander parametersExpander,
            System.Windows.Controls.TextBlock toggleArrowText,
            Boost.App.UI.Components.DateRangePresetSelector dateRangeSelector,
            System.Windows.Controls.Button runButton,
            System.Windows.UIElement resultsContainer,
            System.Windows.Controls.DataGrid summaryGrid,
            System.Windows.UIElement summaryTotalsRow,
            System.Windows.Documents.Run totalMaterialChargeValue,
            System.Windows.Documents.Run totalServiceChargeValue,
            System.Windows.Documents.Run totalMiscChargeValue,
            System.Windows.Documents.Run totalCostOfGoodsValue,
            System.Windows.Documents.Run totalPurchasesValue,
            System.Windows.Controls.ComboBox partnerComboBox,
            System.Windows.Controls.DataGrid detailGrid,
            System.Windows.UIElement noDetailMessage,
            System.Windows.Controls.TextBlock parameterInfoTextBlock)
        {
            // Every method below reads these fields directly, so BindElements must run before
            // initialization and before any handler fires. Only the Cost of Goods total is
            // null-checked (in UpdateSummaryTotals), so that is the only element a variant may
            // leave unbound.
            _parametersExpander = parametersExpander;
            _toggleArrowText = toggleArrowText;
            _dateRangeSelector = dateRangeSelector;
            _runButton = runButton;
            _resultsContainer = resultsContainer;
            _summaryGrid = summaryGrid;
            _summaryTotalsRow = summaryTotalsRow;
            _totalMaterialChargeValue = totalMaterialChargeValue;
            _totalServiceChargeValue = totalServiceChargeValue;
            _totalMiscChargeValue = totalMiscChargeValue;
            _totalCostOfGoodsValue = totalCostOfGoodsValue;
            _totalPurchasesValue = totalPurchasesValue;
            _partnerComboBox = partnerComboBox;
            _detailGrid = detailGrid;
            _noDetailMessage = noDetailMessage;
            _parameterInfoTextBlock = parameterInfoTextBlock;
        }

        #endregion

        #region Loading & Settings

        /// <summary>
        /// Reads the configured first month through a fresh context that is disposed on exit. A
        /// missing, non-numeric or out-of-range value leaves the current month in place. Any
        /// exception, such as a database failure, forces the default 4.
        /// </summary>
        private async Task LoadFYStartMonthAsync()
        {
            try
            {
                await using var dbContext = _dbContextFactory.CreateDbContext();
                var fyValue = await dbContext.BoostOptions
                    .Where(o => o.Parameter == FYFirstMonthParameter)
                    .Select(o => o.Value)
                    .FirstOrDefaultAsync();

                // For example, "7" gives 7, while "13", "0", "abc" and null all keep the existing
                // value, which is 4 on a first load.
                if (fyValue != null && int.TryParse(fyValue, out int month) && month >= 1 && month <= 12)
                    _fyStartMonth = month;
            }
            catch
            {
                _fyStartMonth = 4;
            }
        }

        /// <summary>
        /// Restores the preset and the custom From/To texts saved under SettingsIdentifier. An
        /// empty store or a missing or unparsable "Preset" value skips restoring entirely, so the
        /// custom dates are applied only when a valid preset exists. Blank saved dates are ignored
        /// and the selector keeps its own values.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var settings = _settingsManager.LoadWindowSettings(SettingsIdentifier);
                if (settings.Count == 0)
                    return;

                if (!settings.TryGetValue("Preset", out var preset) || preset is not string presetStr ||
                    !Enum.TryParse<DateRangePreset>(presetStr, out var selectedPreset))
                    return;

                if (settings.TryGetValue("CustomFromDate", out var fromDate) &&
                    fromDate is string fromStr && !string.IsNullOrWhiteSpace(fromStr))
                    _dateRangeSelector.CustomFromDate.SetText(fromStr);

                if (settings.TryGetValue("CustomToDate", out var toDate) &&
                    toDate is string toStr && !string.IsNullOrWhiteSpace(toStr))
                    _dateRangeSelector.CustomToDate.SetText(toStr);

                // The preset is assigned last, after both custom date texts have been set.
                _dateRangeSelector.SelectedPreset = selectedPreset;
            }
            catch (Exception)
            {
                // Silently fall back to first-run defaults on any load failure.
            }
        }

        /// <summary>
        /// Saves the preset name and both custom date texts under SettingsIdentifier. It is called
        /// only after a successful run, so a failed run does not overwrite the previous settings.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // When a custom date has no input control, the date's DefaultDisplay text is saved
                // instead, so both keys are always written.
                var settings = new Dictionary<string, object>
                {
                    ["Preset"] = _dateRangeSelector.SelectedPreset.ToString(),
                    ["CustomFromDate"] = _dateRangeSelector.CustomFromDate.DateInputControl?.Text
                        ?? _dateRangeSelector.CustomFromDate.DefaultDisplay,
                    ["CustomToDate"] = _dateRangeSelector.CustomToDate.DateInputControl?.Text
                        ?? _dateRangeSelector.CustomToDate.DefaultDisplay
                };

                _settingsManager.SaveWindowSettings(SettingsIdentifier, settings);
            }
            catch (Exception)
            {
                // Silently ignore — settings persistence is a non-critical convenience feature.
            }
        }

        #endregion

        #region Button Click Handlers

        /// <summary>
        /// Disables Run and shows a wait cursor and overlay, fetches summary and detail through the
        /// subclass, rebuilds the summary grid, totals and partner list, then resets the detail
        /// area and collapses the parameters. Errors are reported in a message box. The finally
        /// block always restores the cursor, resets the overlay and re-enables Run.
        /// </summary>
        protected async void Run_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _runButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                _globalLoadingService?.ShowLoading("Running report...");

                string startDate = _dateRangeSelector.StartDate;
                string endDate = _dateRangeSelector.EndDate;

                // Two independent stored procedure calls — fetch in parallel.
                Task<List<dynamic>> summaryTask = FetchSummaryAsync(startDate, endDate);
                Task<List<dynamic>> detailTask = FetchDetailAsync(startDate, endDate);

                // If either fetch throws, the await rethrows and the catch below reports it;
                // nothing on screen has changed at that point.
                await Task.WhenAll(summaryTask, detailTask);

                // Reading Result cannot block here, because WhenAll has already completed both
                // tasks.
                var summaryResults = summaryTask.Result;
                _allDetailResults = detailTask.Result;

                // Build and display summary
                _summaryDataTable = ConvertToDataTable(summaryResults);
                // Binding the DefaultView lets the grid sort without changing the underlying
                // table.
                _summaryGrid.ItemsSource = _summaryDataTable.DefaultView;
                UpdateSummaryTotals();

                // Populate partner dropdown from summary results
                PopulatePartnerDropdown(summaryResults);

                // Update date info label
                _parameterInfoTextBlock.Text =
                    $"Date Range: {_dateRangeSelector.SelectedPresetDisplayName} | " +
                    $"{CwFpPurchasesRules.FormatDateDisplay(startDate)} to {CwFpPurchasesRules.FormatDateDisplay(endDate)}";

                // Reset detail area
                _detailGrid.Visibility = Visibility.Collapsed;
                // Detail always starts hidden after a run, because the previous partner's detail
                // belongs to the old results.
                _noDetailMessage.Visibility = Visibility.Visible;
                // Clearing the selection goes through PartnerComboBox_SelectionChanged, which
                // keeps the placeholder visible since no int value is selected.
                _partnerComboBox.SelectedIndex = -1;

                // Show results, auto-collapse parameters
                _resultsContainer.Visibility = Visibility.Visible;
                // The parameters collapse and the arrow flips to match; ExpanderToggleButton_Click
                // keeps the two in step the same way.
                _parametersExpander.IsExpanded = false;
                _toggleArrowText.Text = "▼";

                SaveSettings();
            }
            catch (Exception ex)
            {
                // The cursor is also cleared in finally. The early return still runs finally, so
                // the overlay and Run button are restored after an error too.
                Mouse.OverrideCursor = null;
                BoostMessageBox.Show(
                    $"Error running report: {ex.Message}",
                    "Error",
                    BoostMessageBoxType.Error);
                return;
            }
            finally
            {
                // Ensure loading is fully reset regardless of success/failure.
                Mouse.OverrideCursor = null;
                _globalLoadingService?.Reset();
                _runButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sums each currency column of the summary table and writes the results as
        /// culture-formatted currency. DBNull cells are skipped, so the values 10.00, DBNull and
        /// 5.50 total 15.50. An empty or missing table hides the totals row instead.
        /// </summary>
        private void UpdateSummaryTotals()
        {
            if (_summaryDataTable == null || _summaryDataTable.Rows.Count == 0)
            {
                _summaryTotalsRow.Visibility = Visibility.Collapsed;
                return;
            }

            var rows = _summaryDataTable.AsEnumerable();

            // Convert.ToDecimal accepts any numeric cell type. A summary table without the named
            // column throws here, so every variant's summary must include the columns used below.
            decimal SumColumn(string columnName) =>
                rows.Where(r => r[columnName] != DBNull.Value)
                    .Sum(r => Convert.ToDecimal(r[columnName]));

            _totalMaterialChargeValue.Text = SumColumn("Materials").ToString("C2");
            _totalServiceChargeValue.Text = SumColumn("ServiceCharge").ToString("C2");
            _totalMiscChargeValue.Text = SumColumn("MiscCharge").ToString("C2");

            // The Cost of Goods total is filled only for the privileged variant, and only when its
            // element was bound; otherwise that column is never read.
            if (ShowPrivilegedColumns && _totalCostOfGoodsValue != null)
                _totalCostOfGoodsValue.Text = SumColumn("CostOfGoods").ToString("C2");

            _totalPurchasesValue.Text = SumColumn("Sales").ToString("C2");
            _summaryTotalsRow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one dropdown item per summary row, sorted by partner name. Each row must expose
        /// CustSeqNum as an int and FranchisePartner as a string through IDictionary; any other
        /// value type makes the cast throw, and the error reaches Run_Click's handler. Repeated
        /// partners are not merged.
        /// </summary>
        private void PopulatePartnerDropdown(List<dynamic> summaryResults)
        {
            var partners = summaryResults
                .Select(r => new
                {
                    CustSeqNum = (int)((IDictionary<string, object>)r)["CustSeqNum"],
                    FranchisePartner = (string)((IDictionary<string, object>)r)["FranchisePartner"]
                })
                .OrderBy(p => p.FranchisePartner)
                .ToList();

            _partnerComboBox.ItemsSource = partners;
        }

        protected void PartnerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The detail is shown only when SelectedValue is a boxed int and a run has loaded
            // detail rows. No selection, including the reset to index -1 after each run, shows the
            // placeholder instead.
            if (_partnerComboBox.SelectedValue is not int selectedCustSeqNum || _allDetailResults == null)
            {
                _detailGrid.Visibility = Visibility.Collapsed;
                _noDetailMessage.Visibility = Visibility.Visible;
                return;
            }

            // Rows whose CustSeqNum is missing from the int check, for example DBNull or another
            // numeric type, never match a selection.
            var filteredResults = _allDetailResults
                .Where(r =>
                {
                    var dict = (IDictionary<string, object>)r;
                    return dict["CustSeqNum"] is int seq && seq == selectedCustSeqNum;
                })
                .ToList();

            DisplayDetailData(filteredResults);
        }

        #endregion

        #region Data Conversion

        /// <summary>
        /// Turns one partner's detail rows into a grouped grid. Product Code Total rows supply
        /// per-code figures that are appended to the ProductCode text of the visible rows. Only
        /// Product Total and Color Detail rows are shown, grouped by that enriched ProductCode, so
        /// the appended figures show up in each group's key.
        /// </summary>
        private void DisplayDetailData(List<dynamic> partnerDetails)
        {
            var detailTable = ConvertToDataTable(partnerDetails);
            // The unfiltered, unenriched table is kept for export, while the grid gets the
            // modified copy built below.
            _currentDetailDataTable = detailTable;

            // Extract Product Code Total rows for per-product code summary injection.
            var productCodeTotals = detailTable.AsEnumerable()
                .Where(r => r["LevelType"].ToString() == "Product Code Total")
                .ToDictionary(
                    r => r["ProductCode"].ToString() ?? "",
                    r =>
                    {
                        // The keys are Product Code Total rows' ProductCode text; a repeated code
                        // among those rows makes ToDictionary throw. Each value holds Purchases
                        // from ProductSales, with DBNull read as 0.
                        decimal purchases = r["ProductSales"] != DBNull.Value ? Convert.ToDecimal(r["ProductSales"]) : 0m;
                        // For the non-privileged variant, cost and GP are fixed at zero, so those
                        // columns are never read from the table.
                        if (!ShowPrivilegedColumns)
                            return new { Cost = 0m, GpDollars = 0m, GpPercent = 0m, Purchases = purchases };

                        return new
                        {
                            Cost = r["ProductCost"] != DBNull.Value ? Convert.ToDecimal(r["ProductCost"]) : 0m,
                            GpDollars = r["GP_Dollars"] != DBNull.Value ? Convert.ToDecimal(r["GP_Dollars"]) : 0m,
                            GpPercent = r["GP_Percent"] != DBNull.Value ? Convert.ToDecimal(r["GP_Percent"]) : 0m,
                            Purchases = purchases
                        };
                    });

            // Filter to show only Product Total and Color Detail rows.
            var filteredRows = detailTable.AsEnumerable()
                .Where(r =>
                {
                    // Only these two level types reach the grid; every other level, including the
                    // Product Code Total rows used above, is dropped.
                    string levelType = r["LevelType"].ToString();
                    return levelType == "Product Total" || levelType == "Color Detail";
                })
                .ToList();

            // Clone copies the schema only, and ImportRow copies each row, so the enrichment below
            // does not touch detailTable.
            var filteredTable = detailTable.Clone();
            foreach (var row in filteredRows)
                filteredTable.ImportRow(row);

            // Enrich Product Total rows with per-product-code summary totals.
            // Privileged report: includes GP summary. Non-privileged: Purchases only.
            foreach (DataRow row in filteredTable.Rows)
            {
                string productCode = row["ProductCode"].ToString() ?? "";
                // Rows with an empty code, or a code that has no Product Code Total row, keep
                // their ProductCode unchanged.
                if (productCode.Length > 0 && productCodeTotals.TryGetValue(productCode, out var totals))
                {
                    // For example, code "AB12" with purchases 1234.5 becomes "AB12     Purchases:
                    // $1,234.50" in a US culture. All rows of one code get the same text, so they
                    // still group together.
                    row["ProductCode"] = ShowPrivilegedColumns
                        ? $"{productCode}     Cost: {totals.Cost:C2}  |  GP: {totals.GpDollars:C2} ({totals.GpPercent:P2})  |  Purchases: {totals.Purchases:C2}"
                        : $"{productCode}     Purchases: {totals.Purchases:C2}";
                }
            }

            var collectionView = new System.Windows.Data.ListCollectionView(filteredTable.DefaultView);
            // Grouping uses the rewritten ProductCode, so each group header carries the code and
            // its totals.
            collectionView.GroupDescriptions?.Add(new System.Windows.Data.PropertyGroupDescription("ProductCode"));
            _detailGrid.ItemsSource = collectionView;
            _detailGrid.Visibility = Visibility.Visible;
            _noDetailMessage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a list of dynamic results into a DataTable. Column types are inferred
        /// from the first row.
        /// </summary>
        private static DataTable ConvertToDataTable(List<dynamic> results)
        {
            // Maps each dynamic row through IDictionary into a DataTable with one column per key
            // of the first row. An empty list gives a table with no columns, which the callers
            // then treat as having no rows.
            var dt = new DataTable();
            if (results.Count == 0) return dt;

            var firstRow = (IDictionary<string, object>)results[0];
            foreach (var key in firstRow.Keys)
            {
                var value = firstRow[key];
                // A column whose first value is null becomes an object column that accepts any
                // type. Otherwise the column takes the first row's runtime type, and later values
                // must convert to it.
                Type type = value?.GetType() ?? typeof(object);
                dt.Columns.Add(key, type);
            }

            foreach (var row in results)
            {
                var dict = (IDictionary<string, object>)row;
                DataRow dr = dt.NewRow();
                foreach (var key in dict.Keys)
                    dr[key] = dict[key] ?? DBNull.Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        #endregion

        #region UI Utility Handlers (expander toggle, clear focus, row-level mouse guards)

        /// <summary>
        /// Flips the expander and keeps the arrow glyph in step: ▲ when open, ▼ when collapsed.
        /// </summary>
        protected void ExpanderToggleButton_Click(object sender, RoutedEventArgs e)
        {
            _parametersExpander.IsExpanded = !_parametersExpander.IsExpanded;
            _toggleArrowText.Text = _parametersExpander.IsExpanded ? "▲" : "▼";
        }

        /// <summary>
        /// Clears selection in both grids so no stale row highlight remains after focus leaves
        /// them.
        /// </summary>
        protected void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Immediately clear keyboard focus from any UI element when the user clicks
            // on empty (non-interactive) parts of the control body.
            Keyboard.ClearFocus();
            _summaryGrid.UnselectAll();
            _detailGrid.UnselectAll();
        }

        /// <summary>
        /// Clears only the summary grid's selection; detail selection and keyboard focus are kept.
        /// </summary>
        protected void SummaryArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _summaryGrid.UnselectAll();
        }

        #endregion

        #region Export To Excel

        /// <summary>
        /// Requires a non-empty summary. It asks for a file path, then copies the summary and
        /// current detail tables on the UI thread and builds the workbook on a thread-pool thread.
        /// The saved file is then opened and a confirmation shown. A detail sheet is added only
        /// when a partner is selected and a detail table exists.
        /// </summary>
        protected async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            // The check uses the summary table only; a run that returned no summary rows cannot be
            // exported even if detail rows exist.
            if (_summaryDataTable == null || _summaryDataTable.Rows.Count == 0)
            {
                BoostMessageBox.Show(
                    "There is no data to export.",
                    "Export Error",
                    BoostMessageBoxType.Warning);
                return;
            }

            try
            {
                string startDate = _dateRangeSelector.StartDate;
                string endDate = _dateRangeSelector.EndDate;
                // The selector's dates must be in yyyyMMdd form. Any other text throws
                // FormatException, which the catch below reports as an export error before any
                // dialog appears.
                string dateRangeText = ExportFileNames.DateRange(
                    DateTime.ParseExact(startDate, "yyyyMMdd", CultureInfo.InvariantCulture),
                    DateTime.ParseExact(endDate, "yyyyMMdd", CultureInfo.InvariantCulture),
                    " to ");

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    FileName = $"FP CW Purchases {dateRangeText}.xlsx",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // Cancelling the dialog returns before the overlay is shown, so nothing needs
                // resetting.
                if (saveFileDialog.ShowDialog() != true)
                    return;

                _globalLoadingService?.ShowLoading("Exporting to Excel...");

                // The background work reads its own copies, while the grids keep their bound
                // tables on the UI thread.
                var summaryTable = _summaryDataTable.Copy();
                var detailTable = _currentDetailDataTable?.Copy();

                // SelectedItem is the anonymous item from PopulatePartnerDropdown, read through
                // dynamic. A null name becomes "Unknown", and no selection leaves partnerName
                // null, which skips the detail sheet.
                object selectedPartner = _partnerComboBox.SelectedItem;
                string? partnerName = selectedPartner == null
                    ? null
                    : ((dynamic)selectedPartner).FranchisePartner as string ?? "Unknown";

                string presetName = _dateRangeSelector.SelectedPresetDisplayName;
                string startDateFormatted = CwFpPurchasesRules.FormatDateDisplay(startDate);
                string endDateFormatted = CwFpPurchasesRules.FormatDateDisplay(endDate);

                // The workbook is built and saved off the UI thread. Only copied tables and plain
                // strings are captured, apart from the dialog's FileName, which is read there.
                await Task.Run(() =>
                {
                    using var workbook = new XLWorkbook();
                    ExportSummarySheet(workbook, summaryTable, presetName, startDateFormatted, endDateFormatted);

                    // After a new run the selection is cleared, so an older detail table is not
                    // exported until a partner is chosen again.
                    if (detailTable != null && partnerName != null)
                        ExportDetailSheet(workbook, detailTable, partnerName, presetName, startDateFormatted, endDateFormatted);

                    workbook.SaveAs(saveFileDialog.FileName);
                });

                _globalLoadingService?.Reset();

                // UseShellExecute opens the file in the application registered for .xlsx files; a
                // failure there is reported by the catch even though the file was saved.
                Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });

                BoostMessageBox.Show(
                    "Export completed successfully!",
                    "Export Complete",
                    BoostMessageBoxType.Information);
            }
            catch (Exception ex)
            {
                // The overlay is reset on both paths; the success path resets it before opening
                // the file.
                _globalLoadingService?.Reset();
                BoostMessageBox.Show(
                    $"Error exporting to Excel: {ex.Message}",
                    "Export Error",
                    BoostMessageBoxType.Error);
            }
        }

        #endregion

        #region Static Helpers

        // ─── Export column definition (per sheet) ─────────────────────────────────
        //
        // Drives both the header labels and the source DataTable column names + types,
        // ensuring the summary and detail sheets stay independently configurable.
        //
        // Privileged    — column is dropped from the export when ShowPrivilegedColumns is false.
        // NumberFormat  — applied to every non-DBNull cell of a Number column;
        //                 null → no number format applied.

        private sealed record CwFpExportColumn(
            string Header,
            string DataColumn,
            CwFpExportKind Kind,
            string? NumberFormat = null,
            bool Privileged = false);

        /// <summary>
        /// Number writes a decimal cell with an optional format; Text writes the value's string
        /// form.
        /// </summary>
        private enum CwFpExportKind { Text, Number }

        /// <summary>
        /// Summary sheet column order. Each DataColumn must exist in the summary table, or
        /// WriteExportTable throws when it reads that column.
        /// </summary>
        private static readonly CwFpExportColumn[] SummaryExportColumns =
        [
            new("Franchise Partner", "FranchisePartner",  CwFpExportKind.Text),
            new("Material Charge",   "Materials",         CwFpExportKind.Number, "$#,##0.00"),
            new("Service Charge",    "ServiceCharge",     CwFpExportKind.Number, "$#,##0.00"),
            new("Misc Charge",       "MiscCharge",        CwFpExportKind.Number, "$#,##0.00"),
            new("Cost of Goods",     "CostOfGoods",       CwFpExportKind.Number, "$#,##0.00", Privileged: true),
            new("Total Purchases",   "Sales",             CwFpExportKind.Number, "$#,##0.00"),
        ];

        /// <summary>
        /// Units is exported as text, so its cells stay unformatted strings; Qty uses a plain
        /// number format and GP % a percent format.
        /// </summary>
        private static readonly CwFpExportColumn[] DetailExportColumns =
        [
            new("Level",        "LevelType",     CwFpExportKind.Text),
            new("Product Code", "ProductCode",   CwFpExportKind.Text),
            new("Supplier",     "Supplier",      CwFpExportKind.Text),
            new("Units",        "Units",         CwFpExportKind.Text),
            new("Style",        "Style",         CwFpExportKind.Text),
            new("Color",        "Color",         CwFpExportKind.Text),
            new("Qty",          "Qty",           CwFpExportKind.Number, "#,##0.00"),
            new("Cost",         "ProductCost",   CwFpExportKind.Number, "$#,##0.00", Privileged: true),
            new("GP $",         "GP_Dollars",    CwFpExportKind.Number, "$#,##0.00", Privileged: true),
            new("GP %",         "GP_Percent",    CwFpExportKind.Number, "0.00%",     Privileged: true),
            new("Purchases",    "ProductSales",  CwFpExportKind.Number, "$#,##0.00"),
        ];

        /// <summary>
        /// Writes a title, the date range and a generation timestamp in rows 1 to 3, leaves row 4
        /// empty, and starts the table header at row 5.
        /// </summary>
        private void ExportSummarySheet(XLWorkbook workbook, DataTable summaryTable,
            string presetName, string startDate, string endDate)
        {
            var ws = workbook.Worksheets.Add("Summary");

            ws.Cell(1, 1).Value = "Franchise Partner CW Purchases - Summary";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            ws.Cell(2, 1).Value = "Date Range:";
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 2).Value = $"{presetName} ({startDate} to {endDate})";

            ws.Cell(3, 1).Value = "Generated:";
            ws.Cell(3, 1).Style.Font.Bold = true;
            ws.Cell(3, 2).Value = ExportDates.DateAndTime(DateTime.Now);

            // Privileged columns are kept only when the variant allows them; the others are always
            // kept.
            var columns = SummaryExportColumns
                .Where(c => !c.Privileged || ShowPrivilegedColumns)
                .ToList();

            WriteExportTable(ws, headerRow: 5, summaryTable, columns);
        }

        private void ExportDetailSheet(XLWorkbook workbook, DataTable detailTable,
            string partnerName, string presetName, string startDate, string endDate)
        {
            // Sheet name must be ≤31 chars; trim safely.
            string safeName = $"Product Detail - {partnerName}";
            // Excel limits sheet names to 31 characters. "Product Detail - " uses 17, so any
            // partner name longer than 14 characters is cut off, while the title in A1 keeps the
            // full name.
            if (safeName.Length > 31) safeName = safeName[..31];

            var ws = workbook.Worksheets.Add(safeName);

            ws.Cell(1, 1).Value = $"Franchise Partner CW Purchases - {partnerName}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            ws.Cell(2, 1).Value = "Date Range:";
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 2).Value = $"{presetName} ({startDate} to {endDate})";

            ws.Cell(3, 1).Value = "Generated:";
            ws.Cell(3, 1).Style.Font.Bold = true;
            ws.Cell(3, 2).Value = ExportDates.DateAndTime(DateTime.Now);

            var columns = DetailExportColumns
                .Where(c => !c.Privileged || ShowPrivilegedColumns)
                .ToList();

            // Detail rows matching the rule's total-row test are written in bold across all
            // exported columns.
            WriteExportTable(ws, headerRow: 5, detailTable, columns,
                boldRowPredicate: CwFpPurchasesRules.IsDetailTotalRow);
        }

        // Writes column headers and all DataRows using the supplied column definitions.
        // DBNull.Value cells are skipped (left blank). Autofilter covers header and data rows.
        private static void WriteExportTable(
            IXLWorksheet ws,
            int headerRow,
            DataTable table,
            IReadOnlyList<CwFpExportColumn> columns,
            Func<DataRow, bool>? boldRowPredicate = null)
        {
            // Header row
            for (int c = 0; c < columns.Count; c++)
            {
                // Worksheet cells are 1-based, so column index c goes to cell column c + 1.
                ws.Cell(headerRow, c + 1).Value = columns[c].Header;
                ws.Cell(headerRow, c + 1).Style.Font.Bold = true;
            }

            // Data starts directly under the header. With headerRow 5 and three rows, data fills
            // rows 6 to 8 and dataRow ends at 9.
            int dataRow = headerRow + 1;
            foreach (DataRow row in table.Rows)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    var col = columns[c];
                    object val = row[col.DataColumn];
                    var cell = ws.Cell(dataRow, c + 1);

                    if (col.Kind == CwFpExportKind.Number)
                    {
                        // DBNull leaves the cell blank and unformatted; any other value must
                        // convert to decimal or the export fails.
                        if (val != DBNull.Value)
                        {
                            cell.Value = Convert.ToDecimal(val);
                            if (col.NumberFormat != null)
                                cell.Style.NumberFormat.Format = col.NumberFormat;
                        }
                    }
                    else
                    {
                        // Text cells use ToString, so DBNull becomes an empty string and numbers
                        // keep their default text form.
                        cell.Value = val.ToString() ?? "";
                    }
                }

                // The predicate is optional; the summary sheet passes none, so none of its rows
                // are bold.
                if (boldRowPredicate?.Invoke(row) == true)
                    ws.Range(dataRow, 1, dataRow, columns.Count).Style.Font.Bold = true;

                dataRow++;
            }

            // The filter spans the header through the last data row. With rows 6 to 8 that is rows
            // 5 to 8; an empty table leaves the header row alone.
            ws.Range(headerRow, 1, dataRow - 1, columns.Count).SetAutoFilter();
            // Column widths are adjusted after all values are written, so they fit the longest
            // header or cell.
            ws.Columns().AdjustToContents();
        }

        #endregion
    }
}
