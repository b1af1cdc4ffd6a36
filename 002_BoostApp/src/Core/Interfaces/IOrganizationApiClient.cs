using Boost.App.Core.Models;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Interface for Organization API client for store data.
/// Supports multi-organization data segregation.
/// </summary>
public interface IOrganizationApiClient
{
    /// <summary>
    /// Fetches all stores for the current user's organization.
    /// </summary>
    Task<List<StoreInfo>> GetStoresAsync();

    /// <summary>
    /// Fetches all job types for the current user's organization.
    /// </summary>
    Task<List<JobTypeInfo>> GetJobTypesAsync();

    /// <summary>
    /// Fetches all product codes for the current user's organization.
    /// </summary>
    Task<List<ProductCodeInfo>> GetProductCodesAsync();

    /// <summary>
    /// Fetches all suppliers for the current user's organization.
    /// </summary>
    Task<List<SupplierInfo>> GetSuppliersAsync();

    /// <summary>
    /// Fetches all adjustment types for the current user's organization.
    /// </summary>
    Task<List<AdjustmentTypeInfo>> GetAdjustmentTypesAsync();
}
