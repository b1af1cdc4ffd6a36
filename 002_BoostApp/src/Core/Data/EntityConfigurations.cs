/*
 * Defines row classes for five dbo tables, each with an IEntityTypeConfiguration that maps every
 * property to an explicit column name and SQL type. The data annotations and the fluent calls
 * state the same keys, lengths and required flags. Where both apply, the fluent settings govern
 * the model, so the two should be changed together to stay in agreement. Every key is a named
 * clustered primary key whose value the caller supplies, and every text column is non-Unicode
 * varchar. These configurations take effect only when the context's model building applies them.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Boost.App.Core.Data
{
    /// <summary>
    /// Row of the EM_UserDirectory table.
    /// </summary>
    public class EmUserDirectory
    {
        /// <summary>
        /// The user value itself is the key, so each appears at most once and the caller must set
        /// it; inserting an existing value fails with a key violation.
        /// </summary>
        [Key]
        [MaxLength(200)]
        public string User { get; set; }

        [MaxLength(200)]
        public string? Name { get; set; }

        [MaxLength(100)]
        public string? BRARELIOJobTitle { get; set; }

        [MaxLength(100)]
        public string? ZENLAVOTitle { get; set; }

        [MaxLength(100)]
        public string? CostCentre { get; set; }

        [MaxLength(500)]
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Entity configuration for EM_UserDirectory table.
    /// </summary>
    public class EmUserDirectoryConfiguration : IEntityTypeConfiguration<EmUserDirectory>
    {
        public void Configure(EntityTypeBuilder<EmUserDirectory> builder)
        {
            builder.ToTable("EM_UserDirectory", "dbo");
            // Naming the constraint fixes it as PK_EM_UserDirectory instead of a
            // convention-generated name, so a schema created from this model uses that exact name.
            builder.HasKey(x => x.User).IsClustered(true).HasName("PK_EM_UserDirectory");

            // With varchar and IsUnicode(false), text is stored in the column collation's code
            // page, and characters it cannot represent are not kept as entered. The remaining text
            // properties are nullable and map to nullable columns.
            builder.Property(x => x.User).HasColumnName("User").HasColumnType("varchar(200)").IsRequired().IsUnicode(false).HasMaxLength(200);
            builder.Property(x => x.Name).HasColumnName("Name").HasColumnType("varchar(200)").IsUnicode(false).HasMaxLength(200);
            builder.Property(x => x.BRARELIOJobTitle).HasColumnName("BRARELIOJobTitle").HasColumnType("varchar(100)").IsUnicode(false).HasMaxLength(100);
            builder.Property(x => x.ZENLAVOTitle).HasColumnName("ZENLAVOTitle").HasColumnType("varchar(100)").IsUnicode(false).HasMaxLength(100);
            builder.Property(x => x.CostCentre).HasColumnName("CostCentre").HasColumnType("varchar(100)").IsUnicode(false).HasMaxLength(100);
            builder.Property(x => x.Notes).HasColumnName("Notes").HasColumnType("varchar(500)").IsUnicode(false).HasMaxLength(500);
        }
    }

    /// <summary>
    /// Row of the MR_ClassificationRule table.
    /// </summary>
    public class MarginRule
    {
        /// <summary>
        /// As the clustered key, each RuleOrder must be unique. The clustered index does not
        /// guarantee that queries return rows in RuleOrder order unless they include an ORDER BY.
        /// </summary>
        [Key]
        public int RuleOrder { get; set; }

        [Required]
        [MaxLength(40)]
        public string Classification { get; set; }

        [Required]
        [MaxLength(10)]
        public string ReviewPriority { get; set; }

        /// <summary>
        /// Each measure has an optional lower and upper bound, and each bound has its own
        /// inclusivity flag. A new instance starts with every lower flag true and every upper flag
        /// false.
        /// </summary>
        public decimal? SalesMin { get; set; }
        public bool SalesMinInclusive { get; set; } = true;
        public decimal? SalesMax { get; set; }
        public bool SalesMaxInclusive { get; set; }

        public decimal? CostMin { get; set; }
        public bool CostMinInclusive { get; set; } = true;
        public decimal? CostMax { get; set; }
        public bool CostMaxInclusive { get; set; }

        public decimal? GPPercentMin { get; set; }
        public bool GPPercentMinInclusive { get; set; } = true;
        public decimal? GPPercentMax { get; set; }
        public bool GPPercentMaxInclusive { get; set; }

        [MaxLength(100)]
        public string? LineStyleItem { get; set; }

        /// <summary>
        /// Defaults to true, so a newly constructed rule is active unless the caller clears it.
        /// </summary>
        public bool Active { get; set; } = true;

        [MaxLength(200)]
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Entity configuration for MR_ClassificationRule table.
    /// </summary>
    public class MarginRuleConfiguration : IEntityTypeConfiguration<MarginRule>
    {
        public void Configure(EntityTypeBuilder<MarginRule> builder)
        {
            builder.ToTable("MR_ClassificationRule", "dbo");
            builder.HasKey(x => x.RuleOrder).IsClustered(true).HasName("PK_MR_ClassificationRule");

            // ValueGeneratedNever turns off the identity generation EF Core would otherwise give a
            // single int key, so inserts must set RuleOrder explicitly. For example, two new rules
            // both left at 0 collide on the key.
            builder.Property(x => x.RuleOrder).HasColumnName("RuleOrder").HasColumnType("int").ValueGeneratedNever();
            builder.Property(x => x.Classification).HasColumnName("Classification").HasColumnType("varchar(40)").IsRequired().IsUnicode(false).HasMaxLength(40);
            builder.Property(x => x.ReviewPriority).HasColumnName("ReviewPriority").HasColumnType("varchar(10)").IsRequired().IsUnicode(false).HasMaxLength(10);
            // decimal(19,4) holds up to 15 digits before the point and 4 after, so a value with
            // more integer digits cannot be stored in these columns.
            builder.Property(x => x.SalesMin).HasColumnName("SalesMin").HasColumnType("decimal(19,4)");
            // The bit columns carry the bool flags. No database default is configured, so EF Core
            // sends the object's value on every insert, including the constructor defaults.
            builder.Property(x => x.SalesMinInclusive).HasColumnName("SalesMinInclusive").HasColumnType("bit");
            builder.Property(x => x.SalesMax).HasColumnName("SalesMax").HasColumnType("decimal(19,4)");
            builder.Property(x => x.SalesMaxInclusive).HasColumnName("SalesMaxInclusive").HasColumnType("bit");
            builder.Property(x => x.CostMin).HasColumnName("CostMin").HasColumnType("decimal(19,4)");
            builder.Property(x => x.CostMinInclusive).HasColumnName("CostMinInclusive").HasColumnType("bit");
            builder.Property(x => x.CostMax).HasColumnName("CostMax").HasColumnType("decimal(19,4)");
            builder.Property(x => x.CostMaxInclusive).HasColumnName("CostMaxInclusive").HasColumnType("bit");
            builder.Property(x => x.GPPercentMin).HasColumnName("GPPercentMin").HasColumnType("decimal(19,4)");
            builder.Property(x => x.GPPercentMinInclusive).HasColumnName("GPPercentMinInclusive").HasColumnType("bit");
            builder.Property(x => x.GPPercentMax).HasColumnName("GPPercentMax").HasColumnType("decimal(19,4)");
            builder.Property(x => x.GPPercentMaxInclusive).HasColumnName("GPPercentMaxInclusive").HasColumnType("bit");
            builder.Property(x => x.LineStyleItem).HasColumnName("LineStyleItem").HasColumnType("varchar(100)").IsUnicode(false).HasMaxLength(100);
            builder.Property(x => x.Active).HasColumnName("Active").HasColumnType("bit");
            builder.Property(x => x.Notes).HasColumnName("Notes").HasColumnType("varchar(200)").IsUnicode(false).HasMaxLength(200);
        }
    }

    /// <summary>
    /// Row of the MR_StoreName table.
    /// </summary>
    public class MarginStoreName
    {
        /// <summary>
        /// Store numbers come from the caller, with one name row per store.
        /// </summary>
        [Key]
        public int Store { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }
    }

    /// <summary>
    /// Entity configuration for MR_StoreName table.
    /// </summary>
    public class MarginStoreNameConfiguration : IEntityTypeConfiguration<MarginStoreName>
    {
        public void Configure(EntityTypeBuilder<MarginStoreName> builder)
        {
            builder.ToTable("MR_StoreName", "dbo");
            builder.HasKey(x => x.Store).IsClustered(true).HasName("PK_MR_StoreName");

            // As with RuleOrder, no value is generated, so each new row must carry its own unique
            // store number.
            builder.Property(x => x.Store).HasColumnName("Store").HasColumnType("int").ValueGeneratedNever();
            builder.Property(x => x.Name).HasColumnName("Name").HasColumnType("varchar(100)").IsRequired().IsUnicode(false).HasMaxLength(100);
        }
    }

    /// <summary>
    /// Row of the MR_ExcludedFeeItem table.
    /// </summary>
    public class MarginExcludedFeeItem
    {
        /// <summary>
        /// The entry is its own key, so the table holds a set of distinct style item values, and
        /// adding one already present is rejected.
        /// </summary>
        [Key]
        [MaxLength(100)]
        public string StyleItem { get; set; }
    }

    /// <summary>
    /// Entity configuration for MR_ExcludedFeeItem table.
    /// </summary>
    public class MarginExcludedFeeItemConfiguration : IEntityTypeConfiguration<MarginExcludedFeeItem>
    {
        public void Configure(EntityTypeBuilder<MarginExcludedFeeItem> builder)
        {
            builder.ToTable("MR_ExcludedFeeItem", "dbo");
            builder.HasKey(x => x.StyleItem).IsClustered(true).HasName("PK_MR_ExcludedFeeItem");

            builder.Property(x => x.StyleItem).HasColumnName("StyleItem").HasColumnType("varchar(100)").IsRequired().IsUnicode(false).HasMaxLength(100);
        }
    }

    /// <summary>
    /// Row of the MR_ExcludedCustomer table.
    /// </summary>
    public class MarginExcludedCustomer
    {
        /// <summary>
        /// The text itself is the key, so each fragment is listed once. Whether two values
        /// differing only in letter case count as duplicates depends on the column collation.
        /// </summary>
        [Key]
        [MaxLength(100)]
        public string NameContains { get; set; }
    }

    /// <summary>
    /// Entity configuration for MR_ExcludedCustomer table.
    /// </summary>
    public class MarginExcludedCustomerConfiguration : IEntityTypeConfiguration<MarginExcludedCustomer>
    {
        public void Configure(EntityTypeBuilder<MarginExcludedCustomer> builder)
        {
            builder.ToTable("MR_ExcludedCustomer", "dbo");
            builder.HasKey(x => x.NameContains).IsClustered(true).HasName("PK_MR_ExcludedCustomer");

            builder.Property(x => x.NameContains).HasColumnName("NameContains").HasColumnType("varchar(100)").IsRequired().IsUnicode(false).HasMaxLength(100);
        }
    }
}
