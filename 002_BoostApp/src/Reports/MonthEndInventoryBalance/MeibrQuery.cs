/*
 * Runs a month-end inventory balance stored procedure on the connection that the database context
 * already holds. It passes the configured ZENLAVO database name, the report date, a comma-joined
 * store list and a version flag. SQL info messages are captured by a handler that is attached only
 * for this call. The code reads a fixed number of result sets into tables and returns them with
 * the filtered messages.
 */
using System.Data;
using System.Globalization;
using Boost.App.Core.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Reports.MonthEndInventoryBalance;

public sealed class MeibrQuery
{
    private BoostDbContext boostDbContext;
    private IConfiguration configuration;

    private const int ResultSetCount = 7;
    private const int CommandTimeoutSeconds = 300;
    public const string MissingDatabaseMessage = "The ZENLAVO database name is not configured. Check AppSettings.json.";

    public MeibrQuery(BoostDbContext boostDbContext, IConfiguration configuration)
    {
        this.boostDbContext = boostDbContext;
        this.configuration = configuration;
    }

    public async Task<MeibrQueryResult> RunAsync(MeibrRunParameters parameters)
    {
        var zenlavoDb = configuration.GetSection("BoostConfig")["ZenlavoDb"];

        // Fails before touching the database when the ZENLAVO database name is missing or blank.
        if (string.IsNullOrWhiteSpace(zenlavoDb)) {
            throw new MeibrConfigurationException(MissingDatabaseMessage);
        }

        var connection = boostDbContext.Database.GetDbConnection();

        // The context owns this connection and it may already be open, so it is opened only when
        // needed and is not closed here.
        if (connection.State != ConnectionState.Open) {
            await connection.OpenAsync();
        }

        await using var command = connection.CreateCommand();

        command.CommandText = "[dbo].[MEIBR_Execute]";
        command.CommandType = CommandType.StoredProcedure;
        command.CommandTimeout = CommandTimeoutSeconds;

        command.Parameters.Add(new SqlParameter("@DatabaseName", zenlavoDb));

        command.Parameters.Add(new SqlParameter("@ReportDate", SqlDbType.Char, 8) {
            Value = parameters.ReportDateParameter
        });

        // Store numbers are joined with invariant culture, so stores 12 and 7 become "12,7".
        command.Parameters.Add(new SqlParameter("@Stores", SqlDbType.VarChar, -1) {
            Value = string.Join(",", parameters.Stores.Select(s => s.ToString(CultureInfo.InvariantCulture)))
        });

        command.Parameters.Add(new SqlParameter("@CombineStores", SqlDbType.Bit) {
            Value = false
        });

        command.Parameters.Add(new SqlParameter("@EmulateV242", SqlDbType.Bit) {
            Value = MeibrVersions.EmulateV242(parameters.Version)
        });

        var raised = new List<(int Number, string Message)>();

        var sqlConnection = (SqlConnection)connection;

        void onInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError err in e.Errors) {
                raised.Add((err.Number, err.Message));
            }
        }

        sqlConnection.InfoMessage += onInfoMessage;

        try {
            await using var reader = await command.ExecuteReaderAsync();

            var tables = new List<DataTable>(ResultSetCount);

            for (var i = 0; i < ResultSetCount; i++) {
                var table = new DataTable();

                // DataTable.Load reads one result set and moves the reader to the next, so each
                // pass fills the next table in the procedure's output order.
                table.Load(reader);

                tables.Add(table);
            }

            return new MeibrQueryResult(tables, MeibrMessages.Filter(raised));
        }
        finally {
            // Removing the handler in finally keeps it from piling up on the shared connection
            // across runs, even when execution throws.
            sqlConnection.InfoMessage -= onInfoMessage;
        }
    }
}
