using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Boost.App.Core.Data
{
    /// <summary>
    /// Curated user directory entry. Each field is optional — <see langword="null" /> (or
    /// whitespace-only) is the canonical "not maintained" state.  The <see cref="KeyAttribute" />
    /// (<see cref="User" />) matches the EnterpriseManager Diary USR column.
    /// </summary>
  
    public class EmUserDirectory
    {
        /// <summary>EnterpriseManager user code.  Primary key.</summary>
        [Key]
        [MaxLength( 50 )]
        [Column( "User", TypeName = "varchar(50)" )]
        public string User { get; set; } = null!;

        /// <summary>Display name — sourced from Diary <c>NME</c> or maintained via UI.</summary>
        [MaxLength( 100 )]
        [Column( "Name" )]
        public string? Name { get; set; }

        /// <summary>Job title as recorded in TIG Monitoring.</summary>
        [MaxLength( 100 )]
        [Column( "TIGJobTitle" )]
        public string? TIGJobTitle { get; set; }

        /// <summary>Job title as recorded in ZENLAVO.</summary>
        [MaxLength( 100 )]
        [Column( "ZENLAVOTitle" )]
        public string? ZENLAVOTitle { get; set; }

        /// <summary>Accounting cost-centre code (up to 8 characters).</summary>
        [MaxLength( 8 )]
        [Column( "CostCentre" )]
        public string? CostCentre { get; set; }

        /// <summary>Additional notes about this directory entry.</summary>
        [MaxLength( 255 )]
        [Column( "Notes" )]
        public string? Notes { get; set; }
    }
}
