/*
 * Reads and writes stocktake master locations and option values through EF Core. Every call opens
 * a fresh context from the factory and disposes it when done. Location lookups return only active
 * rows and attach a display name built from the caller's level labels. Replacing the cache swaps
 * the whole table inside one transaction that the execution strategy can retry.
 */
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Stocktake;

public class StocktakeRepository : IStocktakeRepository
{
    private readonly IBoostDbContextFactory _dbContextFactory;

    public StocktakeRepository(IBoostDbContextFactory dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<List<LocationHierarchyInfo>> GetLocationHierarchyAsync(string level1Label, string level2Label)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // Filtering and sorting run in the database. Display names are set after the rows are
        // loaded, outside the query.
        var locations = await dbContext.StocktakeMasterLocations
            .Where(l => l.IsActive)
            .Select(l => new LocationHierarchyInfo
            {
                ZenlavoLocationName = l.ZenlavoLocationName,
                Level1 = l.Level1,
                Level2 = l.Level2
            })
            .OrderBy(l => l.Level1)
            .ThenBy(l => l.Level2)
            .ThenBy(l => l.ZenlavoLocationName)
            .ToListAsync();

        foreach (var loc in locations)
            loc.DisplayName = BuildLocationDisplayName(loc, level1Label, level2Label);

        return locations;
    }

    public async Task<LocationHierarchyInfo?> GetLocationByZenlavoNameAsync(
        string zenlavoLocationName,
        string level1Label,
        string level2Label)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // Inactive rows count as not found. If several active rows share the name, the first one
        // the query returns is used.
        var entity = await dbContext.StocktakeMasterLocations
            .FirstOrDefaultAsync(l => l.ZenlavoLocationName == zenlavoLocationName && l.IsActive);

        if (entity == null) return null;

        var info = new LocationHierarchyInfo
        {
            ZenlavoLocationName = entity.ZenlavoLocationName,
            Level1 = entity.Level1,
            Level2 = entity.Level2
        };
        info.DisplayName = BuildLocationDisplayName(info, level1Label, level2Label);
        return info;
    }

    public async Task<StocktakeConfiguration> GetStocktakeConfigurationAsync()
    {
        // A missing option row or a null value gives an empty StartingServiceCode rather than
        // null.
        var startingCode = await GetBoostOptionAsync("StartingServiceCode");
        return new StocktakeConfiguration
        {
            StartingServiceCode = startingCode ?? ""
        };
    }

    public async Task<List<StocktakeMasterLocations>> GetAllMasterLocationsAsync()
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();
        // Unlike the hierarchy read, this includes inactive rows and sorts only by name.
        return await dbContext.StocktakeMasterLocations
            .OrderBy(l => l.ZenlavoLocationName)
            .ToListAsync();
    }

    public async Task ReplaceMasterLocationCacheAsync(List<StocktakeMasterLocations> locations)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // Wrap in the provider's execution strategy so a transient connection failure
        // during the replace doesn't leave the dialog with "(refresh failed)" — the
        // transaction is auto-retried against the live server. Without this, ExecuteDeleteAsync
        // + AddRange bypassed SaveChanges's retry loop and threw immediately.
        var strategy = dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await dbContext.Database.BeginTransactionAsync();

            // ExecuteDeleteAsync sends the DELETE straight to the database without tracking.
            // Because it runs inside the transaction, a failure before the commit rolls it back
            // and the old rows remain.
            await dbContext.StocktakeMasterLocations.ExecuteDeleteAsync();

            // The given entities are inserted as a complete new set, so an empty list leaves the
            // table empty after the commit.
            dbContext.StocktakeMasterLocations.AddRange(locations);
            await dbContext.SaveChangesAsync();

            await transaction.CommitAsync();
        });
    }

    public async Task<string?> GetBoostOptionAsync(string parameter)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();
        // Returns null both when no row has this parameter and when that row's Value is null;
        // callers cannot tell the two apart.
        return await dbContext.BoostOptions
            .Where(o => o.Parameter == parameter)
            .Select(o => o.Value)
            .FirstOrDefaultAsync();
    }

    public async Task UpdateBoostOptionAsync(string parameter, string? value)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();
        // AsTracking makes the loaded row tracked even if the context defaults to no-tracking;
        // without it, the change to Value would not be saved.
        var option = await dbContext.BoostOptions
            .AsTracking()
            .FirstOrDefaultAsync(o => o.Parameter == parameter);
        // Updates the existing row if there is one, otherwise inserts a new row with this
        // parameter.
        if (option is not null) option.Value = value;
        else dbContext.BoostOptions.Add(new BoostOption { Parameter = parameter, Value = value });
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Example: labels "Aisle" and "Bay" with levels 3 and B give "Aisle 3, Bay B". With no Level1
    /// the ZENLAVO name is used, even when Level2 is set.
    /// </summary>
    private static string BuildLocationDisplayName(LocationHierarchyInfo loc, string level1Label, string level2Label)
    {
        // Whitespace-only levels count as missing. Level1 alone gives, for example, "Aisle 3".
        bool hasLevel1 = !string.IsNullOrWhiteSpace(loc.Level1);
        bool hasLevel2 = !string.IsNullOrWhiteSpace(loc.Level2);

        if (hasLevel1 && hasLevel2)
            return $"{level1Label} {loc.Level1}, {level2Label} {loc.Level2}";
        if (!hasLevel1)
            return loc.ZenlavoLocationName;
        return $"{level1Label} {loc.Level1}";
    }
}
