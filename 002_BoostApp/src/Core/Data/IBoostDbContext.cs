namespace Boost.App.Core.Data
{
    /// <summary>
    /// The Boost database context as the application registers it (App.ConfigureServices); callers
    /// that need its sets and report procedures take <see cref="BoostDbContext"/> itself.
    /// </summary>
    public interface IBoostDbContext
    {
    }
}
