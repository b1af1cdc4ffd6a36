using System.Threading.Tasks;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Reads the starting service code out of the ZENLAVO Jobs database.
    ///
    /// ZENLAVO stores it in `UserPrivateSetting` for the GLOBAL user, keyed by
    /// parameter 202. This is a read straight from the ZENLAVO SQL Server
    /// database, never a write.
    /// </summary>
    public class ZenlavoStartingServiceCodeReader : IStartingServiceCodeReader
    {
        private readonly ZenlavoDbContext _zenlavoDbContext;

        private const string ServiceCodeParameter = "202";

        public ZenlavoStartingServiceCodeReader(ZenlavoDbContext zenlavoDbContext)
        {
            _zenlavoDbContext = zenlavoDbContext;
        }

        /// <returns>
        /// The single positive starting service code ZENLAVO holds, or null when
        /// ZENLAVO holds none, holds junk, or holds more than one — nothing
        /// trustworthy is ever guessed.
        /// </returns>
        public async Task<int?> ReadAsync()
        {
            try
            {
                // Parameterized — never string-concatenated SQL.
                // `AS [Value]` matches the one column shape SqlQueryRaw's
                // scalar overload accepts.
                var rows = await _zenlavoDbContext.Database.SqlQueryRaw<string>(
                        "SELECT [ParameterValue] AS [Value]\r\n" +
                        "                      FROM [UserPrivateSetting]\r\n" +
                        "                      WHERE [Parameter] = {0} AND [UserName] = 'GLOBAL'",
                        ServiceCodeParameter)
                    .ToListAsync();

                if (rows.Count == 0)
                {
                    AppLog.Warn("ZENLAVO holds no starting service code (UserPrivateSetting parameter 202).");
                    return null;
                }

                if (rows.Count > 1)
                {
                    // More than one value is ambiguous; report it rather than pick one.
                    AppLog.Error(
                        $"ZENLAVO holds {rows.Count} starting service codes for parameter {ServiceCodeParameter}; " +
                        "expected exactly one. Leaving the value unset.", null);
                    return null;
                }

                // Null, blank, non-numeric, zero or negative values all fall through to the error
                // below.
                if (int.TryParse(rows[0]?.Trim(), out var parsed) && parsed > 0)
                {
                    return parsed;
                }

                AppLog.Error($"ZENLAVO starting service code '{rows[0]}' is not a positive whole number.", null);
                return null;
            }
            catch (System.Exception ex)
            {
                AppLog.Error("Could not read the starting service code from the ZENLAVO database", ex);
                return null;
            }
        }
    }
}
