using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Boost.App.Core.Services;
using Boost.App.Reports.Components;
using Boost.App.UI.Windows;
using Boost.App.Core.Data;
using Microsoft.Extensions.Configuration;

// Window for displaying quote and order detail side by side with scroll sync

namespace Boost.App.Reports.Windows;

public sealed partial class QuoteOrderComparisonWindow : BrandWindow, IDisposable
{
    // Key under which the column layout for the detail-line grid on this
    // comparison window is stored (via UserSettingsManager).
    private const string LineGridSettingsId = "GpComparison/LineItems";

    private readonly BoostDbContext _boostDbContext;
    private readonly IConfiguration _configuration;
    private readonly UserSettingsManager _settingsManager = new();
    private readonly string _orderNumber;
    private readonly string _quoteNumber;
    private bool _disposed;
    private bool _isSyncingColumns;
    private bool _isSyncingScroll;
    private ScrollViewer? _orderScrollViewer;
    private ScrollViewer? _quoteScrollViewer;

    /// <summary>
    /// Initializes a new instance of the QuoteOrderComparisonWindow
    /// </summary>
    /// <param name="quoteNumber">The quote number to display</param>
    /// <param name="orderNumber">The order number to display</param>
    /// <param name="boostDbContext">Database context for querying line items</param>
    /// <param name="configuration">Application configuration</param>
    public QuoteOrderComparisonWindow(
        string quoteNumber,
        string orderNumber,
        BoostDbContext boostDbContext,
        IConfiguration configuration)
    {
        InitializeComponent();

        // Validate and store parameters
        _quoteNumber = quoteNumber ?? throw new ArgumentNullException(nameof(quoteNumber));
        _orderNumber = orderNumber ?? throw new ArgumentNullException(nameof(orderNumber));
        _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        // Subscribe to events
        Loaded += Window_Loaded;
        Closed += Window_Closed;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
    }

    private void Dispose(bool disposing)
    {
        // Controls and handlers are released once even if Close and Dispose are both called.
        if (_disposed) return;

        if (disposing)
        {
            // Unsubscribe from events
            Loaded -= Window_Loaded;
            Closed -= Window_Closed;
            // The null checks cover a window closed before SetupControlSync ran, when no viewer
            // was ever hooked.
            if (_quoteScrollViewer != null) _quoteScrollViewer.ScrollChanged -= OnScrollChanged;
            if (_orderScrollViewer != null) _orderScrollViewer.ScrollChanged -= OnScrollChanged;
            if (QuoteDetailControl != null) QuoteDetailControl.ColumnsReordered -= OnColumnsReordered;
            if (OrderDetailControl != null) OrderDetailControl.ColumnsReordered -= OnColumnsReordered;
            if (QuoteDetailControl != null) QuoteDetailControl.GpUpdated -= OnDetailGpUpdated;
            if (OrderDetailControl != null) OrderDetailControl.GpUpdated -= OnDetailGpUpdated;

            // Clean up controls
            QuoteDetailControl?.Dispose();
            OrderDetailControl?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Initializes the controls with database context and parameters when window loads
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Wire GP summary updates
            QuoteDetailControl.GpUpdated += OnDetailGpUpdated;
            OrderDetailControl.GpUpdated += OnDetailGpUpdated;

            // Initialize the quote control
            QuoteDetailControl.BoostDbContext = _boostDbContext;
            QuoteDetailControl.Configuration = _configuration;
            QuoteDetailControl.IsQuote = true;
            QuoteDetailControl.InvNum = _quoteNumber;

            // Initialize the order control
            OrderDetailControl.BoostDbContext = _boostDbContext;
            OrderDetailControl.Configuration = _configuration;
            OrderDetailControl.IsQuote = false;
            OrderDetailControl.InvNum = _orderNumber;

            // WPF retemplates ScrollViewers and materializes grid columns during layout, so those
            // trees aren't available yet at Loaded time. Set up both sync features once the window
            // has finished its layout pass.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(SetupControlSync));
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show(
                $"Error loading comparison data: {ex.Message}",
                "Error",
                BoostMessageBoxType.Error);
        }
    }

    /// <summary>
    /// Wires up both linked-control behaviors: horizontal scroll sync between the two grids
    /// and mirrored column order (drag-to-reorder plus persisted layout)
    /// </summary>
    private void SetupControlSync()
    {
        SetupScrollSync();
        SetupColumnSync();
    }

    /// <summary>
    /// Sets up synchronized horizontal scrolling between quote and order detail controls
    /// </summary>
    private void SetupScrollSync()
    {
        // Find the ScrollViewers within both detail controls
        _quoteScrollViewer = FindDescendant<ScrollViewer>(QuoteDetailControl);
        _orderScrollViewer = FindDescendant<ScrollViewer>(OrderDetailControl);

        // Sync is wired only when both viewers are found; if either is missing, neither viewer is
        // hooked.
        if (_quoteScrollViewer != null && _orderScrollViewer != null)
        {
            _quoteScrollViewer.ScrollChanged += OnScrollChanged;
            _orderScrollViewer.ScrollChanged += OnScrollChanged;
        }
    }

    /// <summary>
    /// Restores the saved column layout onto both grids, then starts mirroring drag-to-reorder
    /// changes between them for the rest of the session. The shared settings-storage key means
    /// the window always opens in whatever layout was last used, and any reorder here is saved back.
    /// </summary>
    private void SetupColumnSync()
    {
        // The handlers are attached before ApplyColumnOrder; a reorder event raised while the
        // saved layout is applied is mirrored and saved back in the same way.
        QuoteDetailControl.ColumnsReordered += OnColumnsReordered;
        OrderDetailControl.ColumnsReordered += OnColumnsReordered;

        // Any saved layout from an older layout version is discarded; the grid's
        // default order from each detail control's XAML applies instead.
        _settingsManager.ResetDataGridLayoutIfOutdated(LineGridSettingsId, 1);

        var saved = _settingsManager.LoadDataGridSettings(LineGridSettingsId);
        if (saved is { Count: > 0 })
        {
            // The saved entries are sorted by DisplayIndex, so only header order matters; e.g.
            // indexes 2,0,1 on headers A,B,C give B,C,A.
            var orderedHeaders = saved
                .OrderBy(s => s.DisplayIndex)
                .Select(s => s.Header)
                .ToList();
            // The same header order goes to both grids, so they open matching each other.
            QuoteDetailControl.ApplyColumnOrder(orderedHeaders);
            OrderDetailControl.ApplyColumnOrder(orderedHeaders);
        }
    }

    /// <summary>
    /// Reapplies whichever control was just reordered onto the other and saves the result
    /// </summary>
    private void OnColumnsReordered(object sender, EventArgs e)
    {
        // Applying the order to the other control raises its own ColumnsReordered; this flag stops
        // that echo from bouncing back and saving again.
        if (_isSyncingColumns)
            return;

        _isSyncingColumns = true;
        try
        {
            var changedControl = (InvDetailControl)sender;
            // The sender decides the direction: a quote reorder goes to the order grid, and
            // anything else goes to the quote grid.
            var otherControl = ReferenceEquals(changedControl, QuoteDetailControl) ? OrderDetailControl : QuoteDetailControl;
            var columnOrder = changedControl.GetColumnOrder();

            otherControl.ApplyColumnOrder(columnOrder);

            // The saved layout is rebuilt from the new order with DisplayIndex equal to position
            // and every column visible; e.g. [Item, Qty, Price] saves indexes 0, 1, 2.
            var settings = new System.Collections.Generic.List<DataGridColumnSettings>(columnOrder.Count);
            for (int i = 0; i < columnOrder.Count; i++)
            {
                settings.Add(new DataGridColumnSettings { Header = columnOrder[i], DisplayIndex = i, IsVisible = true });
            }
            _settingsManager.SaveDataGridSettings(LineGridSettingsId, settings);
        }
        finally
        {
            _isSyncingColumns = false;
        }
    }

    /// <summary>
    /// Computes and displays the GP difference between order and quote, read as
    /// order - quote (negative = order is leaner)
    /// </summary>
    private void OnDetailGpUpdated(object sender, EventArgs e)
    {
        // Nothing is shown until both controls have a GP amount, so the first of the two updates
        // leaves the variance unchanged.
        if (QuoteDetailControl.GpAmount is not { } quoteAmt || OrderDetailControl.GpAmount is not { } orderAmt)
            return;

        // Worked example: a quote GP of 1,200 and an order GP of 1,000 give -200. The percent
        // difference is null unless both percents are known.
        var gpAmountDiff = orderAmt - quoteAmt;
        decimal? gpPercentDiff = QuoteDetailControl.GpPercent is { } quotePct && OrderDetailControl.GpPercent is { } orderPct
            ? orderPct - quotePct
            : null;

        // The variance is always shown on the order control, never on the quote control.
        OrderDetailControl.ShowGpVariance(gpAmountDiff, gpPercentDiff);
    }

    /// <summary>
    /// Synchronizes horizontal scroll position between the two detail controls
    /// </summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollToHorizontalOffset on the target raises ScrollChanged there too; this guard stops
        // the two viewers from feeding each other.
        if (_isSyncingScroll)
            return;

        // Only sync horizontal scroll
        if (e.HorizontalChange == 0)
            return;

        _isSyncingScroll = true;

        try
        {
            var changedScrollViewer = (ScrollViewer)sender;
            var targetScrollViewer = changedScrollViewer == _quoteScrollViewer
                ? _orderScrollViewer
                : _quoteScrollViewer;

            if (targetScrollViewer != null)
            {
                // A viewer resting at the end of a narrower extent does not pull the wider one back.
                if (changedScrollViewer.HorizontalOffset >= changedScrollViewer.ScrollableWidth
                    && targetScrollViewer.HorizontalOffset > changedScrollViewer.HorizontalOffset)
                    return;

                targetScrollViewer.ScrollToHorizontalOffset(changedScrollViewer.HorizontalOffset);
            }
        }
        finally
        {
            _isSyncingScroll = false;
        }
    }

    /// <summary>
    /// Recursively searches for a descendant of the specified type in the visual tree
    /// </summary>
    /// <typeparam name="T">The type to search for</typeparam>
    /// <param name="parent">The parent object to search within</param>
    /// <returns>The first descendant of the specified type, or null if not found</returns>
    private static T? FindDescendant<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is T result)
                return result;

            var descendant = FindDescendant<T>(child);
            if (descendant != null)
                return descendant;
        }

        return null;
    }

    /// <summary>
    /// Handles window closed event to clean up resources
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Handles the Close button click - closes the window
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
