using System;
using System.Threading.Tasks;
using Boost.App.Core.Services;
using Microsoft.Data.SqlClient;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Result of the lightweight ZENLAVO schema-version probe.
    /// </summary>
    public sealed class ZenlavoCompatibilityResult
    {
        public required ZenlavoCompatibility Compatibility { get; init; }

        /// <summary>
        /// The raw `Schema_Version` value read from ZENLAVO, or null when no value
        /// could be read (no connection string, connection or query failure,
        /// or an empty result).
        /// </summary>
        public string DetectedVersion { get; init; }
    }
}
namespace Boost.App.Core.Services
{
    /// <summary>
    /// Lightweight, silent startup probe for the ZENLAVO schema version.
    ///
    /// Runs one query against the ZENLAVO connection string that
    /// DatabaseConnectionManager last validated, and compares the result
    /// with <see cref="MinimumVersion"/>.
    /// </summary>
    public class ZenlavoVersionService : IZenlavoVersionService
    {
        private readonly DatabaseConnectionManager _connectionManager;

        /// <summary>
        /// Lowest ZENLAVO schema version this build accepts. `Schema_Version` is
        /// parsed as a dotted version.
        /// </summary>
        public static readonly Version MinimumVersion = new(24, 1, 0);

        /// <summary>
        /// <see cref="MinimumVersion"/> with three parts when BUILD is set,
        /// two when it's 0.
        /// </summary>
        public static string MinimumVersionDisplay =>
            MinimumVersion.Build > 0 ? MinimumVersion.ToString(3) : MinimumVersion.ToString(2);

        private const string VersionQuery =
            "SELECT TOP 1 Schema_Version FROM dbChanges ORDER BY ID DESC";

        public ZenlavoVersionService(DatabaseConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }

        /// <summary>
        /// Never throws: every failure mode (no connection string yet, a real
        /// connection/query error, or a value that isn't a version) collapses
        /// into <see cref="ZenlavoCompatibility.Undetermined"/>. The raw value is
        /// still reported in <see cref="ZenlavoCompatibilityResult.DetectedVersion"/>
        /// when one was read.
        /// </summary>
        public async Task<ZenlavoCompatibilityResult> CheckAsync()
        {
            var connectionString = _connectionManager.LastValidZenlavoConnectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                return new ZenlavoCompatibilityResult { Compatibility = ZenlavoCompatibility.Undetermined };
            }

            string rawVersion;
            try
            {
                await using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                await using var command = new SqlCommand(VersionQuery, connection);

                // Short timeout — this runs on every app start and must never stall it.
                command.CommandTimeout = 10;

                var scalar = await command.ExecuteScalarAsync();
                // A non-string column type yields null here and is reported as Undetermined with
                // no DetectedVersion.
                rawVersion = scalar as string;
            }
            catch (Exception)
            {
                return new ZenlavoCompatibilityResult { Compatibility = ZenlavoCompatibility.Undetermined };
            }

            if (string.IsNullOrWhiteSpace(rawVersion) || !Version.TryParse(rawVersion.Trim(), out var parsed))
            {
                return new ZenlavoCompatibilityResult
                {
                    Compatibility = ZenlavoCompatibility.Undetermined,
                    DetectedVersion = rawVersion,
                };
            }

            var compatibility = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)) >= MinimumVersion
                ? ZenlavoCompatibility.Compatible
                : ZenlavoCompatibility.TooOld;

            return new ZenlavoCompatibilityResult
            {
                Compatibility = compatibility,
                DetectedVersion = rawVersion,
            };
        }
    }
}
