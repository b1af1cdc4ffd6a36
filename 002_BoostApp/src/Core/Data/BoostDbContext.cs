/*
 * Runs the application's Entity Framework model and a set of report stored procedures on the same
 * SQL Server connection. Entity sets get their mappings from the configuration classes applied in
 * OnModelCreating. Each report method follows one path: take the context's connection, build a
 * command with typed SqlParameters, open the connection only if it is closed, and turn each result
 * row into an ExpandoObject keyed by column name. Most report methods also send the "ZenlavoDb"
 * value from the "BoostConfig" configuration section as @DatabaseName, so that setting has to
 * exist before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Boost.App.Stocktake;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace Boost.App.Core.Data
{
    /// <summary>
    /// Serves both as an EF Core context for the mapped entity sets and as a raw ADO.NET gateway
    /// for the report procedures, using the one connection that EF manages.
    /// </summary>
    public class BoostDbContext : DbContext, IBoostDbContext
    {

        /// <summary>
        /// Read again on every report call rather than cached, so the configured database name is
        /// whatever the configuration holds at that moment.
        /// </summary>
        private readonly IConfiguration _configuration;

        public BoostDbContext(DbContextOptions<BoostDbContext> options, IConfiguration configuration) : base(options)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The sets are declared nullable, but EF Core assigns every DbSet property when the
        /// context is constructed, so callers see them populated.
        /// </summary>
        public DbSet<BoostOption>? BoostOptions { get; set; }
        public DbSet<MigrationHistory>? MigrationHistory { get; set; }
        public DbSet<StocktakeMasterLocations>? StocktakeMasterLocations { get; set; }
        public DbSet<EmUserDirectory>? EmUserDirectory { get; set; }
        public DbSet<MarginRule>? MarginRules { get; set; }
        public DbSet<MarginStoreName>? MarginStoreNames { get; set; }
        public DbSet<MarginExcludedFeeItem>? MarginExcludedFeeItems { get; set; }
        public DbSet<MarginExcludedCustomer>? MarginExcludedCustomers { get; set; }

        // GP Comparison method
        public int GPComparisonPopulate()
        {
            // An output parameter bound to the procedure's return status, because ExecuteSqlRaw
            // itself returns only a row count and not the procedure's RETURN value.
            var returnParam = new SqlParameter
            {
                ParameterName = "@procResult",
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Output
            };

            // The "EXEC @procResult = ..." form writes the RETURN value of the procedure into the
            // output parameter; the call runs synchronously and blocks the caller until the
            // procedure finishes.
            Database.ExecuteSqlRaw("EXEC @procResult = [dbo].[GPComparisonPopulate] ", returnParam);

            // The cast works only if the procedure returned a value; if the output parameter was
            // never set, unboxing it to int throws instead of returning a default.
            return (int)returnParam.Value;
        }

        // Stocktake Inventory: Support for live and sold inventory queries
        public async Task<List<dynamic>> ST_GetInventory(string? prodCodes, string? locations, string queryType)
        {
            try
            {
                // Database.GetDbConnection returns the connection the context already owns rather
                // than a new one, so this command shares it with any EF queries the same context
                // runs.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                // Sent as plain text with positional arguments, so the order of the four
                // placeholders must match the procedure's parameter order; the parameter names
                // only bind the values to the placeholders.
                command.CommandText = "EXEC [dbo].[ST_GetInventory] @DatabaseName, @ProdCodes, @Locations, @QueryType";
                command.CommandType = CommandType.Text;

                // Database name parameter
                var dbNameParam = new SqlParameter
                {
                    ParameterName = "@DatabaseName",
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = _configuration.GetSection("BoostConfig")["ZenlavoDb"],
                    Size = 128
                };
                // A missing ZenlavoDb setting gives a null Value, which SqlClient treats as an unset
                // parameter rather than as SQL NULL, unlike the other parameters that map null to
                // DBNull.
                command.Parameters.Add(dbNameParam);

                // Product codes parameter
                var prodCodesParam = new SqlParameter
                {
                    ParameterName = "@ProdCodes",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = prodCodes ?? (object)DBNull.Value,
                    Size = -1
                };
                // Size -1 maps to varchar(max), so a long list of product codes is never
                // truncated; a null list is sent as SQL NULL through DBNull.
                command.Parameters.Add(prodCodesParam);

                // Locations parameter
                var locationsParam = new SqlParameter
                {
                    ParameterName = "@Locations",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = locations ?? (object)DBNull.Value,
                    Size = -1
                };
                command.Parameters.Add(locationsParam);

                // Query type parameter
                var queryTypeParam = new SqlParameter
                {
                    ParameterName = "@QueryType",
                    SqlDbType = System.Data.SqlDbType.Char,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = queryType ?? (object)DBNull.Value,
                    Size = 1
                };
                // With Size 1 only the first character of queryType reaches the server, so a
                // longer string such as a three-letter value is cut to its first letter.
                command.Parameters.Add(queryTypeParam);

                // Opening only when the connection is not already open keeps this call from
                // failing if EF or an earlier report has left the shared connection open.
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                // The reader and the command are both released at the end of the try block by
                // await using, before the list is returned to the caller.
                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Typed as IDictionary so each column can be added by a name known only at run
                    // time; callers read the same object through dynamic member access, for
                    // example row.ProdCode for a column named ProdCode.
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        // DBNull becomes plain null, so dynamic callers can test a column with ==
                        // null instead of comparing against DBNull.Value.
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        // Add throws if the key already exists, so a result set with two columns
                        // of the same name makes the whole call fail rather than keeping one of
                        // them.
                        record.Add(fieldName, value);
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the console, and the bare
                // throw then passes the original exception on to the caller unchanged.
                Console.WriteLine($"Error in ST_GetInventory: {ex}");
                throw;
            }
        }

        // Deduction Report: Execute HR_Deduct_Execute stored procedure
        public async Task<List<dynamic>> HR_Deduct_Execute()
        {
            try
            {
                // Uses the same row-to-ExpandoObject path as the inventory query, but runs the
                // procedure by name with CommandType.StoredProcedure, so parameters bind by name
                // and their order does not matter.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[HR_Deduct_Execute]";
                command.CommandType = CommandType.StoredProcedure;

                // Adding parameters - it only requires @DatabaseName
                var parameter = new SqlParameter
                {
                    ParameterName = "@DatabaseName",
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = _configuration.GetSection("BoostConfig")["ZenlavoDb"],
                    Size = 128
                };
                // The configured database name is the only input, so the rows returned depend on
                // server data and on that setting alone.
                command.Parameters.Add(parameter);

                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        record.Add(fieldName, value);
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                // Logs and rethrows in the same way as the inventory method, so failures still
                // reach the caller after being written out.
                Console.WriteLine($"Error in HR_Deduct_Execute: {ex}");
                throw;
            }
        }

        // EM Security Report: Execute EM_Security_Execute stored procedure
        public async Task<List<dynamic>> EM_Security_Execute()
        {
            try
            {
                // Shares its structure with HR_Deduct_Execute, differing only in the procedure it
                // runs; a change to the row-mapping loop here should be made in both places.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[EM_Security_Execute]";
                command.CommandType = CommandType.StoredProcedure;

                // Adding parameters - it only requires @DatabaseName
                var parameter = new SqlParameter
                {
                    ParameterName = "@DatabaseName",
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = _configuration.GetSection("BoostConfig")["ZenlavoDb"],
                    Size = 128
                };
                // Size 128 lets database names of up to 128 characters pass without truncation.
                command.Parameters.Add(parameter);

                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        record.Add(fieldName, value);
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in EM_Security_Execute: {ex}");
                throw;
            }
        }

        // Rescheduled jobs report: Execute ReschdJobs_Execute stored procedure
        public async Task<List<dynamic>> ReschdJobs_Execute(string selectedStores, string fromDate, string toDate)
        {
            try
            {
                // Builds a command for the rescheduled-jobs procedure from a store list, the
                // configured database name and a from/to pair of date strings.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[ReschdJobs_Execute]";
                command.CommandType = CommandType.StoredProcedure;

                // Adding parameters
                var parameterStore = new SqlParameter
                {
                    ParameterName = "@SelectedStores",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = selectedStores ?? (object)DBNull.Value,
                    Size = -1
                };
                // The store selection is passed as a single varchar(max) string, with no splitting
                // or validation here, so its format is whatever the procedure expects.
                command.Parameters.Add(parameterStore);

                var parameterDbName = new SqlParameter
                {
                    ParameterName = "@DatabaseName",
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = _configuration.GetSection("BoostConfig")["ZenlavoDb"],
                    Size = 50
                };
                // Size 50 here, compared with 128 in the report methods above, means a configured
                // database name longer than 50 characters is cut to its first 50 when sent.
                command.Parameters.Add(parameterDbName);

                var parameterFromDate = new SqlParameter
                {
                    ParameterName = "@FromDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = fromDate ?? (object)DBNull.Value,
                    Size = 8
                };
                // Date bounds go as strings of at most 8 characters; a longer input keeps only its
                // first 8, and a null becomes SQL NULL.
                command.Parameters.Add(parameterFromDate);

                var parameterToDate = new SqlParameter
                {
                    ParameterName = "@ToDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = toDate ?? (object)DBNull.Value,
                    Size = 8
                };
                command.Parameters.Add(parameterToDate);

                // The connection check comes after all parameters are added but before execution,
                // the same order the other report methods use.
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        record.Add(fieldName, value);
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ReschdJobs_Execute: {ex}");
                throw;
            }
        }

        // Inventory Adjustment Listing: Execute InvAdj_Execute stored procedure
        public async Task<List<dynamic>> InvAdj_Execute(string selectedStores, string startDate, string endDate, string adjustmentTypes)
        {
            try
            {
                // Same pattern as the rescheduled-jobs report, with an added list of adjustment
                // types; both list parameters are varchar(max) while the two dates are capped at 8
                // characters.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[InvAdj_Execute]";
                command.CommandType = CommandType.StoredProcedure;

                // Adding parameters
                var parameterStore = new SqlParameter
                {
                    ParameterName = "@SelectedStores",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = selectedStores ?? (object)DBNull.Value,
                    Size = -1
                };
                command.Parameters.Add(parameterStore);

                var parameterDbName = new SqlParameter
                {
                    ParameterName = "@DatabaseName",
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = _configuration.GetSection("BoostConfig")["ZenlavoDb"],
                    Size = 50
                };
                // The database name is again limited to 50 characters here.
                command.Parameters.Add(parameterDbName);

                var parameterStartDate = new SqlParameter
                {
                    ParameterName = "@StartDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = startDate ?? (object)DBNull.Value,
                    Size = 8
                };
                command.Parameters.Add(parameterStartDate);

                var parameterEndDate = new SqlParameter
                {
                    ParameterName = "@EndDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = endDate ?? (object)DBNull.Value,
                    Size = 8
                };
                command.Parameters.Add(parameterEndDate);

                var parameterAdjustmentTypes = new SqlParameter
                {
                    ParameterName = "@AdjustmentTypes",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = adjustmentTypes ?? (object)DBNull.Value,
                    Size = -1
                };
                // A null adjustmentTypes is sent as SQL NULL, so whether null means "all types" or
                // "none" is decided by the procedure, not by this method.
                command.Parameters.Add(parameterAdjustmentTypes);

                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string fieldName = reader.GetName(i);
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        record.Add(fieldName, value);
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in InvAdj_Execute: {ex}");
                throw;
            }
        }

        // Get supplier summary by executing "SuppSumm_Execute" stored procedure
        public async Task<List<dynamic>> SuppSumm_Execute(YtdCalculationMethod ytdCalculationMethod, int fyStartMonth)
        {
            // Declared before the try so the variable is in scope for the whole method; it is
            // assigned and returned only on the success path.
            List<dynamic> results;

            try
            {
                DbConnection connection = Database.GetDbConnection();
                results = new List<dynamic>();

                await using DbCommand command = connection.CreateCommand();
                command.CommandText = "[dbo].[SuppSumm_Execute]";
                command.CommandType = CommandType.StoredProcedure;

                // The enum value is cast to char and sent as a one-character code, so each
                // YtdCalculationMethod member's underlying value has to be the character the
                // procedure expects.
                SqlParameter parameter = new SqlParameter
                {
                    ParameterName = "@YTDMethod",
                    SqlDbType = System.Data.SqlDbType.Char,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = (char)ytdCalculationMethod,
                    Size = 1
                };
                // No check is made here that the cast produces a printable character; whatever
                // code the enum holds is sent as is.
                command.Parameters.Add(parameter);

                SqlParameter parameterFyStartMonth = new SqlParameter
                {
                    ParameterName = "@FyStartMonth",
                    SqlDbType = System.Data.SqlDbType.Int,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = fyStartMonth,
                    Size = 4
                };
                // fyStartMonth reaches the procedure with no range check in this method, so a
                // value outside 1 to 12 is left for the server to handle; Size has no effect for a
                // fixed-size int.
                command.Parameters.Add(parameterFyStartMonth);

                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();

                // The explicit await using block closes the reader as soon as the rows are read,
                // before the method returns.
                await using (DbDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Applies the same DBNull-to-null mapping and the same
                            // duplicate-column rule as the other report methods.
                            record.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }

                        results.Add(record);
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught and wrapped, with the original kept as
                // InnerException; any other exception type passes out unwrapped and is not logged.
                throw new Exception($"Unable to retrieve values for Supplier Summary from database due to an error", ex);
            }
        }


        /// <summary>
        /// Each ApplyConfiguration call registers one entity's mapping, so a new DbSet needs a
        /// matching configuration added to this list for its table and columns to be set up.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base call runs first so the configurations applied after it can build on the
            // default model.
            base.OnModelCreating(modelBuilder);
            modelBuilder.ApplyConfiguration(new BoostOptionConfiguration());
            modelBuilder.ApplyConfiguration(new MigrationHistoryConfiguration());
            modelBuilder.ApplyConfiguration(new StocktakeMasterLocationsConfiguration());
            modelBuilder.ApplyConfiguration(new EmUserDirectoryConfiguration());
            modelBuilder.ApplyConfiguration(new MarginRuleConfiguration());
            modelBuilder.ApplyConfiguration(new MarginStoreNameConfiguration());
            modelBuilder.ApplyConfiguration(new MarginExcludedFeeItemConfiguration());
            modelBuilder.ApplyConfiguration(new MarginExcludedCustomerConfiguration());
        }


        // Executes CW_GetFpSummary for a date range
        public async Task<List<dynamic>> CW_GetFpSummary(string startDate, string endDate)
        {
            try
            {
                // Runs the summary procedure for a start and end date given as strings of at most
                // 8 characters; unlike most report methods it sends no @DatabaseName.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[CW_GetFpSummary]";
                command.CommandType = CommandType.StoredProcedure;

                // startDate is assigned to Value directly, without the DBNull mapping used in the
                // earlier report methods.
                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@StartDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = startDate,
                    Size = 8
                });

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@EndDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = endDate,
                    Size = 8
                });

                // The connection is opened only when needed, as in the other methods that share
                // this context's connection.
                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Each row becomes a dynamic record keyed by column name, with SQL NULL
                        // turned into null.
                        record.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                // Writes the exception to the console under this method's name before rethrowing
                // it unchanged.
                Console.WriteLine($"Error in CW_GetFpSummary: {ex}");
                throw;
            }
        }

        // Executes CW_GetFpSalesByProduct for a date range
        public async Task<List<dynamic>> CW_GetFpSalesByProduct(string startDate, string endDate)
        {
            try
            {
                // Same structure as CW_GetFpSummary, running the sales-by-product procedure over
                // the same two date strings.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[CW_GetFpSalesByProduct]";
                command.CommandType = CommandType.StoredProcedure;

                // Both dates are passed exactly as given and capped at 8 characters, with no
                // parsing or format check in this method.
                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@StartDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = startDate,
                    Size = 8
                });

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@EndDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = endDate,
                    Size = 8
                });

                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        record.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in CW_GetFpSalesByProduct: {ex}");
                throw;
            }
        }

        // Executes CW_GetFpSummary_Priv for a date range
        public async Task<List<dynamic>> CW_GetFpSummary_Priv(string startDate, string endDate)
        {
            try
            {
                // Runs the _Priv variant of the summary procedure with the same date parameters
                // and the same row mapping as CW_GetFpSummary.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[CW_GetFpSummary_Priv]";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@StartDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = startDate,
                    Size = 8
                });

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@EndDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = endDate,
                    Size = 8
                });

                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        record.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                // The log prefix names this variant, so console output tells it apart from the
                // summary method that has the same structure.
                Console.WriteLine($"Error in CW_GetFpSummary_Priv: {ex}");
                throw;
            }
        }

        // Executes CW_GetFpSalesByProduct_Priv for a date range
        public async Task<List<dynamic>> CW_GetFpSalesByProduct_Priv(string startDate, string endDate)
        {
            try
            {
                // Runs the _Priv variant of the sales-by-product procedure, built the same way as
                // the other three date-range methods.
                var connection = Database.GetDbConnection();
                var results = new List<dynamic>();

                await using var command = connection.CreateCommand();
                command.CommandText = "[dbo].[CW_GetFpSalesByProduct_Priv]";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@StartDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = startDate,
                    Size = 8
                });

                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@EndDate",
                    SqlDbType = System.Data.SqlDbType.VarChar,
                    Direction = System.Data.ParameterDirection.Input,
                    Value = endDate,
                    Size = 8
                });

                if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();

                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    IDictionary<string, object> record = new System.Dynamic.ExpandoObject();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        record.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }

                    results.Add(record);
                }

                return results;
            }
            catch (Exception ex)
            {
                // Logs under this method's name, then rethrows so the caller still sees the
                // original failure.
                Console.WriteLine($"Error in CW_GetFpSalesByProduct_Priv: {ex}");
                throw;
            }
        }
    }
}
