/*
 * Defines the EF Core entity for one counted item in a stocktake session, mapped through data
 * annotations. Four numbered groups of columns each record one count round: the quantity, when it
 * was taken, who counted it and on which device. Alongside them sit the expected quantity, the
 * number of completed counts, a status text and a matching-counts text. Properties marked
 * NotMapped get no column, so EF Core neither reads nor writes them, and they hold only what
 * in-memory code assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Boost.App.Stocktake;

public class StocktakeCounts
{
    /// <summary>
    /// The database generates Id on insert, so a new object keeps 0 until it is saved.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>
    /// [Required] on a non-nullable int never fails validation, because 0 is still a value; in
    /// practice it only keeps the column NOT NULL.
    /// </summary>
    [Required]
    public int SessionId { get; set; }
    /// <summary>
    /// Nullable, so a count row can exist with no link to a master list row.
    /// </summary>
    public int? MasterListId { get; set; }
    /// <summary>
    /// Init-only: the item code can be set in an object initializer but not changed afterwards.
    /// </summary>
    [MaxLength(50)]
    public string ItemCode { get; init; } = string.Empty;
    /// <summary>
    /// decimal(19,4) allows 15 digits before the point and 4 after, for example
    /// 123456789012345.1234.
    /// </summary>
    [Required]
    [Column(TypeName = "decimal(19,4)")]
    public decimal ExpectedQuantity { get; set; }

    /// <summary>
    /// Nullable, unlike ExpectedQuantity, so a round with no count can be told apart from a count
    /// of zero; rounds 2 to 4 follow the same pattern.
    /// </summary>
    [Column(TypeName = "decimal(19,4)")]
    public decimal? Count1Quantity { get; set; }
    [Column(TypeName = "DATETIME2")]
    public DateTime? Count1At { get; set; }
    [MaxLength(255)]
    public string Count1ByUserId { get; set; } = string.Empty;
    [MaxLength(255)]
    public string Count1ByUserName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Count1DeviceId { get; set; } = string.Empty;

    [Column(TypeName = "decimal(19,4)")]
    public decimal? Count2Quantity { get; set; }
    [Column(TypeName = "DATETIME2")]
    public DateTime? Count2At { get; set; }
    [MaxLength(255)]
    public string Count2ByUserId { get; set; } = string.Empty;
    [MaxLength(255)]
    public string Count2ByUserName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Count2DeviceId { get; set; } = string.Empty;

    [Column(TypeName = "decimal(19,4)")]
    public decimal? Count3Quantity { get; set; }
    [Column(TypeName = "DATETIME2")]
    public DateTime? Count3At { get; set; }
    [MaxLength(255)]
    public string Count3ByUserId { get; set; } = string.Empty;
    [MaxLength(255)]
    public string Count3ByUserName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Count3DeviceId { get; set; } = string.Empty;

    [Column(TypeName = "decimal(19,4)")]
    public decimal? Count4Quantity { get; set; }
    [Column(TypeName = "DATETIME2")]
    public DateTime? Count4At { get; set; }
    [MaxLength(255)]
    public string Count4ByUserId { get; set; } = string.Empty;
    [MaxLength(255)]
    public string Count4ByUserName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string Count4DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Stored on its own; nothing in this class keeps it in step with how many of the four
    /// quantities are set.
    /// </summary>
    [Required]
    public int CountsCompleted { get; set; }
    [Required]
    [MaxLength(50)]
    public string CountStatus { get; set; } = string.Empty;
    [MaxLength(100)]
    public string MatchingCounts { get; set; } = string.Empty;
    [MaxLength(50)]
    public string ZenlavoLocationName { get; set; } = string.Empty;

    /// <summary>
    /// From here on no property is persisted, so any value is lost when the row is saved and read
    /// back.
    /// </summary>
    [NotMapped]
    public DateTime? LastCountSubmittedAt { get; set; }
    [NotMapped]
    public string ProdCode { get; set; } = string.Empty;
    [NotMapped]
    public string RollItemNum { get; set; } = string.Empty;
    [NotMapped]
    public string Supplier { get; set; } = string.Empty;
    [NotMapped]
    public string Unit { get; set; } = string.Empty;
    [NotMapped]
    public string StyleDesc { get; set; } = string.Empty;
    [NotMapped]
    public string Color { get; set; } = string.Empty;
    [NotMapped]
    public string Note { get; set; } = string.Empty;
    [NotMapped]
    public string PhotoUrl { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty rather than null, so items can be added without a null check.
    /// </summary>
    [NotMapped]
    public List<ItemNoteData> Notes { get; set; } = [];
    [NotMapped]
    public List<ItemPhotoData> Photos { get; set; } = [];
    [NotMapped]
    public decimal? GrossCost { get; set; }
    [NotMapped]
    public decimal? GrossValue { get; set; }
    [NotMapped]
    public decimal? VarianceDollars { get; set; }
    [NotMapped]
    public string Manufacturer { get; set; } = string.Empty;
    [NotMapped]
    public string PhotoId { get; set; } = string.Empty;
    [NotMapped]
    public string Sidemark { get; set; } = string.Empty;
    [NotMapped]
    public string PoNum { get; set; } = string.Empty;
    [NotMapped]
    public string RunLot { get; set; } = string.Empty;
    [NotMapped]
    public string Comments { get; set; } = string.Empty;
    [NotMapped]
    public bool IsExtra { get; set; }
    [NotMapped]
    public bool IsNotFound { get; set; }
    [NotMapped]
    public string Store { get; set; } = string.Empty;
    [NotMapped]
    public int? InventorySeqNum { get; set; }
    /// <summary>
    /// Non-nullable and unmapped, so it reads 0 until code assigns it.
    /// </summary>
    [NotMapped]
    public decimal UnitConversion { get; set; }
    [NotMapped]
    public int? PiecesPerPackage { get; set; }
    [NotMapped]
    public int? PriceListSeqNum { get; set; }
    [NotMapped]
    public int? ColorSeqNum { get; set; }
    /// <summary>
    /// The only nullable string here, so null can mean no location was given, separate from an
    /// empty string.
    /// </summary>
    [NotMapped]
    public string? UpdatedLocation { get; set; }
}
