using CommunityToolkit.Mvvm.ComponentModel;
using Boost.App.Core.Models;

namespace Boost.App.Stocktake.Data;

/// <summary>
/// Observable row for the polling data grid. Updates arrive in place, so rows are not
/// replaced in the ObservableCollection.
/// </summary>
public sealed partial class StocktakeItemRow : ObservableObject, IPrintableNote
{
    // --- Immutable ---
    public required string ItemId { get; init; }
    public required string ItemCode { get; init; }
    public string ProdCode { get; init; } = string.Empty;
    public string RollItemNum { get; init; } = string.Empty;
    public decimal UnitConversion { get; init; }

    /// <summary>Pieces per package, as reported by the server for this item.</summary>
    [ObservableProperty] private int? _piecesPerPackage;

    public string Store { get; init; } = string.Empty;
    public string Supplier { get; init; } = string.Empty;
    public string Style { get; init; } = string.Empty;
    public string Color { get; init; } = string.Empty;
    public string Sidemark { get; init; } = string.Empty;
    public string PoNum { get; init; } = string.Empty;
    public string RunLot { get; init; } = string.Empty;
    public string Comments { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public decimal ExpectedQuantity { get; init; }
    public int? InventorySeqNum { get; init; }
    public bool IsFound { get; init; }

    /// <summary>
    /// Package quantity shown in the grid. Empty for product codes 01/02 and when the
    /// unit conversion is 0 or 1.
    /// </summary>
    public string PkgQty =>
        ProdCode is "01" or "02" || UnitConversion is 0m or 1m
            ? string.Empty
            : UnitConversion.ToString("#,##0.00##");

    /// <summary>
    /// Location as reported by the server. Compare against <see cref="UpdatedLocation"/>
    /// to surface placement changes.
    /// </summary>
    [ObservableProperty] private string _location = string.Empty;

    /// <summary>The new intended location the worker entered, if any (server column <c>UpdatedLocation</c>).</summary>
    [ObservableProperty] private string? _updatedLocation;
    /// <summary>
    /// The attention flags are set by UpdateAttentionFlags from the same status string, not by
    /// setting this property. Changing Status alone leaves them as they were.
    /// </summary>
    [ObservableProperty] private string _status = string.Empty;   // resolved/requires_admin/recount

    // --- Per-count data ---
    [ObservableProperty] private decimal? _count1;
    [ObservableProperty] private decimal? _count2;
    [ObservableProperty] private decimal? _count3;
    [ObservableProperty] private decimal? _count4;
    [ObservableProperty] private string _count1By = string.Empty;
    [ObservableProperty] private string _count2By = string.Empty;
    [ObservableProperty] private string _count3By = string.Empty;
    [ObservableProperty] private string _count4By = string.Empty;
    [ObservableProperty] private string _note = string.Empty;

    // --- Photos and notes ---
    [ObservableProperty] private bool _hasPhotos;

    /// <summary>
    /// Non-empty photo URLs of <see cref="Photos"/>, rendered by the count grid.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _photoUrls = Array.Empty<string>();

    /// <summary>
    /// Full note history rendered by the count grid's per-row notes popover.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ItemNoteData> _notes = Array.Empty<ItemNoteData>();

    /// <summary>
    /// Photo records rendered by the count grid's per-row photo popover. Each
    /// entry carries the attachment URL plus uploader + timestamp metadata
    /// and a permission flag the popover uses to gate the per-tile delete control.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ItemPhotoData> _photos = Array.Empty<ItemPhotoData>();
    /// <summary>
    /// This is the count of photo records, which can be higher than the number of PhotoUrls.
    /// </summary>
    [ObservableProperty] private int _photoCount;

    /// <inheritdoc />
    /// <remarks>
    /// Composed from <see cref="Notes"/> and <see cref="Note"/>. Null when there is nothing to print.
    /// </remarks>
    public string? PrintNote
    {
        get
        {
            // This is recomputed on every read and not raised as a property change when Notes or
            // Note change. An empty composition returns null rather than "".
            var composed = StocktakeNoteText.Compose(Notes, Note);
            return string.IsNullOrEmpty(composed) ? null : composed;
        }
    }

    // --- Variance ---
    [ObservableProperty] private string? _varianceType;
    [ObservableProperty] private decimal? _varianceQuantity;
    [ObservableProperty] private decimal? _varianceDollars;
    [ObservableProperty] private decimal? _grossCost;

    /// <summary>
    /// Currently-displayed (potentially override-edited) gross value.
    /// </summary>
    [ObservableProperty] private decimal? _grossValue;

    /// <summary>
    /// Server-stamped first-discrepancy gross value, kept so the original auto-calc
    /// can be shown when an admin override replaces <see cref="GrossValue"/>.
    /// </summary>
    [ObservableProperty] private decimal? _originalGrossValue;

    /// <summary>
    /// This is set from the server and is separate from IsFound.
    /// </summary>
    [ObservableProperty] private bool _isNotFound;
    [ObservableProperty] private bool _needsAttention;
    [ObservableProperty] private bool _recountRequired;
    [ObservableProperty] private bool _isHighlighted;

    /// <summary>
    /// UTC timestamp of the most recent count submit for this row.
    /// </summary>
    [ObservableProperty] private DateTime? _lastSubmittedAt;

    /// <summary>
    /// Creates a row from a <see cref="StocktakeCounts"/> snapshot.
    /// </summary>
    public static StocktakeItemRow FromCounts(StocktakeCounts counts)
    {
        var row = new StocktakeItemRow
        {
            ItemId = counts.ItemCode,
            ItemCode = counts.ItemCode,
            ProdCode = counts.ProdCode,
            RollItemNum = counts.RollItemNum,
            Store = counts.Store,
            Supplier = counts.Supplier,
            Style = counts.StyleDesc,
            Color = counts.Color,
            Sidemark = counts.Sidemark,
            PoNum = counts.PoNum,
            RunLot = counts.RunLot,
            Comments = counts.Comments,
            Unit = counts.Unit,
            UnitConversion = counts.UnitConversion,
            ExpectedQuantity = counts.ExpectedQuantity,
            InventorySeqNum = counts.InventorySeqNum,
            IsFound = counts.IsExtra,
            Location = counts.ZenlavoLocationName,
            UpdatedLocation = counts.UpdatedLocation,
            Status = counts.CountStatus,
            Count1 = counts.Count1Quantity,
            Count2 = counts.Count2Quantity,
            Count3 = counts.Count3Quantity,
            Count4 = counts.Count4Quantity,
            Count1By = counts.Count1ByUserName,
            Count2By = counts.Count2ByUserName,
            Count3By = counts.Count3ByUserName,
            Count4By = counts.Count4ByUserName,
            Note = counts.Note,
        };
        // A null note list becomes an empty list, so bindings never see null.
        row.Notes = counts.Notes ?? new List<ItemNoteData>();
        row.SetPhotos(counts.Photos, counts.PhotoUrl);
        // These are assigned after the initializer because they are generated observable
        // properties. Variance type and quantity are left null in this path.
        row.GrossCost = counts.GrossCost;
        row.GrossValue = counts.GrossValue;
        row.VarianceDollars = counts.VarianceDollars;
        row.IsNotFound = counts.IsNotFound;
        row.LastSubmittedAt = counts.LastCountSubmittedAt;
        row.PiecesPerPackage = counts.PiecesPerPackage;
        // This runs after Status is set, so the flags reflect the same snapshot status.
        row.UpdateAttentionFlags(counts.CountStatus);
        return row;
    }

    /// <summary>
    /// Creates a new row from a CountData poll snapshot.
    /// </summary>
    public static StocktakeItemRow FromPollCount(CountData data)
    {
        // Store is not set here, so rows built from a poll keep an empty Store. A null conversion
        // or expected quantity becomes 0. A conversion of 0 leaves PkgQty empty.
        var row = new StocktakeItemRow
        {
            ItemId = data.ItemId,
            ItemCode = data.ItemId,
            ProdCode = data.ProdCode,
            RollItemNum = data.RollItemNum,
            Supplier = data.Supplier,
            Style = data.StyleDesc,
            Color = data.Color,
            Sidemark = data.Sidemark,
            PoNum = data.PoNum,
            RunLot = data.RunLot,
            Comments = data.Comments,
            Unit = data.Unit,
            UnitConversion = data.UnitConversion.GetValueOrDefault(),
            ExpectedQuantity = data.ExpectedQty.GetValueOrDefault(),
            InventorySeqNum = data.InventorySeqNum,
            IsFound = data.IsExtra,
        };
        // The mutable fields are filled through the same method used for in-place updates, so a
        // new row and an updated row carry the same values.
        row.ApplyPollCount(data);
        return row;
    }

    /// <summary>
    /// Updates this row in-place from a poll push.
    /// </summary>
    public void ApplyPollCount(CountData data)
    {
        // Every mutable field is overwritten, including with null or empty values from the push.
        // Variance type and quantity are not touched here, so they keep their values from the last
        // discrepancy push.
        PiecesPerPackage = data.PiecesPerPackage;
        Location = data.Location;
        Status = data.CountStatus;
        Count1 = data.Count1Qty;
        Count2 = data.Count2Qty;
        Count3 = data.Count3Qty;
        Count4 = data.Count4Qty;
        Count1By = data.Count1ByUserName;
        Count2By = data.Count2ByUserName;
        Count3By = data.Count3ByUserName;
        Count4By = data.Count4ByUserName;
        Note = data.Note;
        Notes = data.Notes ?? new List<ItemNoteData>();
        SetPhotos(data.Photos, data.PhotoUrl);
        GrossCost = data.GrossCost;
        GrossValue = data.GrossValue;
        VarianceDollars = data.VarianceDollars;
        IsNotFound = data.IsNotFound;
        LastSubmittedAt = data.LastCountSubmittedAt;
        UpdateAttentionFlags(data.CountStatus);
    }

    /// <summary>
    /// Updates this row in-place from a discrepancy-report push. Applies the status,
    /// count and variance fields the server includes on the report payload.
    /// </summary>
    public void ApplyDiscrepancy(DiscrepancyData data)
    {
        // This overwrites counts, notes, photos and status just as a poll push does. Location is
        // not changed here.
        PiecesPerPackage = data.PiecesPerPackage;
        VarianceType = data.Type;
        VarianceQuantity = data.Variance;
        VarianceDollars = data.VarianceDollars;
        GrossCost = data.GrossCost;
        // The original stamp is kept; the displayed value prefers the updated one.
        OriginalGrossValue = data.OriginalGrossValue;
        // An admin override takes precedence. If UpdatedGrossValue is null, the displayed value
        // falls back to the original stamp. Example: original 120.00 with updated 95.50 shows
        // 95.50; original 120.00 with updated null shows 120.00.
        GrossValue = data.UpdatedGrossValue ?? data.OriginalGrossValue;
        Status = data.CountStatus;
        Count1 = data.Count1Qty;
        Count2 = data.Count2Qty;
        Count3 = data.Count3Qty;
        Count4 = data.Count4Qty;
        Count1By = data.Count1ByUserName;
        Count2By = data.Count2ByUserName;
        Count3By = data.Count3ByUserName;
        Count4By = data.Count4ByUserName;
        Note = data.Note;
        Notes = data.Notes ?? new List<ItemNoteData>();
        SetPhotos(data.Photos, data.PhotoUrl);
        LastSubmittedAt = data.LastCountSubmittedAt;
        UpdateAttentionFlags(data.CountStatus);
    }

    /// <summary>
    /// Clears locally tracked variance data before the next server push arrives.
    /// </summary>
    public void ClearVariance()
    {
        // Gross values and OriginalGrossValue are kept, and only the three variance fields are
        // reset.
        VarianceType = null;
        VarianceQuantity = null;
        VarianceDollars = null;
    }

    private void SetPhotos(IReadOnlyList<ItemPhotoData>? photos, string? fallbackUrl)
    {
        var fallback = Unescape(fallbackUrl);
        // A non-empty photo list always wins, and the single fallback URL is then ignored. The
        // fallback is used only when the list is null or empty. If both are missing the row has no
        // photos. Each photo is copied into a new record with its URL unescaped.
        var normalized = photos is { Count: > 0 }
            ? photos.Select(p => new ItemPhotoData
            {
                PhotoId = p.PhotoId,
                Url = Unescape(p.Url),
                UploadedByName = p.UploadedByName,
                UploadedAt = p.UploadedAt,
                CanDelete = p.CanDelete,
            }).ToList()
            : fallback.Length > 0
                ? new List<ItemPhotoData> { new() { Url = fallback } }
                : new List<ItemPhotoData>();
        Photos = normalized;
        // Empty URLs are dropped here, but PhotoCount and HasPhotos still count them. A photo with
        // no URL therefore counts toward PhotoCount while being absent from PhotoUrls.
        PhotoUrls = normalized.Select(p => p.Url ?? string.Empty).Where(u => u.Length > 0).ToList();
        PhotoCount = normalized.Count;
        HasPhotos = normalized.Count > 0;
    }

    private static string Unescape(string? url) => (url ?? string.Empty).Replace(@"\u0026", "&");

    /// <summary>
    /// Maps a server status string onto the row's attention flags. <c>recount</c> means the row
    /// needs a fresh count; <c>requires_admin</c> means it is pending admin review of a variance;
    /// any other status clears both flags.
    /// </summary>
    private void UpdateAttentionFlags(string? status)
    {
        // The match ignores case, so "Recount" and "RECOUNT" both set the flag. A null or unknown
        // status clears both flags.
        RecountRequired = string.Equals(status, "recount", StringComparison.OrdinalIgnoreCase);
        // NeedsAttention is derived from RecountRequired, so the assignment above must run first.
        // A recount row is always also an attention row.
        NeedsAttention = RecountRequired ||
            string.Equals(status, "requires_admin", StringComparison.OrdinalIgnoreCase);
    }
}
