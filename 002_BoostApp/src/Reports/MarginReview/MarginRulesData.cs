/*
 * Carries the four margin review lists together as one unit for loading and saving.
 */
using Boost.App.Core.Data;

namespace Boost.App.Reports.MarginReview;

public sealed record MarginRulesData(
    IReadOnlyList<MarginRule> Rules,
    IReadOnlyList<MarginStoreName> StoreNames,
    IReadOnlyList<MarginExcludedFeeItem> FeeItems,
    IReadOnlyList<MarginExcludedCustomer> Customers);
