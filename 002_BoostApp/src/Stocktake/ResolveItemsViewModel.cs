using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Boost.App.Stocktake
{
    /// <summary>
    /// Detailed comparison data for the resolutions exception report drawer.
    /// </summary>
    public class ResolutionData
    {
        // The resolution codes the cloud stores (ResolutionLabels gives their display text).
        public const string ResMove = "MOVE";
        public const string ResHandledOnPrimary = "HANDLED-ON-PRIMARY";
        public const string ResMoveQtyAdjustment = "MOVE-QTY";
        public const string ResQtyAdjustment = "QTY-ADJ";
        public const string ResWriteOff = "WRITE-OFF";
        public const string ResFoundInventoryAddNewRecord = "FOUND-ADD-NEW-RECORD";
        public const string ResMiscAdjust = "MANUAL";

        /// <summary>
        /// Identifier for the resolution. Compound key: one per (ItemId, VarianceType).
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Stocktake session this row belongs to. Carried on the row so VMs can resolve the
        /// per-session API client without needing to thread the session identifier through
        /// every method.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Foreign key referring back to <see cref="StocktakeItemSnapshotData.Id"/>.
        /// </summary>
        public string ItemId { get; set; } = string.Empty;

        /// <summary>
        /// VarianceType enum: UnexpectedItem, ShortItem, MismatchItem, or Damaged.
        /// </summary>
        public string VarianceType { get; set; } = string.Empty;

        /// <summary>
        /// Recommended resolution.
        /// </summary>
        public string DefaultResolution { get; set; } = string.Empty;

        /// <summary>
        /// What the operator selected.
        /// </summary>
        public string SelectedResolution { get; set; } = string.Empty;

        /// <summary>
        /// Quantity expected per the Boost snapshot.
        /// </summary>
        public decimal ExpectedQty { get; set; }

        /// <summary>
        /// Quantity counted during stocktake.
        /// </summary>
        public decimal CountedQty { get; set; }

        /// <summary>
        /// Quantity submitted, or <c>null</c> when none has been submitted.
        /// </summary>
        public decimal? SubmittedQty { get; set; }

        /// <summary>
        /// Quantity variance.
        /// </summary>
        public decimal? VarianceQty { get; set; }

        /// <summary>
        /// Identifier of the paired resolution, if any.
        /// </summary>
        public string? PairedResolutionId { get; set; }

        /// <summary>
        /// Identifier of the resolution that carries this row's quantity adjustment, if any.
        /// </summary>
        public string? AdjustResolutionTransId { get; set; }

        /// <summary>
        /// Unit cost of the item before update.
        /// </summary>
        public decimal? OriginalCost { get; set; }

        /// <summary>
        /// Updated unit cost after adjustment.
        /// </summary>
        public decimal? UpdatedCost { get; set; }

        /// <summary>
        /// Updated load value after adjustment.
        /// </summary>
        public decimal? UpdatedLoad { get; set; }

        /// <summary>
        /// Variance in dollars.
        /// </summary>
        public decimal? VarianceDollars { get; set; }

        /// <summary>
        /// Original gross value.
        /// </summary>
        public decimal? OrigGrossValue { get; set; }

        /// <summary>
        /// Updated gross value after adjustment.
        /// </summary>
        public decimal? UpdatedGrossValue { get; set; }

        /// <summary>
        /// Unit conversion factor.
        /// </summary>
        public decimal? UnitConversion { get; set; }

        /// <summary>
        /// Successful submit flag.
        /// </summary>
        public bool SuccessfulSubmit { get; set; }

        /// <summary>
        /// Timestamp of successful submit (UTC).
        /// </summary>
        public DateTime? SubmittedAt { get; set; }

        /// <summary>
        /// Inventory sequence number (ZENLAVO-sourced).
        /// </summary>
        public int? InventorySeqNum { get; set; }

        /// <summary>
        /// Price list sequence number (ZENLAVO-sourced).
        /// </summary>
        public int? PriceListSeqNum { get; set; }

        /// <summary>
        /// Color sequence number (ZENLAVO-sourced).
        /// </summary>
        public int? ColorSeqNum { get; set; }

        /// <summary>
        /// Available quantity shown on the raw ZENLAVO record during Resolution Setup.
        /// </summary>
        public decimal? ZenlavoAvail { get; set; }

        /// <summary>
        /// Reserved quantity shown on the raw ZENLAVO record during Resolution Setup.
        /// </summary>
        public decimal? ZenlavoResv { get; set; }

        /// <summary>
        /// Raw ZENLAVO method from the first recorded update attempt.
        /// </summary>
        public string ZenlavoMethod1 { get; set; } = string.Empty;

        /// <summary>
        /// Raw ZENLAVO payload from the first recorded update attempt.
        /// </summary>
        public string ZenlavoPayload1 { get; set; } = string.Empty;

        /// <summary>
        /// Raw ZENLAVO method from the second recorded update attempt.
        /// </summary>
        public string ZenlavoMethod2 { get; set; } = string.Empty;

        /// <summary>
        /// Raw ZENLAVO payload from the second recorded update attempt.
        /// </summary>
        public string ZenlavoPayload2 { get; set; } = string.Empty;

        /// <summary>
        /// System comment persisted on the resolution row.
        /// </summary>
        public string SystemComment { get; set; } = string.Empty;

        /// <summary>
        /// Saved resolution configuration.
        /// </summary>
        public ResolutionConfig? ResolutionConfig { get; set; }

        /// <summary>
        /// UTC timestamp when step 1 was completed.
        /// </summary>
        public DateTime? Step1CompletedAt { get; set; }

        /// <summary>
        /// UTC timestamp when the first commit attempt began.
        /// </summary>
        public DateTime? SubmitAttemptedAt { get; set; }

        /// <summary>
        /// Local UI lock: when set, further configuration changes are blocked.
        /// </summary>
        public bool ConfigurationLocked { get; set; }

        // Item identification
        /// <summary>
        /// Display location.
        /// </summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// Roll item number.
        /// </summary>
        public string RollItemNum { get; set; } = string.Empty;

        /// <summary>
        /// Style description (from snapshot).
        /// </summary>
        public string StyleDesc { get; set; } = string.Empty;

        /// <summary>
        /// Color (from snapshot).
        /// </summary>
        public string Color { get; set; } = string.Empty;

        /// <summary>
        /// Product code (from snapshot).
        /// </summary>
        public string ProdCode { get; set; } = string.Empty;

        /// <summary>
        /// Unit of measure (from snapshot).
        /// </summary>
        public string Unit { get; set; } = string.Empty;

        /// <summary>
        /// Supplier (from snapshot).
        /// </summary>
        public string Supplier { get; set; } = string.Empty;

        /// <summary>
        /// Manufacturer (from snapshot).
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// Roll width.
        /// </summary>
        public decimal? RollWidth { get; set; }

        /// <summary>
        /// Roll cut description.
        /// </summary>
        public string? RollCut { get; set; }

        /// <summary>
        /// Local UI projection of the commit outcome.
        /// </summary>
        public string? Outcome { get; set; }

        /// <summary>
        /// PO number (from snapshot).
        /// </summary>
        public string? PurchaseOrderNumber { get; set; }

        /// <summary>
        /// Sidemark (from snapshot).
        /// </summary>
        public string? Sidemark { get; set; }

        /// <summary>
        /// PO number.
        /// </summary>
        public string? PoNum { get; set; }

        /// <summary>
        /// Run lot (from snapshot).
        /// </summary>
        public string? RunLot { get; set; }

        /// <summary>
        /// Comments.
        /// </summary>
        public string? Comments { get; set; }
    }

    /// <summary>
    /// Persisted resolution configuration payload.
    /// </summary>
    public class ResolutionConfig
    {
        /// <summary>
        /// Adjustment config used for increase / decrease / write-off resolutions.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("adjustment")]
        public AdjustmentConfig? Adjustment { get; set; }

        /// <summary>
        /// Editable new-inventory fields used for Update Inventory resolutions.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("foundInventory")]
        public FoundInventoryConfig? FoundInventory { get; set; }
    }

    /// <summary>
    /// Editable config payload for the Found Inventory resolution.
    /// </summary>
    public class FoundInventoryConfig
    {
        /// <summary>
        /// Gets or sets the store number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("store")]
        public int Store { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item is a roll item.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("isRollProduct")]
        public bool IsRollProduct { get; set; }

        /// <summary>
        /// Gets or sets the roll item number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rollItemNumber")]
        public string? RollItemNumber { get; set; }

        /// <summary>
        /// Gets or sets the style item.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("styleItem")]
        public string StyleItem { get; set; }

        /// <summary>
        /// Gets or sets the style number for ZENLAVO lookup.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("styleNumber")]
        public string? StyleNumber { get; set; }

        /// <summary>
        /// Gets or sets the display color description.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorDescription")]
        public string ColorDescription { get; set; }

        /// <summary>
        /// Gets or sets the color number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorNumber")]
        public string? ColorNumber { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer identifier.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the supplier identifier.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("supplier")]
        public string? Supplier { get; set; }

        /// <summary>
        /// Gets or sets the private supplier name.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateSupplier")]
        public string? PrivateSupplier { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("width")]
        public string? Width { get; set; }

        /// <summary>
        /// Gets or sets the item width.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("itemWidth")]
        public string? ItemWidth { get; set; }

        /// <summary>
        /// Gets or sets the item length (cut).
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("itemLength")]
        public string? ItemLength { get; set; }

        /// <summary>
        /// Gets or sets the unit of measure.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("units")]
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the dye lot.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("dyeLot")]
        public string? DyeLot { get; set; }

        /// <summary>
        /// Gets or sets the run lot.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("runLot")]
        public string? RunLot { get; set; }

        /// <summary>
        /// Gets or sets the sidemark.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sidemark")]
        public string? Sidemark { get; set; }

        /// <summary>
        /// Gets or sets the PO number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("poNumber")]
        public string? PoNumber { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("comments")]
        public string? Comments { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("serialNumber")]
        public string? SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the collection.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("collection")]
        public string? Collection { get; set; }

        /// <summary>
        /// Gets or sets the private collection.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateCollection")]
        public string? PrivateCollection { get; set; }

        /// <summary>
        /// Gets or sets the roll cut.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rollCut")]
        public string? RollCut { get; set; }

        /// <summary>
        /// Gets or sets the toxicity number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("toxicityNumber")]
        public string? ToxicityNumber { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Gets or sets the gross cost.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("grossCost")]
        public decimal GrossCost { get; set; }

        /// <summary>
        /// Gets or sets the load.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("load")]
        public decimal Load { get; set; }

        /// <summary>
        /// Gets or sets the unit price.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("unitPrice")]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("productCode")]
        public string ProductCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the inventory type.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("inventoryType")]
        public string InventoryType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the display/history location.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("location")]
        public string? Location { get; set; }

        /// <summary>
        /// Gets or sets the adjustment date.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("adjustmentDate")]
        public string? AdjustmentDate { get; set; }

        /// <summary>
        /// Gets or sets the price list sequence number sourced from ZENLAVO.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("priceListSeqNum")]
        public int? PriceListSeqNum { get; set; }

        /// <summary>
        /// Gets or sets the color sequence number sourced from ZENLAVO.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorSeqNum")]
        public int? ColorSeqNum { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO product attributes.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("productAttributes")]
        public ProductAttributes? ProductAttributes { get; set; }
    }

    /// <summary>
    /// ZENLAVO-sourced product attributes used by FoundInventory.
    /// </summary>
    public class ProductAttributes
    {
        /// <summary>
        /// Gets or sets the ZENLAVO fiber type enum ordinal.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("fiberType")]
        public int FiberType { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO color type enum ordinal.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorType")]
        public int ColorType { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO weight enum ordinal.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("weight")]
        public int Weight { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO pile height enum ordinal.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("pileHeight")]
        public int PileHeight { get; set; }
    }

    /// <summary>
    /// Response shape for the resolutions GET.
    /// </summary>
    public class ResolutionsResponse
    {
        /// <summary>
        /// Stocktake session identifier.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Resolutions list (empty if none).
        /// </summary>
        public List<ResolutionData> Resolutions { get; set; } = new();
    }

    /// <summary>
    /// Request body for the per-resolution update endpoint.
    /// </summary>
    public class UpdateResolutionRequest
    {
        /// <summary>
        /// What the operator chose.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("selectedResolution")]
        public string? SelectedResolution { get; set; }

        /// <summary>
        /// Resolution-type-specific configuration payload. Always emitted, also when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("resolutionConfig")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
        public ResolutionConfig? ResolutionConfig { get; set; }

        /// <summary>
        /// System comment shown in the detail drawer.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("systemComment")]
        public string? SystemComment { get; set; }
    }

    /// <summary>
    /// Request body for the per-resolution submit endpoint.
    /// </summary>
    public class ProcessResolutionRequest
    {
        /// <summary>
        /// Whether ZENLAVO should allow automatic roll-number assignment for this resolution.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("autoAssignRollNumber")]
        public bool AutoAssignRollNumber { get; set; }

        /// <summary>
        /// When <c>true</c>, asks the server to resubmit despite an unverified prior attempt.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("force")]
        public bool Force { get; set; }
    }

    /// <summary>
    /// Response returned by the per-resolution submit endpoint.
    /// </summary>
    public class ProcessResolutionResponse
    {
        /// <summary>
        /// Resulting status code or message.
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Description when applicable.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Reconciled item IDs when applicable.
        /// </summary>
        public List<string> ReconciledItemIds { get; set; } = new();

        /// <summary>
        /// Processed resolution when applicable.
        /// </summary>
        public ResolutionData? Resolution { get; set; }

        /// <summary>
        /// Processed paired resolution when applicable.
        /// </summary>
        public ResolutionData? PairedResolution { get; set; }

        /// <summary>
        /// Details of an unverified prior attempt, when the server reports one; the caller
        /// may authorize a resubmit via <see cref="ProcessResolutionRequest.Force"/>.
        /// </summary>
        public UnverifiedAttemptInfo? Unverified { get; set; }
    }

    /// <summary>
    /// Server-reported context about a prior attempt that did not land definitively.
    /// </summary>
    public class UnverifiedAttemptInfo
    {
        /// <summary>
        /// UTC timestamp of the prior attempt.
        /// </summary>
        public DateTime AttemptedAt { get; set; }

        /// <summary>
        /// Method captured on the prior payload.
        /// </summary>
        public string? Method { get; set; }
    }

    /// <summary>
    /// Result of a resolution submit request.
    /// </summary>
    public class ProcessResolutionResult
    {
        /// <summary>
        /// Whether the request succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Stable error code. Empty for the happy paths.
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Operator-facing error message. Empty for the happy paths.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Optional response payload.
        /// </summary>
        public ProcessResolutionResponse? Data { get; set; }
    }

    /// <summary>
    /// Result of a resolution update; payload is the updated resolution.
    /// </summary>
    public class UpdateResolutionResult
    {
        /// <summary>
        /// Whether the request succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error code; populated only on failure.
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Operator-facing error message.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Updated resolution payload.
        /// </summary>
        public ResolutionData? Data { get; set; }

        /// <summary>
        /// Raw HTTP status code from the server response.
        /// </summary>
        public int? StatusCode { get; set; }

        /// <summary>
        /// True when the request failed with HTTP 409 because a Purchase Order already exists.
        /// </summary>
        public bool HasPurchaseOrder => StatusCode == 409
            && string.Equals(ErrorCode, "RESOLUTION_HAS_PURCHASE_ORDER", StringComparison.Ordinal);

        /// <summary>
        /// True when the request failed with HTTP 409 because the resolution is currently being
        /// processed.
        /// </summary>
        public bool IsBeingProcessed => StatusCode == 409
            && string.Equals(ErrorCode, "RESOLUTION_BEING_PROCESSED", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cloud-reported ZENLAVO product metadata plus normalized configuration values.
    /// </summary>
    public class ZenlavoProductRecord
    {
        /// <summary>
        /// Gets or sets the ZENLAVO primary key.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("seqNum")]
        public int SeqNum { get; set; }

        /// <summary>
        /// Gets or sets the unit cost.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cost")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Gets or sets the load.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("load")]
        public decimal Load { get; set; }

        /// <summary>
        /// Gets or sets the load percent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("loadPercent")]
        public decimal LoadPercent { get; set; }

        /// <summary>
        /// Gets or sets the raw width.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rawWidth")]
        public decimal? RawWidth { get; set; }

        /// <summary>
        /// Gets or sets the raw length.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rawLength")]
        public decimal? RawLength { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO fiber type enum value.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("fiberType")]
        public int FiberType { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO color type enum value.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorType")]
        public int ColorType { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO carpet weight enum value.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("weight")]
        public int Weight { get; set; }

        /// <summary>
        /// Gets or sets the ZENLAVO pile height enum value.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("pileHeight")]
        public int PileHeight { get; set; }

        /// <summary>
        /// Gets or sets the product type.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("productType")]
        public string ProductType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private description.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateDescription")]
        public string PrivateDescription { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the public description.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("publicDescription")]
        public string PublicDescription { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private style name.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateStyleName")]
        public string PrivateStyleName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private style number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateStyleNumber")]
        public string PrivateStyleNumber { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private description number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateDescriptionNumber")]
        public string PrivateDescriptionNumber { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the supplier name.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("supplierName")]
        public string SupplierName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the supplier.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("supplier")]
        public string Supplier { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private supplier.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateSupplier")]
        public string PrivateSupplier { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the manufacturer name.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("manufacturerName")]
        public string ManufacturerName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the manufacturer.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the unit of measure.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("unitOfMeasure")]
        public string UnitOfMeasure { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("units")]
        public string Units { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("productCode")]
        public string ProductCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the collection.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("collection")]
        public string Collection { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private collection.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateCollection")]
        public string PrivateCollection { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the list of colors.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colors")]
        public List<ZenlavoProductColor> Colors { get; set; } = new();
    }

    /// <summary>
    /// Cloud-reported ZENLAVO color configuration values.
    /// </summary>
    public class ZenlavoProductColor
    {
        /// <summary>
        /// Gets or sets the color sequence number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("colorSeqNum")]
        public int SeqNum { get; set; }

        /// <summary>
        /// Gets or sets the private description.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateDescription")]
        public string PrivateDescription { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the public description.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("publicDescription")]
        public string PublicDescription { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the private description number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("privateDescriptionNumber")]
        public string PrivateDescriptionNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Request to push a single inventory location update to ZENLAVO.
    /// </summary>
    public class SetInventoryLocationRequest
    {
        /// <summary>
        /// ZENLAVO inventory seq num to update.
        /// </summary>
        public int SeqNum { get; set; }

        /// <summary>
        /// Product code for the update request.
        /// </summary>
        public string ProductCode { get; set; } = string.Empty;

        /// <summary>
        /// The location value to send to ZENLAVO.
        /// </summary>
        public string Location { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response from the push-locations-to-ZENLAVO endpoint.
    /// </summary>
    public class PushLocationsResponse
    {
        /// <summary>
        /// Number of items successfully pushed to ZENLAVO.
        /// </summary>
        public int UpdatedCount { get; set; }

        /// <summary>
        /// Items that failed to push, with error details.
        /// </summary>
        public List<PushLocationFailure> Failures { get; set; } = new();
    }

    /// <summary>
    /// A single location push failure.
    /// </summary>
    public class PushLocationFailure
    {
        /// <summary>
        /// The stocktake item ID that failed.
        /// </summary>
        public string ItemId { get; set; } = string.Empty;

        /// <summary>
        /// The product code.
        /// </summary>
        public string ProdCode { get; set; } = string.Empty;

        /// <summary>
        /// The roll item number.
        /// </summary>
        public string RollItemNum { get; set; } = string.Empty;

        /// <summary>
        /// Error description.
        /// </summary>
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response from the journal-closed-date endpoint.
    /// </summary>
    public class JournalClosedDateResponse
    {
        /// <summary>
        /// The journals are closed through this date, or <c>null</c> if no closure is set.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("closedThrough")]
        public DateOnly? ClosedThrough { get; set; }
    }
}
