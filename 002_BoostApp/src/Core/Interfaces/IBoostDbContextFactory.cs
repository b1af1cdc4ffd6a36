using Boost.App.Core.Data;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Factory for creating BOOST DbContext instances.
/// Each call returns a new context with its own connection.
/// Caller is responsible for disposal (wrap in using).
/// </summary>
public interface IBoostDbContextFactory
{
    /// <summary>
    /// Each call returns a new context that the caller must dispose; do not cache or share it
    /// across threads.
    /// </summary>
    BoostDbContext CreateDbContext();
}
