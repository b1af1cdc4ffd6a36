/*
 * Declares async stocktake storage. Location hierarchy lookups take two level labels. The master
 * location cache is replaced as a whole list. Named options are read and written as strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Boost.App.Stocktake
{
    public interface IStocktakeRepository
    {
        Task<List<LocationHierarchyInfo>> GetLocationHierarchyAsync(string level1Label, string level2Label);

        Task<LocationHierarchyInfo?> GetLocationByZenlavoNameAsync(string zenlavoLocationName,
            string level1Label, string level2Label);

        Task<StocktakeConfiguration?> GetStocktakeConfigurationAsync();

        Task<List<StocktakeMasterLocations>> GetAllMasterLocationsAsync();

        Task ReplaceMasterLocationCacheAsync(List<StocktakeMasterLocations> locations);

        Task<string?> GetBoostOptionAsync(string parameter);
        Task UpdateBoostOptionAsync(string parameter, string value);
    }
}
