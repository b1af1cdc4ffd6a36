/*
 * Establishes the Boost database connection at startup, then the ZENLAVO one, retrying each up to
 * MaxRetries times. Each failed test or credential error shows a prompt on the UI dispatcher that
 * can open the SqlCreds dialog. Any refusal, fatal exception or exhausted retry shuts the
 * application down with exit code 1 and returns false. The connection strings that pass the test
 * are kept in the LastValid properties for later use.
 */
using System.Windows;
using Boost.App.Core.Data;
using Boost.App.Core.Logging;
using Boost.App.UI.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Core.Services;

public class DatabaseConnectionManager
{
  private readonly IConfiguration _configuration;

  // Validated connection strings that successfully connected
  public string? LastValidBoostConnectionString { get; private set; }
  /// <summary>
  /// Each of these is set only after TestConnection reports success, so it stays null while that
  /// connection has not been validated.
  /// </summary>
  public string? LastValidZenlavoConnectionString { get; private set; }

  /// <summary>
  /// Each database gets this many attempts. A failed attempt still shows the dialog, so a third
  /// failure followed by a saved dialog leaves the loop and reaches the final error message.
  /// </summary>
  private const int MaxRetries = 3;

  public DatabaseConnectionManager(IConfiguration configuration)
  {
    _configuration = configuration;
  }

  /// <summary>
  /// Logs just the Server/Database target of a connection string — never the
  /// full connection string, which contains the username and password.
  /// </summary>
  private static string DescribeTarget(string connectionString)
  {
    // SqlConnectionStringBuilder throws on malformed input; the catch turns that into a fixed
    // placeholder so a logging call can never abort the connection attempt.
    try
    {
      var csb = new SqlConnectionStringBuilder(connectionString);
      return $"{csb.DataSource}/{csb.InitialCatalog}";
    }
    catch (Exception)
    {
      return "(unparsable connection string)";
    }
  }

  private static async Task<bool?> ShowSqlCredsDialog(string message)
  {
    // Windows and message boxes must be created on the UI thread, so the whole prompt runs through
    // the dispatcher and its bool? result is awaited here.
    return await Application.Current.Dispatcher.InvokeAsync(() =>
    {
      // The splash is hidden first so the prompt and the dialog appear above it rather than behind
      // it.
      App.HideStartupSplash();

      var prompt = BoostMessageBox.Show(
          $"{message}\n\nWould you like to edit your SQL connection settings now?",
          "Database Connection Error",
          BoostMessageBoxType.Warning,
          BoostMessageBoxButtons.YesNo);

      // Choosing No returns false, which callers treat as a request to shut down.
      if (prompt != BoostMessageBoxResult.Yes)
        return false;

      var sqlCredsWindow = new SqlCreds();
      WindowPositionManager.CenterOnLaunchMonitor(sqlCredsWindow);
      var result = sqlCredsWindow.ShowDialog();

      // The connection will be retried — put the splash back up so the
      // user isn't left staring at a bare desktop.
      if (result == true)
        App.RestoreStartupSplash();

      // ShowDialog gives true when the settings were accepted, and false or null otherwise;
      // callers continue only on true.
      return result;
    });
  }

  /// <summary>
  /// The ZENLAVO connection is only tried once the Boost connection has succeeded; a false result
  /// means shutdown has already been requested.
  /// </summary>
  public async Task<bool> InitializeConnectionAsync()
  {
    // A false here means Shutdown has already been dispatched, so the ZENLAVO step is skipped.
    if (!await InitializeBoostConnectionAsync())
      return false;

    return await InitializeZenlavoConnectionAsync();
  }

  private async Task<bool> InitializeBoostConnectionAsync()
  {
    int retryCount = 0;

    // retryCount grows only after the user accepts the dialog; every other path returns, so the
    // loop runs at most MaxRetries times.
    while (retryCount < MaxRetries)
    {
      try
      {
        string connectionString = ConnectionStringProvider.GetBoostConnectionString(_configuration);
        var (connected, error) = await ConnectionStringProvider.TestConnection(connectionString);

        if (connected)
        {
          LastValidBoostConnectionString = connectionString;
          AppLog.Info("Boost database connected: " + DescribeTarget(connectionString));
          return true;
        }

        // The log shows only server and database, never the full connection string.
        AppLog.Warn($"Boost database connection attempt {retryCount + 1} of {MaxRetries} failed " +
            $"({DescribeTarget(connectionString)}): {error}");

        var result = await ShowSqlCredsDialog("Boost Database: " + error);

        // Both false and null (window closed) count as refusal.
        if (result != true)
        {
          await Application.Current.Dispatcher.InvokeAsync(() =>
          {
            Application.Current.Shutdown(1);
          });
          return false;
        }

        // Called with refreshCredentials: true once new settings are saved; the next pass calls
        // the provider again to build the string it tests.
        ConnectionStringProvider.GetBoostConnectionString(_configuration, refreshCredentials: true);
        retryCount++;
      }
      catch (ConnectionStringProvider.SqlCredentialsException)
      {
        // A credentials exception is handled like a failed test and uses up one attempt, but the
        // prompt asks for credentials instead of showing a server error.
        var result = await ShowSqlCredsDialog("SQL credentials are missing or cannot be decrypted. Please enter your SQL credentials.");

        if (result != true)
        {
          await Application.Current.Dispatcher.InvokeAsync(() =>
          {
            Application.Current.Shutdown(1);
          });
          return false;
        }

        ConnectionStringProvider.GetBoostConnectionString(_configuration, refreshCredentials: true);
        retryCount++;
      }
      catch (Exception ex)
      {
        // Any other exception, including one thrown while prompting, ends startup at once with an
        // error box and shutdown.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
          App.HideStartupSplash();
          BoostMessageBox.Show(
            "A fatal Boost database connection error occurred and Boost cannot continue.",
            "Error",
            BoostMessageBoxType.Error,
            BoostMessageBoxButtons.OK,
            exception: ex);

          Application.Current.Shutdown(1);
        });
        return false;
      }
    }

    // The loop ends without returning only after MaxRetries accepted dialogs, each followed by
    // another failure.
    AppLog.Error($"Boost database connection abandoned after {MaxRetries} attempts.");

    // Only reached when the retry loop is exhausted without either returning or shutting down.
    await Application.Current.Dispatcher.InvokeAsync(() =>
    {
      App.HideStartupSplash();
      BoostMessageBox.Show(
        "Unable to establish Boost database connection after multiple attempts. Please check your network connection, server name, database name, and SQL credentials.",
        "Connection Error",
        BoostMessageBoxType.Error,
        BoostMessageBoxButtons.OK);
      Application.Current.Shutdown(1);
    });
    return false;
  }

  private async Task<bool> InitializeZenlavoConnectionAsync()
  {
    // The same retry, prompt and shutdown flow as the Boost step, but using the ZENLAVO provider
    // methods and messages.
    int retryCount = 0;

    while (retryCount < MaxRetries)
    {
      try
      {
        string connectionString = ConnectionStringProvider.GetZenlavoConnectionString(_configuration);
        var (connected, error) = await ConnectionStringProvider.TestConnection(connectionString);

        if (connected)
        {
          LastValidZenlavoConnectionString = connectionString;
          AppLog.Info("ZENLAVO database connected: " + DescribeTarget(connectionString));
          return true;
        }

        AppLog.Warn($"ZENLAVO database connection attempt {retryCount + 1} of {MaxRetries} failed " +
            $"({DescribeTarget(connectionString)}): {error}");

        var result = await ShowSqlCredsDialog("ZENLAVO Database: " + error);

        if (result != true)
        {
          await Application.Current.Dispatcher.InvokeAsync(() =>
          {
            Application.Current.Shutdown(1);
          });
          return false;
        }

        ConnectionStringProvider.GetZenlavoConnectionString(_configuration, refreshCredentials: true);
        retryCount++;
      }
      catch (ConnectionStringProvider.SqlCredentialsException)
      {
        var result = await ShowSqlCredsDialog("SQL credentials are missing or cannot be decrypted. Please enter your SQL credentials.");

        if (result != true)
        {
          await Application.Current.Dispatcher.InvokeAsync(() =>
          {
            Application.Current.Shutdown(1);
          });
          return false;
        }

        ConnectionStringProvider.GetZenlavoConnectionString(_configuration, refreshCredentials: true);
        retryCount++;
      }
      catch (Exception ex)
      {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
          App.HideStartupSplash();
          BoostMessageBox.Show(
            "A fatal ZENLAVO database connection error occurred and Boost cannot continue.",
            "Error",
            BoostMessageBoxType.Error,
            BoostMessageBoxButtons.OK,
            exception: ex);

          Application.Current.Shutdown(1);
        });
        return false;
      }
    }

    AppLog.Error($"ZENLAVO database connection abandoned after {MaxRetries} attempts.");

    // Only reached when the retry loop is exhausted without either returning or shutting down.
    await Application.Current.Dispatcher.InvokeAsync(() =>
    {
      App.HideStartupSplash();
      BoostMessageBox.Show(
        "Unable to establish ZENLAVO database connection after multiple attempts. Please check your network connection, server name, database name, and SQL credentials.",
        "Connection Error",
        BoostMessageBoxType.Error,
        BoostMessageBoxButtons.OK);
      Application.Current.Shutdown(1);
    });
    return false;
  }
}
