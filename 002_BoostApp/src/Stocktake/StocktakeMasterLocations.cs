/*
 * Holds the entity for one stocktake storage location. StocktakeMasterLocationsConfiguration sets
 * its table, key, indexes and defaults, makes the name unique and lets the database stamp
 * CreatedAt.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Boost.App.Stocktake;

/// <summary>
/// A storage location known to the stock-take, keyed by its unique ZenlavoLocationName.
/// </summary>
public class StocktakeMasterLocations
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; init; }
    [Required]
    [MaxLength(50)]
    public string ZenlavoLocationName { get; set; } = string.Empty;
    /// <summary>
    /// Level1 and Level2 may be null; their pair must be unique only when both are set.
    /// </summary>
    [MaxLength(50)]
    public string? Level1 { get; set; }
    [MaxLength(50)]
    public string? Level2 { get; set; }
    [MaxLength(255)]
    public string Description { get; set; } = string.Empty;
    [Required]
    [Column(TypeName = "DATETIME2")]
    public DateTime CreatedAt { get; init; }
    [Required]
    public bool IsActive { get; set; }
}
