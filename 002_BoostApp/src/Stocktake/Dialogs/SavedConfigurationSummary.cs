using System;
using System.Collections.Generic;
using System.Globalization;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// One displayed row: a label and the value stored against it.
/// </summary>
/// <param name="Label">The label shown beside the value.</param>
/// <param name="Value">The stored value itself, already trimmed.</param>
public sealed record SavedConfigurationLine(string Label, string Value);

/// <summary>
/// Restates an already-saved identified-inventory configuration, so a resolution reopened in a later session can
/// show what is stored before anything is edited.
/// </summary>
/// <remarks>
/// Only the stored values are restated; no arithmetic is repeated from them.
/// </remarks>
public static class SavedConfigurationSummary
{
    /// <summary>
    /// The stored values in order, each already trimmed and each carrying its label.
    /// Empty values are left out rather than shown as a row with nothing beside it.
    /// </summary>
    /// <remarks>
    /// Falls back to the store number when no label is known for the store, so a reopened resolution always lists
    /// where the inventory was intended to go.
    /// </remarks>
    public static List<SavedConfigurationLine> Describe(
        FoundInventoryConfig config,
        IReadOnlyDictionary<int, string>? storeLabels = null)
    {
        List<SavedConfigurationLine> lines = new();

        // The label is taken as found in the dictionary, but AddLine drops the Store row if that
        // label is blank.
        string store = storeLabels is not null && storeLabels.TryGetValue(config.Store, out var label)
            ? label
            : config.Store.ToString(CultureInfo.InvariantCulture);
        AddLine(lines, "Store", store);
        AddLine(lines, "Product code", config.ProductCode);

        // Roll products and other items store the same name in StyleItem but label it differently;
        // the number comes from a different field for each.
        if (config.IsRollProduct)
        {
            AddLine(lines, "Style", config.StyleItem);
            AddLine(lines, "Style number", config.StyleNumber);
        }
        else
        {
            AddLine(lines, "Item name", config.StyleItem);
            AddLine(lines, "Item number", config.RollItemNumber);
        }

        // Without a color number the description is shown alone; with one, e.g. "Grey" and "12",
        // the row reads "Grey (12)".
        string? colorLabel = string.IsNullOrWhiteSpace(config.ColorNumber)
            ? config.ColorDescription
            : $"{config.ColorDescription?.Trim()} ({config.ColorNumber!.Trim()})";
        AddLine(lines, "Color", colorLabel);

        if (config.IsRollProduct)
        {
            AddLine(lines, "Width", config.Width);
            AddLine(lines, "Roll or cut", config.RollCut);
            AddLine(lines, "Dye lot", config.DyeLot);
        }
        else
        {
            AddLine(lines, "Width", config.ItemWidth);
            AddLine(lines, "Length", config.ItemLength);
            AddLine(lines, "Run/lot", config.RunLot);
        }

        // When Units is empty the trailing space is trimmed, so a quantity of 5 shows as "5"; the
        // row is always shown because the number is never empty.
        AddLine(lines, "Quantity", $"{config.Quantity.ToString("G", CultureInfo.InvariantCulture)} {config.Units}".Trim());
        // Cost figures always show four decimal places, e.g. 12.5 becomes "12.5000", and always
        // appear, including as "0.0000".
        AddLine(lines, "Gross cost", config.GrossCost.ToString("F4", CultureInfo.InvariantCulture));
        AddLine(lines, "Load", config.Load.ToString("F4", CultureInfo.InvariantCulture));
        AddLine(lines, "Unit price", config.UnitPrice.ToString("F4", CultureInfo.InvariantCulture));
        AddLine(lines, "Location", config.Location);
        AddLine(
            lines,
            "Adjustment date",
            ResolutionConfigBuilders.ParseStoredAdjustmentDate(config.AdjustmentDate) is { } adjustmentDate
                ? adjustmentDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                : config.AdjustmentDate);
        AddLine(lines, "Sidemark", config.Sidemark);
        AddLine(lines, "Serial number", config.SerialNumber);
        AddLine(lines, "Comments", config.Comments);

        return lines;
    }

    /// <summary>
    /// Adds a line only when there is something to show, trimming the stored value.
    /// </summary>
    private static void AddLine(List<SavedConfigurationLine> lines, string label, string? value)
    {
        // Null, empty and whitespace-only values all leave the row out.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        lines.Add(new SavedConfigurationLine(label, value.Trim()));
    }
}
