/*
 * Declares the Meibr versions, sections and cell formats. Sections carry explicit values 1 to 6,
 * so reordering their members keeps those numbers.
 */
namespace Boost.App.Reports.MonthEndInventoryBalance;

public enum MeibrVersion
{
    Boost,
    Zenlavo
}

public enum MeibrSection
{
    RollInventory      = 1,
    ItemInventory      = 2,
    CutDelivered       = 3,
    RollUncosted       = 4,
    ItemUncosted       = 5,
    PartialBilled      = 6
}

public enum MeibrFormat
{
    Text,
    Date,
    Number2,
    Currency2,
    Currency3,
    LineNumber4
}
