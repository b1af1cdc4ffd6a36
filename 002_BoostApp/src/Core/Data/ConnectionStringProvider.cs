/*
 * Builds SQL Server connection strings for the Boost and ZENLAVO databases from one configured
 * template. It fills in the server, the database name and the stored SQL credentials, then caches
 * each result in a static dictionary guarded by one lock. The Get methods return the cached string
 * unless asked to refresh; a refresh drops the entry and rebuilds it. A build that throws stores
 * nothing, so the next call tries again. TestConnection opens a connection with any given string
 * and runs a trivial query, and GetFriendlyErrorMessage turns most SQL failures into readable
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Boost.App.Core.Services;

namespace Boost.App.Core.Data
{
    public static class ConnectionStringProvider
    {
        private static readonly object LockObject = new object();
        
        /// <summary>
        /// Keyed by "BoostDb" and "ZenlavoDb" and kept for the life of the process. Once a key is
        /// filled, later calls get that string whatever configuration they pass, until a refresh
        /// removes it.
        /// </summary>
        private static readonly Dictionary<string, string> _connectionStrings = new Dictionary<string, string>();
        /// <summary>
        /// In seconds; appended only when the built string names no timeout of its own.
        /// </summary>
        private const int DefaultConnectionTimeout = 30;

        /// <summary>
        /// Raised for null or empty stored credentials. It is a different type from the
        /// InvalidOperationException used for missing configuration, so callers can tell the two
        /// cases apart.
        /// </summary>
        public class SqlCredentialsException : Exception
        {
            public SqlCredentialsException(string message) : base(message) { }
        }

        /// <summary>
        /// Builds the Boost connection string from configured values.
        /// </summary>
        public static string GetBoostConnectionString(IConfiguration configuration, bool refreshCredentials = false)
        {
            // Removal, lookup, build and store all run under the one lock, including the
            // credential fetch. Two concurrent callers therefore cannot both build and overwrite
            // each other, and a refresh cannot interleave with a read.
            lock (LockObject)
            {
                if (refreshCredentials)
                {
                    _connectionStrings.Remove("BoostDb");
                }

                if (_connectionStrings.TryGetValue("BoostDb", out var cached))
                {
                    return cached;
                }

                var connectionString = BuildBoostConnectionString(configuration);
                _connectionStrings["BoostDb"] = connectionString;
                return connectionString;
            }
        }

        /// <summary>
        /// Builds the ZENLAVO connection string from configured values.
        /// </summary>
        public static string GetZenlavoConnectionString(IConfiguration configuration, bool refreshCredentials = false)
        {
            // Same cache pattern as the Boost method, using the same lock and a separate key.
            lock (LockObject)
            {
                if (refreshCredentials)
                {
                    _connectionStrings.Remove("ZenlavoDb");
                }

                if (_connectionStrings.TryGetValue("ZenlavoDb", out var cached))
                {
                    return cached;
                }

                var connectionString = BuildZenlavoConnectionString(configuration);
                _connectionStrings["ZenlavoDb"] = connectionString;
                return connectionString;
            }
        }

        /// <summary>
        /// Builds the Boost connection string using the stored SQL credentials.
        /// </summary>
        private static string BuildBoostConnectionString(IConfiguration configuration)
        {
            var template = configuration.GetConnectionString("Boost_Entities")
                ?? throw new InvalidOperationException("Boost_Entities connection string is missing in configuration.");
            var serverName = configuration["BoostConfig:ServerName"]
                ?? throw new InvalidOperationException("ServerName is not configured.");
            var boostDb = configuration["BoostConfig:BoostDb"]
                ?? throw new InvalidOperationException("BoostDb is not configured.");

            // Credentials are read only when a string is built. Because results are cached,
            // changed credentials take effect only after a call with refreshCredentials set.
            var credentials = SqlCredentialManager.GetCredentials();
            if (credentials == null || string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
            {
                throw new SqlCredentialsException("SQL credentials are invalid or cannot be decrypted.");
            }

            // A placeholder missing from the template is simply left alone. Example:
            // "Server={ServerName};Database={BoostDb};User Id={SQL_USER};Password={SQL_PW}" with
            // server SQL01 and database BoostDb becomes "Server=SQL01;Database=BoostDb;User
            // Id=…;Password=…". The check below then appends ";Connection Timeout=30".
            var connectionString = template
                .Replace("{ServerName}", serverName)
                .Replace("{BoostDb}", boostDb)
                .Replace("{SQL_USER}", credentials.Username)
                .Replace("{SQL_PW}", credentials.Password);

            // Either spelling, in any letter case, counts as an existing timeout, so a second one
            // is not appended.
            if (!connectionString.Contains("Connection Timeout=", StringComparison.OrdinalIgnoreCase) &&
                !connectionString.Contains("Connect Timeout=", StringComparison.OrdinalIgnoreCase))
            {
                connectionString += $";Connection Timeout={DefaultConnectionTimeout}";
            }

            return connectionString;
        }

        /// <summary>
        /// Builds the ZENLAVO connection string using the stored SQL credentials.
        /// </summary>
        private static string BuildZenlavoConnectionString(IConfiguration configuration)
        {
            var template = configuration.GetConnectionString("Boost_Entities")
                ?? throw new InvalidOperationException("Boost_Entities connection string is missing in configuration.");
            var serverName = configuration["BoostConfig:ServerName"]
                ?? throw new InvalidOperationException("ServerName is not configured.");
            var zenlavoDb = configuration["BoostConfig:ZenlavoDb"]
                ?? throw new InvalidOperationException("ZenlavoDb is not configured.");

            var credentials = SqlCredentialManager.GetCredentials();
            if (credentials == null || string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
            {
                throw new SqlCredentialsException("SQL credentials are invalid or cannot be decrypted.");
            }

            // The ZENLAVO database name fills the {BoostDb} placeholder, so one template serves both
            // databases and only the database name differs.
            var connectionString = template
                .Replace("{ServerName}", serverName)
                .Replace("{BoostDb}", zenlavoDb)
                .Replace("{SQL_USER}", credentials.Username)
                .Replace("{SQL_PW}", credentials.Password);

            if (!connectionString.Contains("Connection Timeout=", StringComparison.OrdinalIgnoreCase) &&
                !connectionString.Contains("Connect Timeout=", StringComparison.OrdinalIgnoreCase))
            {
                connectionString += $";Connection Timeout={DefaultConnectionTimeout}";
            }

            return connectionString;
        }

        /// <summary>
        /// Tests whether a SQL Server connection string can successfully open a connection
        /// and execute a trivial query.
        /// </summary>
        /// <param name="connectionString">SQL Server connection string to test.</param>
        /// <returns>Tuple indicating success and an optional error message.</returns>
        public static async Task<(bool success, string? errorMessage)> TestConnection(string connectionString)
        {
            // The connection is disposed on every return path, including the catch blocks. An
            // unparseable string throws from this constructor, which sits outside the try, so that
            // exception reaches the caller instead of becoming a false result.
            await using var connection = new SqlConnection(connectionString);
            try
            {
                await connection.OpenAsync();

                // Running a query confirms the opened connection can execute commands. The
                // 10-second limit applies to this command only; opening is bounded by the timeout
                // in the connection string.
                await using var command = new SqlCommand("SELECT 1", connection);
                command.CommandTimeout = 10;
                await command.ExecuteScalarAsync();

                return (true, null);
            }
            catch (SqlException ex) when (ex.Number == 233)
            {
                // Error 233 is caught by this earlier filter, so it gets this message and never
                // reaches GetFriendlyErrorMessage.
                return (false, "Invalid SQL credentials. Please update your login information.");
            }
            catch (SqlException ex)
            {
                var friendlyMessage = GetFriendlyErrorMessage(ex);
                return (false, friendlyMessage);
            }
            catch (Exception ex)
            {
                // Any other exception type is returned with its raw message rather than rethrown.
                return (false, $"Unexpected error: {ex.Message}");
            }
        }

        // Kept for backward compatibility
        public static string GetConnectionString(IConfiguration configuration, bool refreshCredentials = false)
        {
            // Uses the same "BoostDb" cache entry, so a refresh through either method affects
            // both.
            return GetBoostConnectionString(configuration, refreshCredentials);
        }

        /// <summary>
        /// Maps a few error numbers to fixed text, and 18456 gets the same text TestConnection uses
        /// for 233. Any other number falls through with its number and message kept, e.g. number
        /// 50000 with message "x" gives "Database connection error (50000): x".
        /// </summary>
        private static string GetFriendlyErrorMessage(SqlException ex)
        {
            // Common error codes and their friendly messages
            return ex.Number switch
            {
                18456 => "Invalid SQL credentials. Please update your login information.",
                40615 => "The specified server is not allowing connections.",
                -2 or 10060 => "Connection timed out. Please check your network connection and server availability.",
                10053 or 10054 => "Network connection was interrupted. Please check your network connection.",
                4060 => "Cannot open the Boost and/or ZENLAVO database. Please verify the database names.",
                _ => $"Database connection error ({ex.Number}): {ex.Message}"
            };
        }
    }
}
