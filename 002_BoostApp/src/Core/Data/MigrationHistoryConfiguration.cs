/*
 * Maps the MigrationHistory entity onto the dbo.MigrationHistory table for Entity Framework Core.
 * It fixes the column names, SQL types, nullability, primary key and unique index explicitly, so
 * the model matches the table's schema rather than EF naming conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Boost.App.Core.Data;

/// <summary>
/// Entity configuration for MigrationHistory table
/// </summary>
public class MigrationHistoryConfiguration : IEntityTypeConfiguration<MigrationHistory>
{
    /// <summary>
    /// The explicit column names below are not tied to property names, so renaming a property
    /// leaves its column unchanged.
    /// </summary>
    public void Configure(EntityTypeBuilder<MigrationHistory> builder)
    {
        builder.ToTable("MigrationHistory", "dbo");

        builder.HasKey(x => x.Id)
            .HasName("PK_MigrationHistory")
            .IsClustered();

        // With ValueGeneratedOnAdd, the database assigns Id on insert, and a new entity's default
        // zero is treated as unset.
        builder.Property(x => x.Id)
            .HasColumnName("Id")
            .HasColumnType("int")
            .IsRequired()
            .ValueGeneratedOnAdd();

        // Together with the unique index at the end, each migration name can appear only once in
        // the table.
        builder.Property(x => x.MigrationName)
            .HasColumnName("MigrationName")
            .HasColumnType("nvarchar(200)")
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(x => x.AppliedOn)
            .HasColumnName("AppliedOn")
            .HasColumnType("datetime2(7)")
            .IsRequired();

        builder.Property(x => x.AppVersion)
            .HasColumnName("AppVersion")
            .HasColumnType("nvarchar(20)")
            .IsRequired(false)
            .HasMaxLength(20);

        // Unique index on MigrationName
        builder.HasIndex(x => x.MigrationName)
            .IsUnique()
            .HasDatabaseName("UQ_MigrationHistory_MigrationName");
    }
}
