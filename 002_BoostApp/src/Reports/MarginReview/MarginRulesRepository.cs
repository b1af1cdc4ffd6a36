/*
 * Reads and wholesale replaces the four margin rule tables, creating a new database context for
 * each call. LoadAsync returns each table sorted by its key column. SaveAsync deletes every row of
 * all four tables and inserts the given lists inside one transaction.
 */
using Boost.App.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Boost.App.Reports.MarginReview;

public class MarginRulesRepository(IBoostDbContextFactory dbContextFactory) : IMarginRulesRepository
{
    public async Task<MarginRulesData> LoadAsync()
    {
        await using var dbContext = dbContextFactory.CreateDbContext();

        var rules = await dbContext.MarginRules
            .OrderBy(r => r.RuleOrder)
            .ToListAsync();

        var storeNames = await dbContext.MarginStoreNames
            .OrderBy(s => s.Store)
            .ToListAsync();

        var feeItems = await dbContext.MarginExcludedFeeItems
            .OrderBy(f => f.StyleItem)
            .ToListAsync();

        var customers = await dbContext.MarginExcludedCustomers
            .OrderBy(c => c.NameContains)
            .ToListAsync();

        return new MarginRulesData(rules, storeNames, feeItems, customers);
    }

    public async Task SaveAsync(MarginRulesData data)
    {
        await using var dbContext = dbContextFactory.CreateDbContext();

        // The execution strategy may rerun the whole lambda after a transient failure, so clearing
        // tracked entities first keeps a retry from carrying state over from the failed attempt.
        var strategy = dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            dbContext.ChangeTracker.Clear();
            await using var transaction = await dbContext.Database.BeginTransactionAsync();

            // These bulk deletes run at once against the database and bypass the change tracker,
            // but they sit inside the transaction, so if the inserts fail the deleted rows return
            // when it rolls back.
            await dbContext.MarginRules.ExecuteDeleteAsync();
            await dbContext.MarginStoreNames.ExecuteDeleteAsync();
            await dbContext.MarginExcludedFeeItems.ExecuteDeleteAsync();
            await dbContext.MarginExcludedCustomers.ExecuteDeleteAsync();

            dbContext.MarginRules.AddRange(data.Rules);
            dbContext.MarginStoreNames.AddRange(data.StoreNames);
            dbContext.MarginExcludedFeeItems.AddRange(data.FeeItems);
            dbContext.MarginExcludedCustomers.AddRange(data.Customers);

            await dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
        });
    }
}
