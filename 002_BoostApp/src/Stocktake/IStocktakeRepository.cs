/*
 * Defines the stocktake data access: reading the master location list (ordered and labelled with
 * caller-given level names) or replacing it wholesale, and reading or writing single option values
 * by parameter, with configuration built from those options.
 */
namespace Boost.App.Stocktake;

public interface IStocktakeRepository
{
    /// <summary>
    /// Only active locations, ordered by Level1, then Level2, then ZENLAVO name.
    /// </summary>
    Task<List<LocationHierarchyInfo>> GetLocationHierarchyAsync(string level1Label, string level2Label);
    Task<LocationHierarchyInfo?> GetLocationByZenlavoNameAsync(string zenlavoLocationName, string level1Label, string level2Label);
    Task<StocktakeConfiguration> GetStocktakeConfigurationAsync();
    Task<List<StocktakeMasterLocations>> GetAllMasterLocationsAsync();
    Task ReplaceMasterLocationCacheAsync(List<StocktakeMasterLocations> locations);
    Task<string?> GetBoostOptionAsync(string parameter);
    Task UpdateBoostOptionAsync(string parameter, string? value);
}
