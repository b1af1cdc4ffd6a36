/*
 * Reads, adds, updates and deletes user directory rows keyed by User. Each method creates and
 * disposes its own database context, so no tracked entities outlive a call. Upsert decides between
 * insert and field copy by looking the key up first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Microsoft.EntityFrameworkCore;


namespace Boost.App.Reports.EnterpriseManager
{
    /// <summary>
    /// Repository for <see cref="EmUserDirectory" /> curated enrichment data.
    /// </summary>
    public class EmUserDirectoryRepository : IEmUserDirectoryRepository
    {
        private readonly IBoostDbContextFactory dbContextFactory;


        public EmUserDirectoryRepository(IBoostDbContextFactory dbContextFactory) => this.dbContextFactory = dbContextFactory;


        public async Task<List<EmUserDirectory>> GetAllAsync()
        {
            // Rows come back ordered by user code, with no filtering.
            await using var dbContext = this.dbContextFactory.CreateDbContext();
            
            return await dbContext.EmUserDirectory
                .OrderBy( d => d.User )
                .ToListAsync();
        }


        public async Task UpsertAsync(EmUserDirectory entry)
        {
            await using var dbContext = this.dbContextFactory.CreateDbContext();
            
            // Tracking is requested so that the field assignments below are detected and written
            // by SaveChangesAsync.
            var existing = await dbContext.EmUserDirectory
                .AsTracking()
                .FirstOrDefaultAsync( d => d.User == entry.User );

            // An unknown key inserts the caller's object itself. A known key copies the maintained
            // fields onto the stored row and leaves its key untouched.
            if ( existing == null )
            {
                dbContext.EmUserDirectory.Add( entry );
            }
            else
            {
                existing.Name        = entry.Name;
                existing.BRARELIOJobTitle = entry.BRARELIOJobTitle;
                existing.ZENLAVOTitle   = entry.ZENLAVOTitle;
                existing.CostCentre  = entry.CostCentre;
                existing.Notes       = entry.Notes;
            }

            await dbContext.SaveChangesAsync();
        }


        public async Task DeleteAsync(IReadOnlyCollection<string> users)
        {
            // An empty collection returns before any context is created.
            if ( users.Count == 0 ) return;

            await using var dbContext = this.dbContextFactory.CreateDbContext();
            
            // Users with no stored row are ignored; only matching rows are loaded for removal.
            var entries = await dbContext.EmUserDirectory
                .AsTracking()
                .Where( d => users.Contains( d.User ) )
                .ToListAsync();

            // Nothing matched, so no save is issued.
            if ( entries.Count == 0 ) return;

            dbContext.EmUserDirectory.RemoveRange( entries );
            await dbContext.SaveChangesAsync();
        }
    }
}
