using Microsoft.EntityFrameworkCore;

namespace Boost.App.Core.Data
{
    /// <summary>
    /// The Boost database context as the application registers it (App.ConfigureServices), with the
    /// members its services reach it through.
    /// </summary>
    public interface IBoostDbContext
    {
        DbSet<BoostOption>? BoostOptions { get; }

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
