using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Boost.App.UI.Windows;
using Boost.App.Core.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Reports.Windows;

public sealed partial class JobHistoryWindow : BrandWindow, IDisposable
{
    // Store DbContext as a field to ensure consistent database access
    private readonly BoostDbContext? _boostDbContext;
    private readonly IConfiguration? _configuration;
    private readonly string? _jobId;
    private bool _disposed;

    /// <summary>
    /// Gets the job information to display
    /// </summary>
    public string JobInfo { get; }

    /// <summary>
    /// Constructs a new instance of the JobHistoryWindow
    /// </summary>
    /// <param name="jobId">The job ID to retrieve history for</param>
    /// <param name="zenlavoOrder">The ZENLAVO order number for display</param>
    /// <param name="boostDbContext">Database context for queries</param>
    /// <param name="configuration">Application configuration</param>
    public JobHistoryWindow(string jobId, string zenlavoOrder, BoostDbContext boostDbContext, IConfiguration configuration)
    {
        // The checks run before InitializeComponent, so a bad argument throws before any UI is
        // built.
        if (string.IsNullOrEmpty(jobId))
            throw new ArgumentException("JobID cannot be null or empty", nameof(jobId));
        if (boostDbContext == null)
            throw new ArgumentNullException(nameof(boostDbContext));
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        InitializeComponent();

        _jobId = jobId;
        _boostDbContext = boostDbContext;
        _configuration = configuration;
        JobInfo = $"Job History for ZENLAVO Order: {zenlavoOrder}";

        DataContext = this;
        
        // Loaded is wired to an async void lambda, so every failure must be caught inside
        // LoadJobHistoryAsync or it would reach the dispatcher unhandled.
        Loaded += async (_, _) => await LoadJobHistoryAsync();
    }

    /// <summary>
    /// Loads job history data from the database asynchronously
    /// </summary>
    private async Task LoadJobHistoryAsync()
    {
        try
        {
            // Validate database context
            if (_boostDbContext == null)
            {
                throw new InvalidOperationException("Database context is not initialized.");
            }

            // Validate configuration
            if (_configuration == null)
            {
                throw new InvalidOperationException("Configuration is not initialized.");
            }

            // Get database name from configuration
            string? zenlavoDb = _configuration.GetSection("BoostConfig")["ZenlavoDb"];
            if (string.IsNullOrEmpty(zenlavoDb))
            {
                throw new InvalidOperationException("ZenlavoDb configuration value is missing.");
            }
            // The database name can't be a SQL parameter, so it is spliced into the text as a
            // bracketed identifier; doubling "]" keeps a name containing "]" from closing the
            // brackets early.
            var safeZenlavoDb = zenlavoDb.Replace("]", "]]");

            var dataTable = new DataTable();
            
            // Use DbContext's connection instead of creating new connection string
            var connection = _boostDbContext.Database.GetDbConnection();
            if (connection == null)
            {
                throw new InvalidOperationException("Unable to create database connection.");
            }

            await using var command = connection.CreateCommand();
            command.CommandText = $@"
                SELECT [EditReason]
                      ,[EditField]
                      ,[OldVal]
                      ,[NewVal]
                      ,[LastChangedBy]
                      ,[LastChangedDateTime]
                FROM [{safeZenlavoDb}].[dbo].[XJOBHISTORY]
                WHERE [JobID] = @JobID
                ORDER BY [LastChangedDateTime] DESC";

            var jobIdParameter = command.CreateParameter();
            jobIdParameter.ParameterName = "@JobID";
            jobIdParameter.Value = _jobId ?? throw new InvalidOperationException("JobID is null.");
            command.Parameters.Add(jobIdParameter);

            // A connection the context already opened is reused as is; OpenAsync on an open
            // connection would throw.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
            }
            
            await using var reader = await command.ExecuteReaderAsync();
            // DataTable.Load reads all rows before the reader is disposed; an empty result gives
            // an empty grid, not an error.
            dataTable.Load(reader);
            
            HistoryGrid.ItemsSource = dataTable.DefaultView;
        }
        catch (Exception ex)
        {
            var errorMessage = $"Error loading job history: {ex.Message}";
            if (ex.InnerException != null)
            {
                // Only one level of inner exception is added to the message.
                errorMessage += $"\nInner Exception: {ex.InnerException.Message}";
            }
            BoostMessageBox.Show(
                errorMessage,
                "Error",
                BoostMessageBoxType.Error);
        }
    }

    /// <summary>
    /// Handles the Close button click event
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Cleanup method to properly dispose of resources.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // Clean up any IDisposable objects
            if (HistoryGrid?.ItemsSource is DataView dataView)
            {
                dataView.Dispose();
                HistoryGrid.ItemsSource = null;
            }
        }

        _disposed = true;
    }

    /// <summary>
    /// Implements IDisposable pattern
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Finalizer
    ~JobHistoryWindow()
    {
        // When called from the finalizer, disposing is false, so no UI objects are touched on the
        // finalizer thread.
        Dispose(false);
    }
}
