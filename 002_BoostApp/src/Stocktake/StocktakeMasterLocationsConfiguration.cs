/*
 * Maps StocktakeMasterLocations to the dbo.StocktakeMasterLocations table with the EF Core fluent
 * API. It sets the clustered identity key, column types, two unique indexes and the store defaults
 * for CreatedAt and IsActive.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Boost.App.Stocktake;

public class StocktakeMasterLocationsConfiguration : IEntityTypeConfiguration<StocktakeMasterLocations>
{
    public void Configure(EntityTypeBuilder<StocktakeMasterLocations> builder)
    {
        builder.ToTable("StocktakeMasterLocations", "dbo");

        // The primary key is given a fixed name and made the clustered index, so rows are stored
        // in Id order.
        builder.HasKey(e => e.Id)
               .HasName("PK_StocktakeMasterLocations")
               .IsClustered();

        // Seed 1 and increment 1: the first inserted row gets Id 1, the next 2, and so on.
        builder.Property(e => e.Id)
               .HasColumnName("Id")
               .HasColumnType("int")
               .IsRequired()
               .ValueGeneratedOnAdd()
               .UseIdentityColumn(1, 1);

        // These fluent settings repeat the data annotations; where the two differ, the fluent ones
        // take precedence.
        builder.Property(e => e.ZenlavoLocationName)
               .HasColumnName("ZenlavoLocationName")
               .HasColumnType("nvarchar(50)")
               .IsRequired()
               .HasMaxLength(50);

        // Unique index, so two rows may never share an ZenlavoLocationName; inserting a duplicate
        // fails at save time.
        builder.HasIndex(e => e.ZenlavoLocationName)
               .HasDatabaseName("IX_StocktakeMasterLocations_ZenlavoLocation")
               .IsUnique();

        builder.Property(e => e.Level1)
               .HasColumnName("Level1")
               .HasColumnType("nvarchar(50)")
               .IsRequired(false)
               .HasMaxLength(50);

        builder.Property(e => e.Level2)
               .HasColumnName("Level2")
               .HasColumnType("nvarchar(50)")
               .IsRequired(false)
               .HasMaxLength(50);

        // The filter leaves rows with a null level out of the index. Two rows of (A, null) are
        // therefore allowed, but a second row of (A, B) is rejected.
        builder.HasIndex(e => new { e.Level1, e.Level2 })
               .HasDatabaseName("IX_StocktakeMasterLocations_Hierarchy")
               .IsUnique()
               .HasFilter("[Level1] IS NOT NULL AND [Level2] IS NOT NULL");

        builder.Property(e => e.Description)
               .HasColumnName("Description")
               .HasColumnType("nvarchar(255)")
               .HasMaxLength(255);

        // A new entity whose CreatedAt is still default(DateTime) has it left out of the insert,
        // so the server fills in the current UTC time; a set value is sent as is.
        builder.Property(e => e.CreatedAt)
               .HasColumnName("CreatedAt")
               .HasColumnType("datetime2")
               .IsRequired()
               .HasDefaultValueSql("GETUTCDATE()");

        // The store default of true applies to inserts made outside EF Core; EF Core always sends
        // the IsActive value, so a false value is kept on insert.
        builder.Property(e => e.IsActive)
               .HasColumnName("IsActive")
               .HasColumnType("bit")
               .IsRequired()
               .HasDefaultValue(true)
               .ValueGeneratedNever();
    }
}
