using System;
using System.ComponentModel.DataAnnotations;

namespace Boost.App.Core.Data
{
    /// <summary>
    /// Records each SQL migration that has been applied to a database, and by which
    /// app version.
    /// </summary>
    public class MigrationHistory
    {
        /// <summary>Surrogate key.</summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The name of the applied migration.
        /// </summary>
        [Required]
        [MaxLength(200)]
        public string MigrationName { get; set; }

        /// <summary>
        /// When the migration was applied.
        /// </summary>
        [Required]
        public DateTime AppliedOn { get; set; }

        /// <summary>
        /// The product version string captured at apply time (e.g. "0.13.0").
        /// </summary>
        [MaxLength(20)]
        public string? AppVersion { get; set; }
    }
}
