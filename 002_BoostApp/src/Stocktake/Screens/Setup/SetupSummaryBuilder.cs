/*
 * Turns the counts and choices in SetupSummaryInput into an ordered list of plain sentences. Build
 * reads the input once and appends lines in a fixed order: intro, location rule, counter
 * assignment, tolerances, empty-location check and exclusions, where the third, fifth and sixth
 * appear only when their setting calls for them.
 */
using System.Collections.Generic;

namespace Boost.App.Stocktake.Screens.Setup;

/// <summary>
/// The inputs behind the Start step's summary.
/// </summary>
public sealed class SetupSummaryInput
{
    public string SessionName { get; init; } = string.Empty;

    public int IncludedItemCount { get; init; }

    public int ExcludedItemCount { get; init; }

    public bool StoresAreSeparatePremises { get; init; }

    public int SelectedStoreCount { get; init; }

    public bool LocationEnforcement { get; init; }

    public int SelectedLocationCount { get; init; }

    public bool AssignLocations { get; init; }

    public decimal RollTolerance { get; init; }

    public decimal ItemTolerance { get; init; }

    public bool VerifyEmptyLocations { get; init; }

    public int ScopeLocationCount { get; init; }
}

/// <summary>
/// Renders the outcome of setup as plain bullet lines.
/// </summary>
public static class SetupSummaryBuilder
{
    /// <summary>
    /// The list always holds between three and six lines, since the intro, location and tolerance
    /// lines are unconditional.
    /// </summary>
    public static List<string> Build(SetupSummaryInput input)
    {
        var lines = new List<string>();

        var items = Plural.Count(input.IncludedItemCount, "item");
        // SelectedStoreCount is read only when stores are separate premises; otherwise the intro
        // names the item count alone.
        var intro = input.StoresAreSeparatePremises
            ? $"{input.SessionName} will count {items} across {Plural.Count(input.SelectedStoreCount, "store")}."
            : input.SessionName + " will count " + items + ".";
        lines.Add(intro);

        lines.Add(input.LocationEnforcement
            ? "Counting is by location across " + Plural.Count(input.SelectedLocationCount, "ZENLAVO location")
              + ", and all inventory must be in a location on your master location list."
            : "Inventory locations are ignored; counters can choose any available inventory to count.");

        if (input.AssignLocations)
            lines.Add("Locations will be assigned to specific counters.");

        // The "0.####" format drops trailing zeros and keeps at most four decimals, so 0.5m prints
        // "0.5" and 2m prints "2".
        lines.Add($"Counts within {input.RollTolerance:0.####} (rolls) or {input.ItemTolerance:0.####} "
                  + "(other items) of the expected quantity are treated as matching.");

        // A ScopeLocationCount of zero picks the whole-master-list wording; any positive count
        // picks the limited wording.
        if (input.VerifyEmptyLocations)
            lines.Add(input.ScopeLocationCount > 0
                ? "Empty-location verification is limited to " + Plural.Count(input.ScopeLocationCount, "selected location") + "."
                : "Counters will verify that every empty location on the master list is truly empty.");

        // Only a positive count adds this line, so zero adds nothing.
        if (input.ExcludedItemCount > 0)
            lines.Add(Plural.Count(input.ExcludedItemCount, "item") + " will be left out (uncosted, at invalid locations, or excluded by you).");

        return lines;
    }
}
