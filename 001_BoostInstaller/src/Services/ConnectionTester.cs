/*
 * Connects to the master database of a SQL Server with either Windows or SQL authentication.
 * TestConnectionAsync opens a connection with a 10-second timeout, asks whether the login is in
 * the sysadmin role, and turns every exception into a failed result instead of throwing.
 * BuildAdminConnectionString builds the string for later admin work with a 30-second timeout and
 * an application name, without connecting.
 */
using Microsoft.Data.SqlClient;

namespace Boost.Installer.Services;

/// <summary>
/// HasAdminAccess is true only when Success is true, and Message holds text ready to show to the
/// user.
/// </summary>
public class ConnectionTestResult
{
    public bool Success { get; init; }
    public bool HasAdminAccess { get; init; }
    public string Message { get; init; } = string.Empty;
}

public static class ConnectionTester
{
    public static async Task<ConnectionTestResult> TestConnectionAsync(
        string serverName,
        bool useWindowsAuth,
        string username,
        string password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = "master",
            ConnectTimeout = 10
        };

        // With Windows authentication, username and password are ignored.
        if (useWindowsAuth)
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = username;
            builder.Password = password;
        }

        try
        {
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin')", connection);
            var result = await cmd.ExecuteScalarAsync();
            // IS_SRVROLEMEMBER returns 1, 0 or NULL, so anything other than an int 1, including a
            // DBNull result, counts as no sysadmin.
            var hasSysAdmin = result is int i && i == 1;

            // Success is true even without sysadmin, so callers must check HasAdminAccess before
            // creating databases or logins.
            return new ConnectionTestResult
            {
                Success = true,
                HasAdminAccess = hasSysAdmin,
                Message = hasSysAdmin
                    ? "Connected successfully. Server has sysadmin access."
                    : "Connected, but the account does not have sysadmin access. Sysadmin is required to create databases and logins."
            };
        }
        catch (SqlException ex)
        {
            // SQL errors such as a failed login or an unreachable server get the "Connection
            // failed:" prefix.
            return new ConnectionTestResult
            {
                Success = false,
                HasAdminAccess = false,
                Message = $"Connection failed: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            // Any other exception raised inside the try is reported with the "Error:" prefix.
            return new ConnectionTestResult
            {
                Success = false,
                HasAdminAccess = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Uses the same authentication choice as the test but does not open a connection, so the
    /// returned string is unchecked.
    /// </summary>
    public static string BuildAdminConnectionString(
        string serverName,
        bool useWindowsAuth,
        string username,
        string password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = "master",
            ConnectTimeout = 30,
            ApplicationName = "Boost Installer"
        };

        if (useWindowsAuth)
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = username;
            builder.Password = password;
        }

        return builder.ConnectionString;
    }
}
