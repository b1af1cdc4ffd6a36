/*
 * Defines the EF Core entity for one expected stock line in a stocktake session, mapped through
 * data annotations. Quantities are stored with four decimal places and the two money columns with
 * two. Most properties are init-only, so they are fixed once the object is built. Only Id,
 * SessionId, Supplier, IsExcluded, the received and invoice fields, SeqNum, UnitConversion and the
 * two unmapped size strings can be changed later.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Boost.App.Stocktake;

public class StocktakeMasterList
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    public int SessionId { get; set; }
    [MaxLength(50)]
    public string ProdCode { get; init; } = string.Empty;
    [MaxLength(50)]
    public string Location { get; init; } = string.Empty;
    [MaxLength(50)]
    public string RollItemNum { get; init; } = string.Empty;
    [Required]
    [Column(TypeName = "decimal(19,4)")]
    public decimal ExpectedQty { get; init; }

    /// <summary>
    /// decimal(19,2) keeps two decimal places, unlike the four-place quantity columns.
    /// </summary>
    [Required]
    [Column(TypeName = "decimal(19,2)")]
    public decimal GrossCost { get; init; }

    [Required]
    [Column(TypeName = "decimal(19,2)")]
    public decimal GrossValue { get; init; }

    [MaxLength(20)]
    public string Unit { get; init; } = string.Empty;
    [MaxLength(255)]
    public string Supplier { get; set; } = string.Empty;
    [MaxLength(255)]
    public string Manufacturer { get; init; } = string.Empty;
    /// <summary>
    /// NVARCHAR(MAX) gives the style description no length limit, unlike every other string column
    /// here.
    /// </summary>
    [Column(TypeName = "NVARCHAR(MAX)")]
    public string StyleDesc { get; init; } = string.Empty;
    [MaxLength(100)]
    public string Color { get; init; } = string.Empty;
    [MaxLength(10)]
    public string Store { get; init; } = string.Empty;
    [Required]
    public bool IsExcluded { get; set; }
    /// <summary>
    /// Dates are kept as strings of up to 50 characters, so nothing here checks that they parse as
    /// dates.
    /// </summary>
    [MaxLength(50)]
    public string ReceivedDate { get; set; } = string.Empty;
    [MaxLength(50)]
    public string InvoiceNum { get; set; } = string.Empty;
    [MaxLength(50)]
    public string InvoiceDate { get; set; } = string.Empty;
    [MaxLength(50)]
    public string Sidemark { get; init; } = string.Empty;
    [MaxLength(50)]
    public string PoNum { get; init; } = string.Empty;
    [MaxLength(50)]
    public string RunLot { get; init; } = string.Empty;
    [MaxLength(50)]
    public string Comments { get; init; } = string.Empty;

    public int? SeqNum { get; set; }
    /// <summary>
    /// decimal(18,4) allows one integer digit fewer than the decimal(19,4) quantity columns.
    /// </summary>
    [Column(TypeName = "decimal(18,4)")]
    public decimal UnitConversion { get; set; }

    [Column(TypeName = "decimal(19,4)")]
    public decimal QtyAvail { get; init; }
    [Column(TypeName = "decimal(19,4)")]
    public decimal QtyResv { get; init; }
    [Column(TypeName = "decimal(19,4)")]
    public decimal Received { get; init; }
    [Column(TypeName = "decimal(19,4)")]
    public decimal Used { get; init; }
    /// <summary>
    /// null! only quiets the nullable warning; both size strings really are null until assigned,
    /// and EF Core never fills them.
    /// </summary>
    [NotMapped]
    public string ItemWidth { get; set; } = null!;
    [NotMapped]
    public string ItemLength { get; set; } = null!;
}
