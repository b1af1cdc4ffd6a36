/*
 * Brings the Boost database schema up to date by running numbered SQL scripts embedded in the
 * assembly. On first run it creates the MigrationHistory table and records a baseline. It then
 * compares script names found in resources with names stored in that table, and applies the
 * missing ones in ascending sequence, each in its own transaction with a history row. A failure
 * rolls back that script and rethrows, so earlier scripts stay committed and later ones are not
 * tried.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Boost.App.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Boost.App.Core.Services;

public class DatabaseMigrationManager
{
  private readonly BoostDbContext _dbContext;
  private readonly ILogger<DatabaseMigrationManager> _logger;

  /// <summary>
  /// Captures a three-digit sequence and a description from a resource name ending in
  /// .Resources.Scripts.Migrations.NNN_Description.sql, matched case-insensitively.
  /// </summary>
  private static readonly Regex MigrationPattern = new(
      @"\.Resources\.Scripts\.Migrations\.(\d{3})_(.+)\.sql$",
      RegexOptions.IgnoreCase);

  public DatabaseMigrationManager(
      BoostDbContext dbContext,
      ILogger<DatabaseMigrationManager> logger)
  {
    _dbContext = dbContext;
    _logger = logger;
  }

  /// <summary>
  /// Applies every embedded migration script that is not yet recorded in
  /// <c>MigrationHistory</c>, in sequence order. Each migration runs in its
  /// own transaction and is rolled back if it fails.
  /// </summary>
  public async Task<bool> MigrateDatabase()
  {
    _logger.LogInformation("Starting database migration process");

    var appVersion = GetAppVersion();
    _logger.LogInformation("Application version: {Version}", appVersion);

    // Bootstrap and all migrations run inside this delegate, so if the configured strategy
    // retries, the whole sequence is repeated and the applied list is read again.
    var strategy = _dbContext.Database.CreateExecutionStrategy();

    return await strategy.ExecuteAsync(async () =>
    {
      await Bootstrap(appVersion);

      var discovered = DiscoverMigrations();
      _logger.LogInformation("Discovered {Count} migration(s) in embedded resources", discovered.Count);

      var applied = await _dbContext.MigrationHistory
          .Select(m => m.MigrationName)
          .ToListAsync();

      // Names in history with no matching embedded script only produce warnings; they never stop
      // the run.
      foreach (var name in applied.Where(a => discovered.All(d => d.Name != a)))
      {
        _logger.LogWarning("Migration '{Name}' exists in database but not in embedded resources", name);
      }

      // Pending scripts are found by full name, not by sequence, and are then run in ascending
      // sequence order.
      var pending = discovered
          .Where(d => !applied.Contains(d.Name))
          .OrderBy(d => d.Sequence)
          .ToList();

      if (pending.Count == 0)
      {
        _logger.LogInformation("No pending migrations");
        return true;
      }

      _logger.LogInformation("Found {Count} pending migration(s)", pending.Count);

      foreach (var migration in pending)
      {
        _logger.LogInformation("Applying migration: {Name}", migration.Name);

        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
          // Each script is split into batches, and empty or whitespace-only batches are skipped
          // rather than sent to the server.
          var batches = await SqlResourceReader.SplitSqlBatches(
              await SqlResourceReader.ReadSqlResourceAsync(migration.ResourceName));

          foreach (var batch in batches)
          {
            if (string.IsNullOrWhiteSpace(batch)) continue;
            await _dbContext.Database.ExecuteSqlRawAsync(batch);
          }

          // The history row is written inside the same transaction, so a script counts as applied
          // only if both its SQL and this insert commit. The interpolated values are sent as
          // parameters.
          await _dbContext.Database.ExecuteSqlInterpolatedAsync(
            $@"INSERT INTO [dbo].[MigrationHistory] (MigrationName, AppliedOn, AppVersion)
                           VALUES ({migration.Name}, {DateTime.UtcNow}, {appVersion})");

          await transaction.CommitAsync();
          _logger.LogInformation("Migration '{Name}' applied successfully", migration.Name);
        }
        catch (Exception ex)
        {
          _logger.LogError(ex, "Migration '{Name}' failed, rolling back", migration.Name);
          await transaction.RollbackAsync();
          // Rethrowing stops the loop, so migrations after the failing one stay pending until the
          // next run.
          throw;
        }
      }

      _logger.LogInformation("Database migration completed successfully");
      return true;
    });
  }

  /// <summary>
  /// Ensures the <c>MigrationHistory</c> table exists, creating it and recording
  /// the initial baseline if absent. Also drops the obsolete <c>ProgVer</c> table.
  /// </summary>
  private async Task Bootstrap(string appVersion)
  {
    // Reads a COUNT from INFORMATION_SCHEMA; any value above zero means the table already exists
    // and bootstrapping is skipped.
    int exists = await _dbContext.Database.SqlQueryRaw<int>(
      @"SELECT COUNT(*) AS [Value] FROM INFORMATION_SCHEMA.TABLES
                  WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'MigrationHistory'").SingleAsync();

    if (exists > 0) return;

    _logger.LogInformation("MigrationHistory table not found — bootstrapping migration system");

    await using var transaction = await _dbContext.Database.BeginTransactionAsync();
    try
    {
      await _dbContext.Database.ExecuteSqlRawAsync(
        @"CREATE TABLE [dbo].[MigrationHistory] (
                    [Id]            INT IDENTITY(1,1) PRIMARY KEY,
                    [MigrationName] NVARCHAR(200) NOT NULL,
                    [AppliedOn]     DATETIME2(7)  NOT NULL,
                    [AppVersion]    NVARCHAR(20)  NULL
                )");

      await _dbContext.Database.ExecuteSqlRawAsync(
        @"CREATE UNIQUE NONCLUSTERED INDEX [UQ_MigrationHistory_MigrationName]
                  ON [dbo].[MigrationHistory] ([MigrationName])");

      // The baseline name 001_InitialBaseline is recorded as applied, so an embedded script with
      // that exact name is never run.
      await _dbContext.Database.ExecuteSqlInterpolatedAsync(
        $@"INSERT INTO [dbo].[MigrationHistory] (MigrationName, AppliedOn, AppVersion)
                   VALUES ({"001_InitialBaseline"}, {DateTime.UtcNow}, {appVersion})");

      // The ProgVer drop happens only in this first-run path, because the method returns early
      // once MigrationHistory exists.
      await _dbContext.Database
        .ExecuteSqlRawAsync("IF OBJECT_ID('dbo.ProgVer', 'U') IS NOT NULL DROP TABLE [dbo].[ProgVer]");

      await transaction.CommitAsync();
      _logger.LogInformation("Migration system bootstrapped successfully");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to bootstrap migration system");
      await transaction.RollbackAsync();
      throw;
    }
  }

  /// <summary>
  /// Finds the migration scripts embedded in this assembly, ordered by their
  /// three-digit sequence number. Duplicate sequence numbers are rejected.
  /// </summary>
  private static List<DiscoveredMigration> DiscoverMigrations()
  {
    var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
    var migrations = new List<DiscoveredMigration>();

    foreach (var resourceName in resourceNames)
    {
      var match = MigrationPattern.Match(resourceName);
      if (!match.Success) continue;

      // The group is exactly three digits, so int.Parse cannot fail here; 007 gives sequence 7.
      int sequence = int.Parse(match.Groups[1].Value);
      string description = match.Groups[2].Value;

      // Name keeps the original digits, so resource
      // X.Resources.Scripts.Migrations.004_AddIndex.sql becomes Name 004_AddIndex with Sequence 4.
      migrations.Add(new DiscoveredMigration
      {
        Sequence = sequence,
        Name = match.Groups[1].Value + "_" + description,
        ResourceName = resourceName
      });
    }

    // Two scripts such as 005_A and 005_B share sequence 5 and cause an exception listing 5,
    // before anything is executed.
    var duplicates = migrations
        .GroupBy(m => m.Sequence)
        .Where(g => g.Count() > 1)
        .ToList();

    if (duplicates.Count > 0)
    {
      throw new InvalidOperationException(
          "Duplicate migration sequence numbers found: " + string.Join(", ", duplicates.Select(g => g.Key)));
    }

    return migrations.OrderBy(m => m.Sequence).ToList();
  }

  private static string GetAppVersion()
  {
    // A missing assembly version is recorded as 0.0.0.0.
    return (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0)).ToString();
  }

  private class DiscoveredMigration
  {
    public required int Sequence { get; init; }
    public required string Name { get; init; }
    public required string ResourceName { get; init; }
  }
}
