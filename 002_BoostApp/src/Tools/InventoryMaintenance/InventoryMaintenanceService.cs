/*
 * Runs the inventory-maintenance stored procedures in the configured Zenlavo database and grants
 * the permissions those procedures rely on. Each procedure call opens a fresh pooled connection
 * through OpenAsync and builds its command through CreateCommand. RunAsync first records a run
 * with IM_StartRun and then executes it with IM_Execute on a second connection with a longer
 * timeout. If contact is lost once execution has begun, ResolveOutcomeAsync reads the run record
 * back through GetRunDetailAsync instead of assuming failure. GrantAsync works apart from all of
 * this, on an unpooled connection opened with administrator credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Boost.App.Core.Data;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Tools.InventoryMaintenance;

/// <summary>
/// Calls the inventory-maintenance stored procedures and grants the permissions they need.
/// </summary>
public sealed class InventoryMaintenanceService : IInventoryMaintenanceService
{
    /// <summary>
    /// Timeout for every command except IM_Execute, including the ad hoc lookup and grant
    /// statements in GrantAsync.
    /// </summary>
    private const int DefaultTimeoutSeconds = 30;
    /// <summary>
    /// Ten minutes, used only for IM_Execute because that call performs the actual inventory work.
    /// </summary>
    private const int ExecuteTimeoutSeconds = 600;

    private readonly IConfiguration configuration;

    public InventoryMaintenanceService(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Read from configuration on each access rather than cached, so a missing setting throws
    /// InvalidOperationException at whichever call first needs the name.
    /// </summary>
    private string ZenlavoDb => configuration["BoostConfig:ZenlavoDb"]
        ?? throw new InvalidOperationException("ZenlavoDb is not configured.");

    /// <inheritdoc />
    public async Task<MaintenancePermissions> GetPermissionsAsync()
    {
        await using SqlConnection connection = await OpenAsync();
        await using SqlCommand command = CreateCommand(connection, "dbo.IM_GetPermissions");
        command.Parameters.AddWithValue("@DatabaseName", ZenlavoDb);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();
        // An empty result is read as having none of the three permissions, not as an error.
        if (!await reader.ReadAsync())
            return new MaintenancePermissions(false, false, false);

        // Columns are found by name, so the procedure may return them in any order.
        return new MaintenancePermissions(
            reader.GetBoolean(reader.GetOrdinal("CanUpdateRolls")),
            reader.GetBoolean(reader.GetOrdinal("CanUpdateItems")),
            reader.GetBoolean(reader.GetOrdinal("CanViewServerState")));
    }

    /// <inheritdoc />
    public async Task<OtherSessionsResult> GetOtherSessionsAsync()
    {
        await using SqlConnection connection = await OpenAsync();
        await using SqlCommand command = CreateCommand(connection, "dbo.IM_GetSessions");
        command.Parameters.AddWithValue("@DatabaseName", ZenlavoDb);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

        // The first result set carries one CouldCheck row; the short-circuit keeps GetBoolean from
        // running when that set is empty, which gives false.
        bool couldCheck = await reader.ReadAsync()
            && reader.GetBoolean(reader.GetOrdinal("CouldCheck"));

        var sessions = new List<OtherSession>();
        // The second result set lists the other sessions; if it is absent, the list stays empty.
        // Ordinals are resolved once because they are fixed for a result set.
        if (await reader.NextResultAsync())
        {
            int host = reader.GetOrdinal("HostName");
            int program = reader.GetOrdinal("ProgramName");
            while (await reader.ReadAsync())
                sessions.Add(new OtherSession(reader.GetString(host), reader.GetString(program)));
        }

        return new OtherSessionsResult(couldCheck, sessions);
    }

    /// <inheritdoc />
    public async Task<MaintenanceRunResult> RunAsync(string windowsUser, string boostUser)
    {
        int runId;
        // The run is started on its own connection, which is disposed before execution begins, so
        // the run record and its id exist whatever happens to the execute connection.
        await using (SqlConnection connection = await OpenAsync())
        {
            await using SqlCommand command = CreateCommand(connection, "dbo.IM_StartRun");
            command.Parameters.AddWithValue("@DatabaseName", ZenlavoDb);
            command.Parameters.AddWithValue("@WindowsUser", windowsUser);
            command.Parameters.AddWithValue("@BoostUser", boostUser);
            runId = Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        // Declared outside the try so the catch can clear its pool and the finally can dispose it,
        // which an await using inside the try would not allow.
        SqlConnection? executeConnection = null;
        // Splits failures in two: before the flag is set (opening the connection, building the
        // command) the procedure cannot have started and the run is simply failed; after it, the
        // outcome is unknown and must be read from the server.
        bool executed = false;

        try
        {
            try
            {
                executeConnection = await OpenAsync();
                await using SqlCommand command = CreateCommand(executeConnection, "dbo.IM_Execute", ExecuteTimeoutSeconds);
                command.Parameters.AddWithValue("@RunId", runId);
                command.Parameters.AddWithValue("@DatabaseName", ZenlavoDb);

                // From here the procedure may reach its inventory updates.
                executed = true;

                await using SqlDataReader reader = await command.ExecuteReaderAsync();
                // A procedure that ends without a result row is treated like lost contact, and the
                // run record decides the outcome.
                if (!await reader.ReadAsync())
                    return await ResolveOutcomeAsync(runId, new InvalidOperationException(
                        "The maintenance procedure returned no result."));

                // Status text is parsed case-insensitively; text that matches no enum name becomes
                // Failed.
                var status = ParseStatus(reader.GetString(reader.GetOrdinal("Status")));
                var errorNumber = GetNullableInt(reader, "ErrorNumber");
                var errorMessage = GetNullableString(reader, "ErrorMessage");
                return new MaintenanceRunResult(runId, status, errorNumber, errorMessage);
            }
            catch (Exception ex)
            {
                // A broken connection must not go back to the pool.
                if (executeConnection != null)
                    SqlConnection.ClearPool(executeConnection);

                // The SQL error number is kept only when the exception is a SqlException; other
                // exceptions report a null number with their message.
                if (!executed)
                    return await FailAsync(runId, (ex as SqlException)?.Number, ex.Message);

                // Contact with the app was lost while the procedure was executing: ask the server
                // what it actually did before telling the operator anything.
                return await ResolveOutcomeAsync(runId, ex);
            }
        }
        finally
        {
            // Runs even when the catch returns early, so the execute connection is disposed on
            // every path.
            if (executeConnection != null)
                await executeConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Determines how a run that lost contact with the app ended, from the run record the
    /// server kept. Reports a failure only when the run record says so: a procedure that is
    /// still unfinished is unknown, not failed.
    /// </summary>
    private async Task<MaintenanceRunResult> ResolveOutcomeAsync(int runId, Exception error)
    {
        // Logged before the run record is read, so the original error is kept even if the read
        // also fails.
        AppLog.Error("Inventory maintenance lost contact with the maintenance procedure", error);

        MaintenanceRunInfo run;
        // Any read failure gives Unknown, including GetRunDetailAsync throwing because the run id
        // has no record.
        try
        {
            run = (await GetRunDetailAsync(runId)).Run;
        }
        catch (Exception readError)
        {
            AppLog.Error("Could not read the outcome of an inventory maintenance run", readError);
            return new MaintenanceRunResult(runId, MaintenanceRunStatus.Unknown, null, null);
        }

        // Only Applied and Failed count as final outcomes; every other status is reported as
        // Unknown, and error details are copied only for Failed.
        return run.Status switch
        {
            MaintenanceRunStatus.Applied => new MaintenanceRunResult(runId, MaintenanceRunStatus.Applied, null, null),
            MaintenanceRunStatus.Failed => new MaintenanceRunResult(runId, MaintenanceRunStatus.Failed, run.ErrorNumber, run.ErrorMessage),
            _ => new MaintenanceRunResult(runId, MaintenanceRunStatus.Unknown, null, null),
        };
    }

    /// <inheritdoc />
    public async Task<MaintenanceRunInfo?> GetLastAppliedRunAsync()
    {
        // Picks the first Applied run in the row order IM_GetRuns returns, or null when no run was
        // applied.
        IReadOnlyList<MaintenanceRunInfo> runs = await GetRunHistoryAsync();
        return runs.FirstOrDefault(r => r.Status == MaintenanceRunStatus.Applied);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MaintenanceRunInfo>> GetRunHistoryAsync()
    {
        // Every returned row becomes one run through ReadRun; no rows gives an empty list.
        await using SqlConnection connection = await OpenAsync();
        await using SqlCommand command = CreateCommand(connection, "dbo.IM_GetRuns");
        command.Parameters.AddWithValue("@DatabaseName", ZenlavoDb);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

        var runs = new List<MaintenanceRunInfo>();
        while (await reader.ReadAsync())
            runs.Add(ReadRun(reader));

        return runs;
    }

    /// <inheritdoc />
    public async Task<MaintenanceRunDetail> GetRunDetailAsync(int runId)
    {
        // Expects up to three result sets in order: the run row (required, or this throws), then
        // roll changes, then item changes. A missing later set leaves its list empty.
        await using SqlConnection connection = await OpenAsync();
        await using SqlCommand command = CreateCommand(connection, "dbo.IM_GetRunDetail");
        command.Parameters.AddWithValue("@RunId", runId);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

        if (!await reader.ReadAsync())
            throw new InvalidOperationException($"Maintenance run {runId} was not found.");

        MaintenanceRunInfo run = ReadRun(reader);

        var rolls = new List<RollChange>();
        if (await reader.NextResultAsync())
        {
            while (await reader.ReadAsync())
            {
                // Old_ values and Beg_Length are read as non-null doubles, while New_, Hist_Used
                // and Line_Resv are nullable.
                rolls.Add(new RollChange(
                    reader.GetString(reader.GetOrdinal("Roll_Num")),
                    reader.GetString(reader.GetOrdinal("FixRule")),
                    GetNullableString(reader, "Reason"),
                    reader.GetString(reader.GetOrdinal("Outcome")),
                    reader.GetDouble(reader.GetOrdinal("Beg_Length")),
                    reader.GetDouble(reader.GetOrdinal("Old_Used")),
                    GetNullableDouble(reader, "New_Used"),
                    reader.GetDouble(reader.GetOrdinal("Old_Resv")),
                    GetNullableDouble(reader, "New_Resv"),
                    reader.GetDouble(reader.GetOrdinal("Old_Avail")),
                    GetNullableDouble(reader, "New_Avail"),
                    GetNullableDouble(reader, "Hist_Used"),
                    GetNullableDouble(reader, "Line_Resv")));
            }
        }

        var items = new List<ItemChange>();
        if (await reader.NextResultAsync())
        {
            while (await reader.ReadAsync())
            {
                // Item rows use the same pattern: SystemRefNum and the Old_ values are required,
                // and the item number, units and New_ values may be NULL.
                items.Add(new ItemChange(
                    reader.GetInt32(reader.GetOrdinal("SystemRefNum")),
                    GetNullableString(reader, "Item_Num"),
                    GetNullableString(reader, "Units"),
                    reader.GetString(reader.GetOrdinal("FixRule")),
                    GetNullableString(reader, "Reason"),
                    reader.GetString(reader.GetOrdinal("Outcome")),
                    reader.GetDouble(reader.GetOrdinal("Old_Rcvd")),
                    GetNullableDouble(reader, "New_Rcvd"),
                    reader.GetDouble(reader.GetOrdinal("Old_Used")),
                    GetNullableDouble(reader, "New_Used"),
                    reader.GetDouble(reader.GetOrdinal("Old_Resv")),
                    GetNullableDouble(reader, "New_Resv"),
                    reader.GetDouble(reader.GetOrdinal("Old_Avail")),
                    GetNullableDouble(reader, "New_Avail")));
            }
        }

        return new MaintenanceRunDetail(run, rolls, items);
    }

    /// <inheritdoc />
    public async Task<GrantResult> GrantAsync(AdminCredentials credentials)
    {
        // The grants go to the login the app itself uses, taken from SqlCredentialManager, not to
        // the administrator. Without it nothing is attempted and both flags come back false.
        string? login = SqlCredentialManager.GetCredentials()?.Username;
        if (string.IsNullOrEmpty(login))
            return new GrantResult(false, false, "The Boost SQL login could not be determined.");

        // The grants run on a connection of their own, with the administrator's credentials,
        // and each one is attempted independently.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = configuration["BoostConfig:ServerName"]
                ?? throw new InvalidOperationException("ServerName is not configured."),
            InitialCatalog = "master",
            Encrypt = true,
            TrustServerCertificate = true,
            Pooling = false,
            ConnectTimeout = 15,
            ApplicationName = "Boost"
        };

        // Windows authentication uses the identity of the running process; otherwise a null user
        // name or password is passed as an empty string.
        if (credentials.UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = credentials.UserName ?? string.Empty;
            builder.Password = credentials.Password ?? string.Empty;
        }

        // Each flag is set only after its statement completes. errors collects one message per
        // failed step, and a connection failure skips both steps.
        bool inventoryGranted = false;
        bool serverStateGranted = false;
        var errors = new List<string>();

        try
        {
            // The connection opens on master and is switched to the Zenlavo database for the first
            // step.
            await using SqlConnection connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            try
            {
                // Database-level grants need the database user, so the login's SID is mapped to
                // its user name in that database.
                connection.ChangeDatabase(ZenlavoDb);

                string? databaseUser;
                await using (SqlCommand lookup = new SqlCommand(
                    "SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(@login)", connection))
                {
                    lookup.CommandTimeout = DefaultTimeoutSeconds;
                    lookup.Parameters.AddWithValue("@login", login);
                    databaseUser = await lookup.ExecuteScalarAsync() as string;
                }

                // Throwing here fails only the inventory step; the server-state step below still
                // runs.
                if (string.IsNullOrEmpty(databaseUser))
                    throw new InvalidOperationException(
                        $"The Boost SQL login has no user in the {ZenlavoDb} database.");

                // GRANT cannot take the principal as a parameter, so the statement is built
                // dynamically with QUOTENAME bracketing the user name. XACT_ABORT and the
                // transaction make both column grants apply together or not at all.
                await using SqlCommand grant = new SqlCommand(
                    @"DECLARE @sql NVARCHAR(MAX) =
    N'GRANT UPDATE (Amt_Used, Amt_Resv, Amt_Avail) ON dbo.RollInventory TO ' + QUOTENAME(@user) + N';
      GRANT UPDATE (Qty_Rcvd, Qty_Used, Qty_Resv, Qty_Avail) ON dbo.ItemInventory TO ' + QUOTENAME(@user) + N';';
SET XACT_ABORT ON;
BEGIN TRAN;
EXEC (@sql);
COMMIT;", connection);
                grant.CommandTimeout = DefaultTimeoutSeconds;
                grant.Parameters.AddWithValue("@user", databaseUser);
                await grant.ExecuteNonQueryAsync();
                inventoryGranted = true;
            }
            catch (Exception ex)
            {
                errors.Add($"Inventory permissions: {ex.Message}");
            }

            try
            {
                // VIEW SERVER STATE is a server-level permission granted to the login, so this
                // step switches back to master. It has its own try and runs even if the inventory
                // step failed.
                connection.ChangeDatabase("master");

                await using SqlCommand grant = new SqlCommand(
                    @"DECLARE @sql NVARCHAR(MAX) = N'GRANT VIEW SERVER STATE TO ' + QUOTENAME(@login) + N';';
EXEC (@sql);", connection);
                grant.CommandTimeout = DefaultTimeoutSeconds;
                grant.Parameters.AddWithValue("@login", login);
                await grant.ExecuteNonQueryAsync();
                serverStateGranted = true;
            }
            catch (Exception ex)
            {
                errors.Add($"Server state permission: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            errors.Add($"Could not connect to the SQL Server: {ex.Message}");
        }

        // The message is null when both steps succeeded; otherwise it holds one line per failure.
        return new GrantResult(
            inventoryGranted,
            serverStateGranted,
            errors.Count == 0 ? null : string.Join(Environment.NewLine, errors));
    }

    /// <summary>
    /// Marks the run failed on the server where possible. A failure to record it is only logged,
    /// and the caller still gets a Failed result carrying the full, untruncated message.
    /// </summary>
    private async Task<MaintenanceRunResult> FailAsync(int runId, int? errorNumber, string message)
    {
        try
        {
            await using SqlConnection connection = await OpenAsync();
            await using SqlCommand command = CreateCommand(connection, "dbo.IM_FailRun");
            command.Parameters.AddWithValue("@RunId", runId);
            // Limited to 2000 characters before it is sent to IM_FailRun.
            command.Parameters.AddWithValue("@ErrorMessage", Truncate(message, 2000));
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not mark inventory maintenance run as failed", ex);
        }

        return new MaintenanceRunResult(runId, MaintenanceRunStatus.Failed, errorNumber, message);
    }

    /// <summary>
    /// Every call builds the same connection string, so all these connections share one pool, which
    /// is why RunAsync clears it after a broken execute connection.
    /// </summary>
    private async Task<SqlConnection> OpenAsync()
    {
        var builder = new SqlConnectionStringBuilder(ConnectionStringProvider.GetBoostConnectionString(configuration, false))
        {
            ApplicationName = "Boost"
        };
        SqlConnection connection = new SqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync();
            return connection;
        }
        catch
        {
            // A connection that fails to open is disposed before the exception is rethrown, so
            // callers only ever receive open connections.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Every command built here is a stored-procedure call; only IM_Execute overrides the 30-second
    /// default.
    /// </summary>
    private static SqlCommand CreateCommand(SqlConnection connection, string procedure, int timeoutSeconds = DefaultTimeoutSeconds)
    {
        return new SqlCommand(procedure, connection)
        {
            CommandType = System.Data.CommandType.StoredProcedure,
            CommandTimeout = timeoutSeconds
        };
    }

    /// <summary>
    /// Shared by the run history and the run detail, so both procedures must return these columns
    /// by these names.
    /// </summary>
    private static MaintenanceRunInfo ReadRun(SqlDataReader reader)
    {
        return new MaintenanceRunInfo(
            reader.GetInt32(reader.GetOrdinal("RunId")),
            reader.GetDateTime(reader.GetOrdinal("StartedAt")),
            GetNullableDateTime(reader, "CompletedAt"),
            reader.GetString(reader.GetOrdinal("WindowsUser")),
            reader.GetString(reader.GetOrdinal("BoostUser")),
            reader.GetString(reader.GetOrdinal("ZenlavoDb")),
            ParseStatus(reader.GetString(reader.GetOrdinal("Status"))),
            GetNullableInt(reader, "ErrorNumber"),
            GetNullableString(reader, "ErrorMessage"),
            reader.GetInt32(reader.GetOrdinal("RollsChanged")),
            reader.GetInt32(reader.GetOrdinal("ItemsChanged")),
            reader.GetInt32(reader.GetOrdinal("ReviewCount")),
            reader.GetInt32(reader.GetOrdinal("SkippedCount")));
    }

    /// <summary>
    /// Matching ignores case, so "applied" parses to Applied; any unmatched text falls back to
    /// Failed.
    /// </summary>
    private static MaintenanceRunStatus ParseStatus(string status)
    {
        return Enum.TryParse(status, true, out MaintenanceRunStatus parsed)
            ? parsed
            : MaintenanceRunStatus.Failed;
    }

    /// <summary>
    /// These helpers check IsDBNull first because the typed getters throw on a NULL column.
    /// </summary>
    private static string? GetNullableString(SqlDataReader reader, string column)
    {
        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static int? GetNullableInt(SqlDataReader reader, string column)
    {
        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    private static double? GetNullableDouble(SqlDataReader reader, string column)
    {
        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);
    }

    private static DateTime? GetNullableDateTime(SqlDataReader reader, string column)
    {
        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }

    private static string Truncate(string value, int max)
    {
        // Keeps the first max characters, so a 2500-character message becomes 2000; a shorter one
        // is returned unchanged.
        return value.Length <= max ? value : value[..max];
    }
}
