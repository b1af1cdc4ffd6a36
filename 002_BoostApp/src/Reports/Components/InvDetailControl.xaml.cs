/*
 * Shows one invoice or quote from the SQL Server database named in configuration: a header panel
 * of customer, address and totals, a read-only line-item grid, and a GP strip summed from those
 * lines. Setting InvNum, IsQuote, BoostDbContext or Configuration on a loaded control, or the
 * Loaded event itself, calls LoadDataAsync. LoadDataAsync waits on a shared gate, skips a document
 * that is already shown, then runs the header query and the line query, each through a retry
 * wrapper. Query work may finish off the UI thread, so every control update goes through the
 * Dispatcher. Storing the GP figures raises GpUpdated, and a host can answer with ShowGpVariance
 * and can capture and reapply column order. Unloading disposes the control, after which no further
 * loads run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Boost.App.Core.Data;
using Boost.Deployment;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using UserControl = System.Windows.Controls.UserControl;

namespace Boost.App.Reports.Components;

public sealed partial class InvDetailControl : UserControl, IDisposable
{
    // Serializes LoadDataAsync so two overlapping loads can't interleave at an await boundary
    // and double-write the detail fields / line-item grid (e.g. when BoostDbContext and Configuration
    // are both set, each triggering a reload).
    private static readonly SemaphoreSlim LoadGate = new(1, 1);

    // Info text for the GP strip. The invoice calc comes from the invoice lines (re-derived
    // client-side, may be stale); the quote calc comes from the quote lines and is expected to tie
    // out against the main report screen. Misc charges and tax are excluded, so the strip won't
    // tie against the invoice total.
    private const string InvoiceGpInfoText = "Calculated from the invoice lines below: line total, less fully loaded line cost (net cost + load + overhead). This can differ from the main report screen, which uses the ZENLAVO jobcosting data and includes loaded cost, labor, freight, and misc costs recorded against the entire job rather than against individual lines. The line data isn't updated when the order is jobcosted, so it may be stale. The jobcost data (main report screen) should be considered the source of truth. The misc charges and tax above are not included in this figure.";
    /// <summary>
    /// Which of the two info texts is shown is switched by UpdateLabelsForType, along with the
    /// other labels.
    /// </summary>
    private const string QuoteGpInfoText = "Calculated from the quote lines below: line total, less fully loaded line cost (net cost + load + overhead). Quotes are never jobcosted, so the main report screen derives its quoted GP from these same lines and the two figures should agree. The misc charges and tax above are not included in this figure.";

    /// <summary>
    /// Source of the connection that both queries run on; loads are skipped while it is null.
    /// </summary>
    private BoostDbContext? _boostDbContext;
    private IConfiguration? _configuration;
    /// <summary>
    /// Set once by Dispose; LoadDataAsync checks it after taking the gate, so a disposed control
    /// never queries.
    /// </summary>
    private bool _disposed;
    private string? _invNum;
    /// <summary>
    /// Null until a load has finished both queries; a failed load leaves it unchanged, so asking
    /// for the same document again will retry.
    /// </summary>
    private (string InvNum, bool IsQuote)? _loadedKey; // the doc we last displayed
    /// <summary>
    /// Selects the tables: Estimate and EstLine when true, Header and CustLine when false.
    /// </summary>
    private bool _isQuote;
    /// <summary>
    /// Database name used inside every bracketed identifier; LoadDataAsync does nothing while it is
    /// null or empty.
    /// </summary>
    private string? _zenlavoDb;
    /// <summary>
    /// Raised only while ApplyColumnOrder moves columns, so its moves don't raise ColumnsReordered.
    /// </summary>
    private bool _suppressReorderEvent;

    public InvDetailControl()
    {
        InitializeComponent();
        // The first load happens on Loaded, because every setter ignores changes made before the
        // control is loaded.
        Loaded += Control_Loaded;
        // Unloading disposes the control, so a control removed from the tree and added back
        // doesn't load again.
        Unloaded += Control_Unloaded;
    }

    /// <summary>
    /// Both stay null until a line query has finished; after that GpAmount always has a value, and
    /// GpPercent is null when the line totals sum to zero.
    /// </summary>
    public decimal? GpAmount { get; private set; }
    public decimal? GpPercent { get; private set; }

    public string? InvNum
    {
        get => _invNum;
        set
        {
            _invNum = value;
            // This guard omits _zenlavoDb; LoadDataAsync checks it and returns when it is missing.
            if (IsLoaded && !string.IsNullOrEmpty(_invNum) && _boostDbContext is not null)
                _ = LoadDataAsync();
        }
    }

    public bool IsQuote
    {
        get => _isQuote;
        set
        {
            _isQuote = value;
            // Labels change at once, before any reload, so the title and captions follow the flag
            // even when no load runs.
            UpdateLabelsForType();
            if (IsLoaded && !string.IsNullOrEmpty(_invNum) && _boostDbContext is not null)
                _ = LoadDataAsync();
        }
    }

    public BoostDbContext? BoostDbContext
    {
        get => _boostDbContext;
        set
        {
            _boostDbContext = value;
            if (IsLoaded && !string.IsNullOrEmpty(_invNum) && _boostDbContext is not null)
                _ = LoadDataAsync();
        }
    }

    public IConfiguration? Configuration
    {
        get => _configuration;
        set
        {
            _configuration = value;
            // This reads BoostConfig:ZenlavoDb, the database name used in every bracketed identifier
            // of the queries.
            if (_configuration != null)
                _zenlavoDb = _configuration.GetSection("BoostConfig")["ZenlavoDb"];

            // Both the key check and the gate in LoadDataAsync keep this extra call from querying
            // twice when several properties are set in a row.
            if (IsLoaded && !string.IsNullOrEmpty(_invNum) && _boostDbContext is not null)
                _ = LoadDataAsync();
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// ColumnsReordered is raised after a column move the user makes; GpUpdated is raised after the
    /// GP figures are stored.
    /// </summary>
    public event EventHandler? ColumnsReordered;
    public event EventHandler? GpUpdated;

    private void Dispose(bool disposing)
    {
        // A second call, such as Unloaded firing after an explicit Dispose, returns here.
        if (_disposed) return;

        if (disposing)
        {
            Loaded -= Control_Loaded;
            Unloaded -= Control_Unloaded;

            if (LineItemsDataGrid is not null)
            {
                LineItemsDataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                LineItemsDataGrid.PreviewMouseLeftButtonDown -= DataGrid_PreviewMouseLeftButtonDown;
                LineItemsDataGrid.ColumnReordered -= DataGrid_ColumnReordered;

                // The Tag holds the DataTable behind the grid's DefaultView, so it can be disposed
                // along with the control.
                if (LineItemsDataGrid.Tag is DataTable dt)
                    dt.Dispose();
                LineItemsDataGrid.ItemsSource = null;
                LineItemsDataGrid.Tag = null;
            }
        }

        _disposed = true;
    }

    /// <summary>
    /// Exceptions can't escape an async void handler without reaching the dispatcher, so they are
    /// swallowed here.
    /// </summary>
    private async void Control_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // _zenlavoDb is checked here as well as in LoadDataAsync, so a control whose
            // Configuration was never set does nothing when it is loaded.
            if (!string.IsNullOrEmpty(_invNum) && _boostDbContext is not null && !string.IsNullOrEmpty(_zenlavoDb))
                await LoadDataAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Suppressed - individual methods handle their own UI feedback
        }
    }

    /// <summary>
    /// After this runs, the Loaded handler is detached and _disposed is set, so later loads are
    /// skipped.
    /// </summary>
    private void Control_Unloaded(object sender, RoutedEventArgs e) => Dispose();

    private async Task LoadDataAsync()
    {
        if (string.IsNullOrEmpty(_invNum) || _boostDbContext is null || string.IsNullOrEmpty(_zenlavoDb)) return;

        // Loads don't touch the UI thread while awaiting, so two overlapping reloads would
        // interleave at an await and write the same fields/grid twice. Serialize them.
        await LoadGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Returns inside the try still pass through the finally block, so the cursor is reset
            // and the gate released.
            if (_disposed) return;

            // For example, setting IsQuote to its current value builds the same key, which matches
            // here, and no query runs.
            var requested = (_invNum, _isQuote);
            if (_loadedKey == requested)
                return;

            // ConfigureAwait(true) on the gate keeps this on the UI thread, which the cursor and
            // label updates need.
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateLabelsForType();

            // After ConfigureAwait(false) the rest may run on a pool thread, which is why catch
            // and finally use the Dispatcher.
            await ExecuteWithRetryAsync(LoadHeaderDataInternalAsync).ConfigureAwait(false);
            // Header then lines, in that order; if the header query fails, the line query doesn't
            // run and the old grid stays.
            await ExecuteWithRetryAsync(LoadLineItemsInternalAsync).ConfigureAwait(false);
            // Recorded only after both queries succeed.
            _loadedKey = requested;
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // The error text goes into the title and number fields; other fields keep whatever
                // they showed before.
                TitleTextBlock.Text = $"ERROR LOADING {(_isQuote ? "QUOTE" : "INVOICE")} DATA";
                InvNumValue.Text = ex.Message;
            });
        }
        finally
        {
            await Dispatcher.InvokeAsync(() => Mouse.OverrideCursor = null);
            LoadGate.Release();
        }
    }

    private async Task LoadHeaderDataInternalAsync()
    {
        string table = _isQuote ? "Estimate" : "Header";
        // Doubling any closing bracket keeps the configured name inside one bracketed identifier;
        // the table name comes from two fixed strings.
        string db = _zenlavoDb!.Replace("]", "]]");
        string sql = $@"
        SELECT 
            h.Inv_Num,
            h.Inv_Date,
            h.Del_Date,
            h.Cust_Name,
            h.JobAddr1,
            h.JobAddr2,
            h.Job_City,
            h.Job_State,
            h.Job_Zip,
            h.Mat_Only,
            h.Labor,
            h.MiscCharge,
            h.Disc_Amt,
            h.CC_Tax,
            h.Grand_inv_Total,
            h.Salesman1,
            h.Salesman2,
            jt.JobTypeFullName,
            ot.Description AS OrderTypeDescription
        FROM [{db}].dbo.[{table}] h
        LEFT JOIN [{db}].dbo.JobType jt 
            ON h.Job_Type = jt.JobType
        LEFT JOIN [{db}].dbo.OrderType ot 
            ON h.OrderType = ot.SeqNum
        WHERE h.Inv_Num = @invNum";

        // The command uses the EF context's own connection, which EnsureConnectionOpenAsync opens
        // if needed and which this method doesn't close.
        await using var command = _boostDbContext!.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqlParameter("@invNum", _invNum));
        command.CommandTimeout = 30;

        await EnsureConnectionOpenAsync(command.Connection).ConfigureAwait(false);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

        // Only the first row is read; when no row matches, the header fields keep their earlier
        // values.
        if (await reader.ReadAsync().ConfigureAwait(false))
            await PopulateHeaderFieldsAsync(reader).ConfigureAwait(false);
    }

    private async Task LoadLineItemsInternalAsync()
    {
        string table = _isQuote ? "EstLine" : "CustLine";
        string db = _zenlavoDb!.Replace("]", "]]");

        // For Pr_code 01 or 02, unit figures are divided by 9 and Qty multiplied by 9, so a price
        // of 90 on qty 5 shows as 10.00 on 45 and Price times Qty is unchanged. The total-cost,
        // Line_Tot and GP columns use the unscaled values. Example GP%: Line_Tot -100 with cost 20
        // gives GP -120, and -120 / 100 = -1.2, shown as -120%.
        string sql = $@"
        SELECT
            Pr_code,
            Roll_Item_Num,
            Style,
            Color,
            CASE WHEN Units = 'SY' THEN 'LM' ELSE Units END AS Units,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Price / 9.0 ELSE Price END, 2) AS Price,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Qty * 9 ELSE Qty END, 2) AS Qty,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Grs_Cost / 9.0 ELSE Grs_Cost END, 2) AS Grs_Unit_Cost,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Freight / 9.0 ELSE Freight END, 2) AS Freight,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Load / 9.0 ELSE Load END, 2) AS Load,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN Overhead / 9.0 ELSE Overhead END, 2) AS Overhead,
            ROUND(CASE WHEN Pr_code IN ('01', '02') THEN (Net_Cost + Load + Overhead) / 9.0 ELSE (Net_Cost + Load + Overhead) END, 2) AS Net_Unit_Cost,
            ROUND(Grs_Cost * Qty, 2) AS Grs_Total_Cost,
            ROUND((Net_Cost + Load + Overhead) * Qty, 2) AS Net_Total_Cost,
            ROUND(Line_Tot, 2) AS Line_Tot,
            ROUND(Line_Tot - (Net_Cost + Load + Overhead) * Qty, 2) AS GP_Amount,
            CASE
                WHEN Line_Tot = 0 THEN NULL
                -- A credit line with no cost basis (e.g. a credit memo) has no real margin; the
                -- ratio would otherwise be loss / loss = +100%, so show 0%.
                WHEN Line_Tot < 0 AND (Net_Cost + Load + Overhead) * Qty = 0 THEN 0
                -- Divide by ABS(Line_Tot) so GP% keeps the sign of GP$: a credit that lost profit
                -- reads as a negative margin, not a positive one. Clamp extreme ratios (from tiny
                -- line totals) to +/-999.99% so they can't blow up the column.
                WHEN (Line_Tot - (Net_Cost + Load + Overhead) * Qty) / ABS(Line_Tot) > 9.9999 THEN 9.9999
                WHEN (Line_Tot - (Net_Cost + Load + Overhead) * Qty) / ABS(Line_Tot) < -9.9999 THEN -9.9999
                ELSE ROUND((Line_Tot - (Net_Cost + Load + Overhead) * Qty) / ABS(Line_Tot), 4)
            END AS GP_Percent
        FROM [{db}].dbo.[{table}]
        WHERE Inv_Num = @invNum
        ORDER BY Pr_Code";

        var dataTable = new DataTable();
        await using var command = _boostDbContext!.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqlParameter("@invNum", _invNum));
        command.CommandTimeout = 30;

        await EnsureConnectionOpenAsync(command.Connection).ConfigureAwait(false);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        // The column aliases above become DataTable column names, and SumHeaderGp reads GP_Amount
        // and Line_Tot by those names.
        dataTable.Load(reader);

        // Sum the line-derived GP so the header strip reconciles with the grid.
        // A zero line total gives no percent.
        var (gpAmount, gpPercent) = SumHeaderGp(dataTable);

        // Bind the table's DefaultView directly; a DataView handles empty tables fine.
        await Dispatcher.InvokeAsync(() =>
        {
            // The grid binds the view while Tag keeps the table, so Dispose can release it.
            LineItemsDataGrid.ItemsSource = dataTable.DefaultView;
            LineItemsDataGrid.Tag = dataTable;
            // Handlers are removed before being added so that repeated loads don't attach them
            // more than once.
            LineItemsDataGrid.SelectionChanged -= DataGrid_SelectionChanged;
            LineItemsDataGrid.SelectionChanged += DataGrid_SelectionChanged;
            LineItemsDataGrid.PreviewMouseLeftButtonDown -= DataGrid_PreviewMouseLeftButtonDown;
            LineItemsDataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
            LineItemsDataGrid.ColumnReordered -= DataGrid_ColumnReordered;
            LineItemsDataGrid.ColumnReordered += DataGrid_ColumnReordered;
            // Runs on the UI thread with the grid update, so GpUpdated handlers see the new
            // figures and the new rows together.
            UpdateHeaderGp(gpAmount, gpPercent);
            LineItemsDataGrid.UpdateLayout();
        });
    }

    /// <summary>
    /// Sums the per-line GP amounts and line totals for the GP strip.
    /// </summary>
    private static (decimal GpAmount, decimal? GpPercent) SumHeaderGp(DataTable lines)
    {
        // Null cells add nothing to either sum.
        decimal gpAmount = 0;
        decimal lineTotal = 0;

        foreach (DataRow row in lines.Rows)
        {
            if (row["GP_Amount"] != DBNull.Value)
                gpAmount += Convert.ToDecimal(row["GP_Amount"]);
            if (row["Line_Tot"] != DBNull.Value)
                lineTotal += Convert.ToDecimal(row["Line_Tot"]);
        }

        // The percent is the ratio of the sums, not an average of line percents: lines of 100 with
        // GP 30 and -50 with GP -10 give 20 / 50 = 40%. Unlike the per-line SQL, this divides by
        // the signed total.
        decimal? gpPercent = lineTotal != 0 ? gpAmount / lineTotal : null;
        return (gpAmount, gpPercent);
    }

    /// <summary>
    /// Surfaces the recalculated GP figures in the header panel rather than per-line columns.
    /// Stored on the instance so the host report panel can compare against its own GP figure and
    /// show a variance pill via <see cref="ShowGpVariance"/>.
    /// </summary>
    private void UpdateHeaderGp(decimal gpAmount, decimal? gpPercent)
    {
        // Stored before GpUpdated is raised, so a handler that reads GpAmount and GpPercent gets
        // these values.
        GpAmount = gpAmount;
        GpPercent = gpPercent;

        GpDollarValue.Text = gpAmount.ToString("C");
        GpPercentValue.Text = gpPercent.HasValue ? gpPercent.Value.ToString("P2") : "-";

        // Reset these figures to the neutral text colour.
        if (TryFindResource("Brand.Text.Primary.Brush") is Brush neutral)
        {
            GpDollarValue.Foreground = neutral;
            GpPercentValue.Foreground = neutral;
        }

        GpUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows the variance between this control's line-derived GP and the host panel's
    /// GP figure. Hides the percent pill when the percent variance is null.
    /// </summary>
    public void ShowGpVariance(decimal amountVariance, decimal? percentVariance)
    {
        // The dollar pill is shown on every call; only the percent pill can be hidden.
        GpDollarVariance.Text = FormatSignedCurrency(amountVariance);
        GpDollarVariance.Foreground = VarianceBrush(amountVariance);
        GpDollarVariance.Visibility = Visibility.Visible;

        if (percentVariance.HasValue)
        {
            GpPercentVariance.Text = FormatSignedPercent(percentVariance.Value);
            GpPercentVariance.Foreground = VarianceBrush(percentVariance.Value);
            GpPercentVariance.Visibility = Visibility.Visible;
        }
        else
        {
            GpPercentVariance.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Zero counts as positive; for example -12.5 becomes "(-$12.50)" under a US culture and 0
    /// becomes "(+$0.00)".
    /// </summary>
    private static string FormatSignedCurrency(decimal value) =>
        $"({(value >= 0 ? "+" : "-")}{Math.Abs(value):C})";

    private static string FormatSignedPercent(decimal value) =>
        $"({(value >= 0 ? "+" : "-")}{Math.Abs(value):P2})";

    /// <summary>
    /// Negative values get the error brush and zero or above gets the success brush; a missing
    /// resource gives null.
    /// </summary>
    private Brush? VarianceBrush(decimal value) =>
        TryFindResource(value < 0 ? "Brand.Error.Brush" : "Brand.Success.Brush") as Brush;

    /// <summary>
    /// Called from the IsQuote setter and again on each load, so labels follow _isQuote even when
    /// no row is found.
    /// </summary>
    private void UpdateLabelsForType()
    {
        if (_isQuote)
        {
            TitleTextBlock.Text = "QUOTE DETAILS";
            InvNumLabel.Text = "QUOTE #:";
            InvDateLabel.Text = "QUOTE DATE:";
            DelDateLabel.Text = "EXPORT DATE:";
            TotalLabel.Text = "QUOTE TOTAL:";
            GpInfoText.Text = QuoteGpInfoText;
        }
        else
        {
            TitleTextBlock.Text = "INVOICE DETAILS";
            InvNumLabel.Text = "INVOICE #:";
            InvDateLabel.Text = "INVOICE DATE:";
            DelDateLabel.Text = "DELIVERY DATE:";
            TotalLabel.Text = "INVOICE TOTAL:";
            GpInfoText.Text = InvoiceGpInfoText;
        }
    }

    private async Task PopulateHeaderFieldsAsync(System.Data.Common.DbDataReader reader)
    {
        // The reader stays open until this awaited Dispatcher call returns, so reading fields
        // inside the lambda is valid.
        await Dispatcher.InvokeAsync(() =>
        {
            // A database null converts to an empty string through ToString.
            InvNumValue.Text = reader["Inv_Num"].ToString() ?? "";
            CustomerNameValue.Text = reader["Cust_Name"].ToString() ?? "";
            JobAddr1Value.Text = reader["JobAddr1"].ToString() ?? "";
            JobAddr2Value.Text = reader["JobAddr2"].ToString() ?? "";

            // Dates are stored as eight-character yyyyMMdd strings and shown by ParseDateString as
            // dd/MM/yyyy.
            InvDateValue.Text = ParseDateString(reader["Inv_Date"].ToString());
            DelDateValue.Text = ParseDateString(reader["Del_Date"].ToString());

            FormatJobAddress(reader);
            FormatFinancialFields(reader);

            Salesman1Value.Text = reader["Salesman1"].ToString() ?? "";
            Salesman2Value.Text = reader["Salesman2"].ToString() ?? "";
            JobTypeValue.Text = reader["JobTypeFullName"].ToString() ?? "";
            OrderTypeValue.Text = reader["OrderTypeDescription"].ToString() ?? "";
        });
    }

    private void FormatJobAddress(System.Data.Common.DbDataReader reader)
    {
        var city = reader["Job_City"].ToString() ?? "";
        var state = reader["Job_State"].ToString() ?? "";
        var zip = reader["Job_Zip"].ToString() ?? "";

        JobCityValue.Text = city;
        // Separators appear only between parts that exist: city X, state Y, zip Z show as "X", ",
        // Y", " Z"; with no city, state Y and zip Z show as "Y", " Z".
        JobStateValue.Text = string.IsNullOrEmpty(city) ? state :
                              (string.IsNullOrEmpty(state) ? "" : ", " + state);
        JobZipValue.Text = (string.IsNullOrEmpty(city) && string.IsNullOrEmpty(state)) ? zip :
                            (string.IsNullOrEmpty(zip) ? "" : " " + zip);
    }

    private void FormatFinancialFields(System.Data.Common.DbDataReader reader)
    {
        // Each null amount shows as "$0.00"; other amounts use the current culture's currency
        // format.
        MatOnlyValue.Text = FormatCurrency(reader["Mat_Only"]);
        LaborValue.Text = FormatCurrency(reader["Labor"]);
        MiscChargeValue.Text = FormatCurrency(reader["MiscCharge"]);
        DiscountValue.Text = FormatCurrency(reader["Disc_Amt"]);
        TaxValue.Text = FormatCurrency(reader["CC_Tax"]);
        TotalValue.Text = FormatCurrency(reader["Grand_inv_Total"]);
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LineItemsDataGrid is null) return;
        // Clearing the selection on every change keeps the grid with no selected row.
        LineItemsDataGrid.SelectedItem = null;
        LineItemsDataGrid.SelectedIndex = -1;
    }

    private static void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject element)
            return;

        // Clicks on scrollbars and column headers still pass, so scrolling, sorting and column
        // dragging keep working.
        if (IsScrollbar(element) || IsColumnHeader(element))
            return;

        // Marking the click as handled stops the grid from putting cells into selection or edit.
        e.Handled = true;
    }

    private void DataGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        if (_suppressReorderEvent)
            return;

        ColumnsReordered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the grid's current column order as a list of column headers, in display order.
    /// Captured by the host panel and re-applied across reloads so the order survives.
    /// </summary>
    public IReadOnlyList<string> GetColumnOrder()
    {
      // Header text is the key; a null header becomes an empty string, matching ApplyColumnOrder's
      // lookup.
      return LineItemsDataGrid.Columns
          .OrderBy(c => c.DisplayIndex)
          .Select(c => c.Header?.ToString() ?? string.Empty)
          .ToList();
    }

    /// <summary>
    /// Reorders columns so their display order matches the given list of headers.
    /// Suppresses ColumnsReordered events while applying so the capture path doesn't fire
    /// for programmatic moves.
    /// </summary>
    public void ApplyColumnOrder(IReadOnlyList<string> order)
    {
      // A null or empty list leaves the order as it is.
      if (order is null || order.Count == 0)
        return;

      _suppressReorderEvent = true;
      try
      {
        // Only headers that match a column use up an index, so for ["Qty", "Missing", "Price"] Qty
        // goes to 0 and Price to 1, and the other columns shift after them.
        int displayIndex = 0;
        foreach (var header in order)
        {
          // The first column with a matching header is taken; a header listed twice moves that
          // same column again.
          var column = LineItemsDataGrid.Columns
              .FirstOrDefault(c => (c.Header?.ToString() ?? string.Empty) == header);
          if (column is null)
            continue;
          column.DisplayIndex = displayIndex;
          displayIndex++;
        }
      }
      finally
      {
        // Reset in finally so a failed move doesn't leave reorder events switched off.
        _suppressReorderEvent = false;
      }
    }

    private static async Task EnsureConnectionOpenAsync(System.Data.Common.DbConnection? connection)
    {
        if (connection is null)
            throw new InvalidOperationException("SQL Connection Not Established");

        // A connection that is already open is reused as is.
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync().ConfigureAwait(false);
    }

    private static string ParseDateString(string? dateString)
    {
        // Any length other than eight, including an empty string from a database null, shows as
        // blank.
        if (string.IsNullOrEmpty(dateString) || dateString.Length != 8)
            return "";

        // Eight characters that are not a valid yyyyMMdd date are shown unchanged.
        if (!DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            return dateString;

        return parsedDate.ToString("dd/MM/yyyy");
    }

    private static string FormatCurrency(object? value)
    {
        // This literal doesn't follow the current culture, while the formatted path below does.
        if (value == null || value == DBNull.Value)
            return "$0.00";

        decimal amount = Convert.ToDecimal(value);
        return amount.ToString("C");
    }

    private static bool IsScrollbar(DependencyObject element)
    {
        // Walks up the visual tree from the clicked element until it finds a ScrollBar or runs out
        // of parents.
        while (element is not null)
        {
            if (element is ScrollBar)
                return true;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private static bool IsColumnHeader(DependencyObject element)
    {
        while (element is not null)
        {
            if (element is DataGridColumnHeader)
                return true;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>
    /// With the default of 3 there are up to four attempts, with waits of 1, 2 and 4 seconds
    /// between them; each retry reruns the whole query.
    /// </summary>
    private static async Task ExecuteWithRetryAsync(Func<Task> operation, int maxRetries = 3)
    {
        Exception? lastException = null;

        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                // The last attempt matches no catch filter, so its exception passes as is to
                // LoadDataAsync's catch.
                await operation().ConfigureAwait(false);
                return; // Success
            }
            catch (SqlException ex) when (attempt < maxRetries && IsTransientError(ex))
            {
                lastException = ex;
                // Wait before retry with exponential backoff
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt))).ConfigureAwait(false);
            }
            catch (TimeoutException ex) when (attempt < maxRetries)
            {
                // Timeouts are retried whatever their cause, unlike SqlException, which must pass
                // IsTransientError.
                lastException = ex;
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt))).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException($"Operation failed after {maxRetries} retries.", lastException);
    }

    private static bool IsTransientError(SqlException ex)
    {
        // Only these error numbers are retried; any other SqlException propagates on its first
        // occurrence.
        return ex.Number switch
        {
            -2 => true,     // Timeout
            20 => true,     // The instance of SQL Server does not support encryption
            64 => true,     // A connection was successfully established but closed
            233 => true,    // The client was unable to establish a connection
            10053 => true,  // A transport-level error occurred
            10054 => true,  // TCP Provider error
            10060 => true,  // Network timeout
            40197 => true,  // Error processing request
            40501 => true,  // Service busy
            40613 => true,  // Database unavailable
            49918 => true,  // Not enough resources to process request
            49919 => true,  // Too many create or update operations
            49920 => true,  // Too many operations in progress
            _ => false
        };
    }
}
