/*
 * Builds a new BoostDbContext on each call from the connection manager's
 * LastValidBoostConnectionString. The context is set up for SQL Server with a 30-second command
 * timeout, retries on transient errors and untracked queries. The configuration object is passed
 * to the context unchanged, and each returned context belongs to the caller to dispose.
 */
using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Core.Data
{
    /// <summary>
    /// Creates and configures DbContext instances on demand, always using the
    /// validated Boost connection string.
    /// </summary>
    public class BoostDbContextFactory : Interfaces.IBoostDbContextFactory
    {
        /// <summary>
        /// Retryable SQL Server error codes:
        /// 233 = Connection initialization error
        /// -2  = Timeout
        /// 10060 = Network timeout
        /// 40197 = Azure SQL transient error
        /// 40501 = Azure SQL service busy
        /// 40613 = Azure SQL connection closed
        /// </summary>
        private static readonly int[] RetryableErrorCodes = new[]
        {
            233, -2, 10060, 10928, 10929, 10053, 10054, 10061, 40197, 40501, 40613
        };

        private readonly Services.DatabaseConnectionManager _connectionManager;
        private readonly IConfiguration _configuration;

        public BoostDbContextFactory(
            Services.DatabaseConnectionManager connectionManager,
            IConfiguration configuration)
        {
            _connectionManager = connectionManager;
            _configuration = configuration;
        }

        public BoostDbContext CreateDbContext()
        {
            var connectionString = _connectionManager.LastValidBoostConnectionString;
            // A null or empty value throws here, before any options are built.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("No valid Boost connection string available.");
            }

            var optionsBuilder = new DbContextOptionsBuilder<BoostDbContext>();

            optionsBuilder.UseSqlServer(connectionString, sqlOptions =>
            {
                sqlOptions.CommandTimeout(30);
                // These codes are added to the provider's built-in transient set. A failing
                // operation is retried up to five times, with each delay capped at 30 seconds,
                // before the last exception surfaces. While this strategy is active, a transaction
                // the caller opens must run inside the strategy's Execute call.
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: RetryableErrorCodes);
            });

            // Queries return untracked entities, so an entity loaded here must be attached or
            // marked updated before SaveChanges will write its changes.
            return new BoostDbContext(optionsBuilder.Options, _configuration)
            {
                ChangeTracker =
                {
                    QueryTrackingBehavior = QueryTrackingBehavior.NoTracking
                }
            };
        }
    }
}
