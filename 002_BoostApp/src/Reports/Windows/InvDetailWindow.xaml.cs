using System;
using Boost.App.Reports.Components;
using Boost.App.UI.Windows;
using Boost.App.Core.Data;
using Microsoft.Extensions.Configuration;

// Window for displaying detailed line items for a specific invoice
// Wraps the reusable InvDetailControl component

namespace Boost.App.Reports.Windows;

public sealed partial class InvDetailWindow : BrandWindow, IDisposable
{
    private readonly BoostDbContext _boostDbContext;
    private readonly IConfiguration _configuration;
    private readonly string _invNum;
    private readonly bool _isQuote;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the InvDetailWindow
    /// </summary>
    /// <param name="invNum">The invoice number to display line items for</param>
    /// <param name="isQuote">Whether this is a quote (true) or invoice (false)</param>
    /// <param name="boostDbContext">Database context for querying invoice data</param>
    /// <param name="configuration">Application configuration</param>
    public InvDetailWindow(
        string invNum,
        bool isQuote,
        BoostDbContext boostDbContext,
        IConfiguration configuration)
    {
        // InitializeComponent runs before validation, so DetailControl exists even if a null
        // argument throws afterwards.
        InitializeComponent();

        // Validate and store parameters
        _invNum = invNum ?? throw new ArgumentNullException(nameof(invNum));
        _isQuote = isQuote;

        _boostDbContext = boostDbContext ?? throw new ArgumentNullException(nameof(boostDbContext));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        // Set window title
        Title = isQuote ? "Quote Details" : "Invoice Details";

        // Subscribe to events
        Loaded += Window_Loaded;
        Closed += Window_Closed;
    }

    /// <summary>
    /// This class has no finalizer, so there is nothing to suppress; all cleanup happens through
    /// Window_Closed or a direct call.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
    }

    private void Dispose(bool disposing)
    {
        // Dispose runs from Window_Closed and may also be called directly; the flag makes the
        // second call a no-op, so the control is never disposed twice.
        if (_disposed) return;

        if (disposing)
        {
            // Unsubscribe from events
            Loaded -= Window_Loaded;
            Closed -= Window_Closed;

            // Clean up control
            DetailControl?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Initializes the control with database context and parameters when window loads
    /// </summary>
    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Initialize the control with the required parameters
            DetailControl.BoostDbContext = _boostDbContext;
            DetailControl.Configuration = _configuration;
            DetailControl.IsQuote = _isQuote;
            DetailControl.InvNum = _invNum;
        }
        catch (Exception ex)
        {
            // Errors from setting up the control are reported here instead of being rethrown, so
            // the window stays open but empty.
            BoostMessageBox.Show(
                $"Failed to load {(_isQuote ? "quote" : "invoice")} details: {ex.Message}",
                "Error",
                BoostMessageBoxType.Error);
        }
    }

    /// <summary>
    /// Cleanup resources when window closes
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Handles Close button click - closes the window
    /// </summary>
    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
