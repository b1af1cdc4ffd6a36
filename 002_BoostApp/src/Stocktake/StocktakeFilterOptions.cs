/*
 * Holds the selectable location, product code and store lists offered by the stocktake filter.
 */
using Boost.App.UI.Controls;

namespace Boost.App.Stocktake;

public class StocktakeFilterOptions
{
    public List<SelectableFilterItem> Locations { get; set; } = new();
    public List<SelectableFilterItem> ProductCodes { get; set; } = new();
    public List<SelectableFilterItem> Stores { get; set; } = new();
}
