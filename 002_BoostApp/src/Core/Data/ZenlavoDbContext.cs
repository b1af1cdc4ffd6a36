using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Core.Data;

/// <summary>
/// Entity Framework Core DbContext for the local ZENLAVO3 SQL database.
/// </summary>
public class ZenlavoDbContext : DbContext
{
    /// <summary>
    /// The configuration parameter is accepted but not used, so the options passed in alone decide
    /// the connection.
    /// </summary>
    public ZenlavoDbContext(DbContextOptions<ZenlavoDbContext> options, IConfiguration configuration)
        : base(options)
    {
    }
}
