using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Boost.App.Core.Models;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Collects a complete found-product form for a resolved stocktake item and stages it as a
/// <see cref="FoundInventoryConfig"/>.
///
/// The fields change with the product type: a roll takes a width and dye lot, other products take item dimensions
/// and a run lot. <see cref="IsRollProduct"/> picks which block of fields the form shows; the shared description, cost
/// and location fields are always present.
/// </summary>
public sealed partial class ReceiveFormViewModel : AdjustmentDateFormBase
{
    private readonly ResolutionData _resolution;
    private readonly ZenlavoProductRecord _product;
    private readonly int? _colorSeqNum;

    public ReceiveFormViewModel(ResolutionData resolution, ZenlavoProductRecord product, ZenlavoProductColor? color, decimal? grossCost = null,
        ResolutionDefaults? defaults = null)
    {
        _resolution = resolution;
        _product = product;
        _colorSeqNum = color?.SeqNum;

        // Matched case-insensitively, so "roll" and "ROLL" both select the roll fields.
        IsRollProduct = product.ProductType.Equals("Roll", System.StringComparison.OrdinalIgnoreCase);

        Location = resolution.Location ?? "";
        ProductCode = product.ProductCode ?? "";
        // Each shared field prefers the first value and falls back to the named alternative, then
        // to an empty string, so none of these is ever null.
        Supplier = !string.IsNullOrEmpty(product.Supplier) ? product.Supplier : (product.SupplierName ?? "");
        PrivateSupplier = product.PrivateSupplier ?? "";
        Manufacturer = !string.IsNullOrEmpty(product.Manufacturer) ? product.Manufacturer : (product.ManufacturerName ?? "");
        Units = !string.IsNullOrEmpty(product.Units) ? product.Units : (product.UnitOfMeasure ?? "");

        // The colour's own description wins over the product's; a missing colour falls through to
        // the product.
        colorDescription = color?.PrivateDescription ?? product.PrivateDescription ?? "";
        colorNumber = color?.PrivateDescriptionNumber ?? product.PrivateDescriptionNumber ?? "";
        // A supplied cost takes precedence over the product cost. It is shown with four decimals,
        // so 12.5 becomes "12.5000".
        grossCostText = (grossCost ?? product.Cost).ToString("F4", CultureInfo.InvariantCulture);
        loadText = "0.0000";
        unitPriceText = "0.0000";
        quantityText = resolution.CountedQty.ToString("G", CultureInfo.InvariantCulture);
        // Without defaults, or when they give no date, the form opens on today.
        AdjustmentDate = defaults?.ResolveDate(System.DateTime.Today) ?? System.DateTime.Today;
        sidemark = resolution.Sidemark ?? "";
        comments = resolution.Comments ?? "";
        poNumber = resolution.PoNum ?? "";

        // Pre-fill the product fields with the counted description under each product type. The tool
        // stored the blind count's width and run lot or dye lot on the resolution.
        if (IsRollProduct)
        {
            styleName = product.PrivateStyleName ?? "";
            styleNumber = product.PrivateStyleNumber ?? "";
            // A width recorded by the count takes precedence over the product's own width.
            // Trailing zeros are dropped, so 12.5000 shows as "12.5".
            width = (resolution.RollWidth ?? product.RawWidth)?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
            dyeLot = resolution.RunLot ?? "";
            collection = product.Collection ?? "";
        }
        else
        {
            itemName = product.PrivateStyleName ?? "";
            itemNumber = product.PrivateStyleNumber ?? "";
            itemWidth = product.RawWidth?.ToString("G", CultureInfo.InvariantCulture) ?? "";
            itemLength = product.RawLength?.ToString("G", CultureInfo.InvariantCulture) ?? "";
            runLot = resolution.RunLot ?? "";
            collection = product.Collection ?? "";
            privateCollection = product.PrivateCollection ?? "";
        }

        // The stocktake tool recorded on the resolution whether the item was counted as a roll or a cut.
        // When it recorded neither, the form falls back on the product type.
        rollCutIsRoll = resolution.RollCut switch
        {
            "Roll" => true,
            "Cut" => false,
            _ => IsRollProduct,
        };

        // The null-forgiving reads of UnitConversion below depend on HasPackageQuantity being true
        // only when a conversion is present.
        HasPackageQuantity = UnitPackageMath.HasPackageQuantity(resolution.ProdCode, resolution.UnitConversion);
        PackageInfoText = HasPackageQuantity
            ? $"1 package holds {resolution.UnitConversion!.Value:#,##0.00##} {resolution.Unit}"
            : string.Empty;
        // Runs once here because the quantity is set through its field above, which does not raise
        // the change handler.
        RecalculatePackageDisplay();
    }

    // --- Product type and shared product description --------------------

    /// <summary>True when ZENLAVO tracks this product by roll width and dye lot; false when by item dimensions and run lot.</summary>
    public bool IsRollProduct { get; }
    public bool HasPackageQuantity { get; }
    public string PackageInfoText { get; }

    public string QuantityLockDescription => QuantityLocked
        ? "Quantity is locked to the counted amount. Select to allow a correction."
        : "Quantity is unlocked and can be corrected. Select to lock it again.";

    [RelayCommand]
    private void ToggleQuantityLock() => QuantityLocked = !QuantityLocked;

    /// <summary>
    /// The description text is computed, so its binding has to be refreshed by hand when the lock
    /// flips.
    /// </summary>
    partial void OnQuantityLockedChanged(bool value) => OnPropertyChanged(nameof(QuantityLockDescription));

    public string Location { get; }
    public string ProductCode { get; }
    public string Supplier { get; }
    public string PrivateSupplier { get; }
    public string Manufacturer { get; }
    public string Units { get; }

    // --- Stocktake resolution read-only ---------------------------------

    [ObservableProperty]
    private bool quantityLocked = true;

    /// <summary>
    /// True when the stock is received as a cut rather than a full roll. The inverse of <see cref="RollCutIsRoll"/>,
    /// so the two can be bound as a pair of radio buttons.
    /// </summary>
    public bool RollCutIsCut
    {
        // Setting this writes the inverse into RollCutIsRoll, so the two can never both be true.
        get => !RollCutIsRoll;
        set => RollCutIsRoll = !value;
    }

    [ObservableProperty]
    private List<StoreInfo> stores = [];

    [ObservableProperty]
    private StoreInfo? selectedStore;

    [ObservableProperty]
    private string colorDescription = "";

    [ObservableProperty]
    private string colorNumber = "";

    [ObservableProperty]
    private string grossCostText = "";

    [ObservableProperty]
    private string loadText = "";

    [ObservableProperty]
    private string unitPriceText = "";

    [ObservableProperty]
    private string quantityText = "";

    [ObservableProperty]
    private string packageQtyDisplay = "";

    [ObservableProperty]
    private string sidemark = "";

    [ObservableProperty]
    private string poNumber = "";

    [ObservableProperty]
    private string comments = "";

    [ObservableProperty]
    private string serialNumber = "";

    /// <summary>The session's stores, and the store this form opens on - the session's store when it covers one.</summary>
    public void SetStores(List<StoreInfo> availableStores, IReadOnlyList<int>? sessionStoreCodes = null)
    {
        // A session code list that matches none of the available stores falls back to the full
        // list, so the form never opens with no stores to choose from.
        var sessionMatches = sessionStoreCodes is { Count: > 0 }
            ? availableStores.Where(s => sessionStoreCodes.Contains(s.StoreCode)).ToList()
            : [];
        Stores = sessionMatches.Count > 0 ? sessionMatches : availableStores;
        // The first store in the chosen list becomes the default, or none when the list is empty.
        SelectedStore = Stores.Count > 0 ? Stores[0] : null;
    }

    /// <summary>
    /// Restores the form from a saved config. The store, quantity, costs, references and date always apply; the
    /// product description applies only when the saved config is for the same product type.
    /// </summary>
    public void ApplySaved(FoundInventoryConfig saved)
    {
        // A saved store that is not in the current list leaves the current selection unchanged.
        if (Stores.FirstOrDefault(s => s.StoreCode == saved.Store) is { } store)
            SelectedStore = store;
        QuantityText = saved.Quantity.ToString("G", CultureInfo.InvariantCulture);
        // The lock stays on only when the saved quantity still matches the counted amount. A
        // corrected quantity comes back unlocked so it stays visible and editable.
        QuantityLocked = saved.Quantity == _resolution.CountedQty;
        GrossCostText = saved.GrossCost.ToString("F4", CultureInfo.InvariantCulture);
        LoadText = saved.Load.ToString("F4", CultureInfo.InvariantCulture);
        UnitPriceText = saved.UnitPrice.ToString("F4", CultureInfo.InvariantCulture);
        // A null saved reference keeps the value pre-filled from the resolution rather than
        // blanking it.
        Sidemark = saved.Sidemark ?? Sidemark;
        PoNumber = saved.PoNumber ?? PoNumber;
        Comments = saved.Comments ?? Comments;
        SerialNumber = saved.SerialNumber ?? SerialNumber;
        if (ResolutionConfigBuilders.ParseStoredAdjustmentDate(saved.AdjustmentDate) is { } savedDate)
            AdjustmentDate = savedDate;
        // Description fields differ by product type. A config saved under the other type would
        // land in the wrong block of fields, so from here on only a matching type is restored.
        if (saved.IsRollProduct != IsRollProduct) return;
        ColorDescription = saved.ColorDescription ?? ColorDescription;
        ColorNumber = saved.ColorNumber ?? ColorNumber;
        Collection = saved.Collection ?? Collection;
        if (IsRollProduct)
        {
            StyleName = saved.StyleItem ?? StyleName;
            StyleNumber = saved.StyleNumber ?? StyleNumber;
            Width = saved.Width ?? Width;
            DyeLot = saved.DyeLot ?? DyeLot;
            ToxicityNumber = saved.ToxicityNumber ?? ToxicityNumber;
            // Any saved value other than "Roll" (in any case) restores as a cut. This runs only
            // for roll products; non-roll forms keep the value worked out from the resolution.
            RollCutIsRoll = string.Equals(saved.RollCut, "Roll", System.StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            ItemName = saved.StyleItem ?? ItemName;
            ItemNumber = saved.RollItemNumber ?? ItemNumber;
            ItemWidth = saved.ItemWidth ?? ItemWidth;
            ItemLength = saved.ItemLength ?? ItemLength;
            RunLot = saved.RunLot ?? RunLot;
            PrivateCollection = saved.PrivateCollection ?? PrivateCollection;
        }
    }

    partial void OnQuantityTextChanged(string value) => RecalculatePackageDisplay();

    private void RecalculatePackageDisplay()
    {
        if (!HasPackageQuantity)
        {
            PackageQtyDisplay = "";
            return;
        }

        // A quantity that does not parse shows no package count instead of a stale one.
        PackageQtyDisplay = TryParse(QuantityText, out var qty)
            ? UnitPackageMath.UnitsToPackages(qty, _resolution.UnitConversion!.Value).ToString("#,##0.00##")
            : "";
    }

    // --- Product-specific description -----------------------------------

    [ObservableProperty]
    private string width = "";

    [ObservableProperty]
    private string itemName = "";

    [ObservableProperty]
    private string itemNumber = "";

    [ObservableProperty]
    private string itemWidth = "";

    [ObservableProperty]
    private string itemLength = "";

    [ObservableProperty]
    private string dyeLot = "";

    [ObservableProperty]
    private string runLot = "";

    [ObservableProperty]
    private string toxicityNumber = "";

    [ObservableProperty]
    private string collection = "";

    [ObservableProperty]
    private string privateCollection = "";

    [ObservableProperty]
    private string styleName = "";

    [ObservableProperty]
    private string styleNumber = "";

    [ObservableProperty]
    private bool rollCutIsRoll;

    /// <summary>
    /// RollCutIsCut has no backing field, so its binding is refreshed whenever the stored flag
    /// changes.
    /// </summary>
    partial void OnRollCutIsRollChanged(bool value) => OnPropertyChanged(nameof(RollCutIsCut));

    // --- Validation ------------------------------------------------------

    /// <summary>
    /// The reason the form cannot be submitted, or null when it is ready. Each product type requires its own
    /// identification: a roll needs a style and width, other products need an item number and name.
    /// </summary>
    public string? Validate()
    {
        if (IsRollProduct)
        {
            if (string.IsNullOrWhiteSpace(StyleName))
                return "Enter the style name.";
            // Only digits and a decimal point are accepted here. A sign, a thousands separator or
            // a comma decimal such as "12,5" fails, and so does zero.
            if (!decimal.TryParse(Width.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var w) || w <= 0)
                return "Enter the roll width as a number greater than zero, using a decimal point.";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(ItemNumber))
                return "Enter the item number.";
            if (string.IsNullOrWhiteSpace(ItemName))
                return "Enter the item name.";
        }

        // Quantity accepts thousands separators and a sign, so "1,250.5" passes. A negative or
        // zero value is still rejected.
        if (!TryParse(QuantityText, out var quantity) || quantity <= 0)
            return "Enter a quantity greater than zero.";
        if (SelectedStore == null)
            return "Choose the store that will hold this inventory.";
        return ValidateDate();
    }

    /// <summary>Build the staging config from the form and the resolution being worked on.</summary>
    public FoundInventoryConfig BuildConfig()
    {
        // Validate must return null before this is called. The quantity below is parsed without a
        // fallback and relies on that check.
        if (AdjustmentDate is not { } adjustmentDate)
            throw new System.InvalidOperationException("The receive form has no adjustment date. Validate before building the config.");
        var config = new FoundInventoryConfig
        {
            Store = SelectedStore?.StoreCode ?? 0,

            // The product's identity comes from the item lookup, never the staging config - the config only holds
            // which variant of the product is being received.
            ProductCode = _product.ProductCode,
            InventoryType = _product.ProductType,
            IsRollProduct = IsRollProduct,
            RollItemNumber = IsRollProduct ? string.Empty : ItemNumber.Trim(),
            StyleItem = IsRollProduct ? StyleName.Trim() : ItemName.Trim(),
            StyleNumber = IsRollProduct ? StyleNumber.Trim() : string.Empty,
            ColorDescription = ColorDescription.Trim(),
            ColorNumber = ColorNumber.Trim(),
            Manufacturer = Manufacturer.Trim(),
            Supplier = Supplier.Trim(),
            PrivateSupplier = PrivateSupplier.Trim(),
            Width = IsRollProduct ? Width.Trim() : string.Empty,
            ItemWidth = IsRollProduct ? string.Empty : ItemWidth.Trim(),
            ItemLength = IsRollProduct ? string.Empty : ItemLength.Trim(),
            Units = Units.Trim(),
            DyeLot = IsRollProduct ? DyeLot.Trim() : string.Empty,
            RunLot = IsRollProduct ? string.Empty : RunLot.Trim(),
            ToxicityNumber = IsRollProduct ? ToxicityNumber.Trim() : string.Empty,
            Collection = Collection.Trim(),
            PrivateCollection = IsRollProduct ? string.Empty : PrivateCollection.Trim(),
            Sidemark = Sidemark.Trim(),
            PoNumber = PoNumber.Trim(),
            Comments = Comments.Trim(),
            SerialNumber = SerialNumber.Trim(),

            // Roll when received whole, Cut when cut from a roll. The two are mutually exclusive radio buttons.
            RollCut = RollCutIsRoll ? "Roll" : "Cut",
            Quantity = decimal.Parse(QuantityText, NumberStyles.Number, CultureInfo.InvariantCulture),
            GrossCost = ParseOrZero(GrossCostText),
            Load = ParseOrZero(LoadText),
            UnitPrice = ParseOrZero(UnitPriceText),
            Location = Location.Trim(),
            AdjustmentDate = ResolutionConfigBuilders.FormatAdjustmentDate(adjustmentDate),

        };
        // A sequence number of zero or less is stored as null rather than as a number.
        config.PriceListSeqNum = _product.SeqNum > 0 ? _product.SeqNum : null;
        // Only a positive colour sequence number is kept. A missing colour or a value of zero or
        // less becomes null.
        config.ColorSeqNum = _colorSeqNum is > 0 ? _colorSeqNum : null;
        config.ProductAttributes = new ProductAttributes
        {
            FiberType = _product.FiberType,
            ColorType = _product.ColorType,
            Weight = _product.Weight,
            PileHeight = _product.PileHeight,
        };
        return config;
    }

    private static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Blank or unreadable cost fields are sent as 0 rather than blocking the build.
    /// </summary>
    private static decimal ParseOrZero(string text) => TryParse(text, out var value) ? value : 0m;
}
