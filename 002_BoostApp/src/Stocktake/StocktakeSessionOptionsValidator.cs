namespace Boost.App.Stocktake;

public class StocktakeSessionOptions
{
    public bool LocationEnforcement { get; init; }
    public bool AssignLocations { get; init; }
    public decimal RollTolerance { get; init; }
    public decimal ItemTolerance { get; init; }
    public bool VerifyEmptyLocations { get; init; }
    public List<string>? ScopeLocations { get; init; }
}

/// <summary>
/// Cross-field rules for a stocktake session's option selections, kept here rather than in the
/// dialog's ViewModel so they can be unit-tested on their own.
/// </summary>
public static class StocktakeSessionOptionsValidator
{
    /// <param name="options">The options the admin is about to start the session with.</param>
    /// <param name="hasLocationsFilter">The session is filtered to specific locations.</param>
    /// <param name="hasProductTypesFilter">The session excludes one or more product types.</param>
    /// <param name="masterListLocations">Every location on the master list; empty when none is set up.</param>
    /// <returns>
    /// One message per problem found, in display order. Empty when the selection is usable.
    /// Kept as messages rather than thrown away so the dialog can show them all at once.
    /// </returns>
    public static IReadOnlyList<string> Validate(
        StocktakeSessionOptions options,
        bool hasLocationsFilter,
        bool hasProductTypesFilter,
        IReadOnlyCollection<string> masterListLocations)
    {
        var problems = new List<string>();

        // Tolerances are percentages; a negative one has no meaning.
        if (options.RollTolerance < 0m)
            problems.Add("Roll tolerance must be zero or greater.");
        if (options.ItemTolerance < 0m)
            problems.Add("Item tolerance must be zero or greater.");

        // Filtering by location into an unenforced session would start a count that can't actually
        // happen where the filter says it can, so it's refused rather than silently ignored.
        if (hasLocationsFilter && !options.LocationEnforcement)
            problems.Add("A location filter requires Count by Location to be selected.");

        // All prerequisite problems are collected together, so an admin may see several at once.
        if (options.VerifyEmptyLocations)
        {
            if (!options.LocationEnforcement)
                problems.Add("Empty location verification requires Count by Location to be selected.");
            if (masterListLocations.Count == 0)
                problems.Add("Empty location verification requires a master location list.");
            // Verification walks the whole master location list, so a product type filter has no
            // sensible meaning and no defined behaviour — refuse it rather than do something quiet.
            if (hasProductTypesFilter)
                problems.Add("Empty location verification cannot be combined with a product code filter.");

            var scope = options.ScopeLocations;
            if (scope is { Count: > 0 })
            {
                // Case-insensitive, so a scope entry of "aisle 1" matches "Aisle 1" on the master
                // list.
                var known = new HashSet<string>(masterListLocations, StringComparer.OrdinalIgnoreCase);
                var unknown = scope.Where(l => !known.Contains(l)).ToList();
                // A scope entry not on the master list can never match anything, so flag it now
                // rather than report every expected location there as missing later.
                if (unknown.Count > 0)
                    problems.Add(
                        "These verification scope locations are not on the master location list: " +
                        string.Join(", ", unknown));
            }
        }

        return problems;
    }

    /// <summary>
    /// Works out which options the admin is actually allowed to choose, and why not when one is
    /// locked, so the dialog can disable a checkbox and say what has to change.
    /// </summary>
    /// <remarks>
    /// These are not today's selections — a restriction stays in place while its prerequisite is
    /// off, and says what turning that prerequisite on would unlock.
    /// </remarks>
    /// <param name="hasMasterList">A master location list is set up.</param>
    /// <param name="enforcementOn">Count by Location is currently selected.</param>
    /// <param name="hasProductTypesFilter">The session excludes one or more product types.</param>
    public static SessionOptionRestrictions DescribeRestrictions(
        bool hasMasterList,
        bool enforcementOn,
        bool hasProductTypesFilter)
    {
        // Without a master list there is nothing to count against, so both options are unavailable
        // no matter where the rest of the selection stands — and staying locked is the point, since
        // the list is managed in Settings and not something this dialog can set up.
        if (!hasMasterList)
            return new SessionOptionRestrictions
            {
                EnforcementAvailable = false,
                EnforcementUnavailableReason =
                    "Count by Location isn't available because no master location list is set up. " +
                    "The master location list is managed in Settings.",
                VerifyEmptyAvailable = false,
                VerifyEmptyUnavailableReason = "Verifying empty locations requires a master location list.",
            };

        // Checked in order: master list, then enforcement, then the product filter. Only the first
        // blocking reason is reported.
        if (!enforcementOn)
            return new SessionOptionRestrictions
            {
                EnforcementAvailable = true,
                VerifyEmptyAvailable = false,
                VerifyEmptyUnavailableReason = "Verifying empty locations requires Count by Location to be selected.",
            };

        // Mirrors the Validate rule that refuses empty-location verification together with a
        // product type filter.
        if (hasProductTypesFilter)
            return new SessionOptionRestrictions
            {
                EnforcementAvailable = true,
                VerifyEmptyAvailable = false,
                VerifyEmptyUnavailableReason =
                    "Verifying empty locations isn't available while some product types are excluded. " +
                    "Include all product types to turn this on.",
            };

        return new SessionOptionRestrictions { EnforcementAvailable = true, VerifyEmptyAvailable = true };
    }
}

/// <summary>
/// Which of the two location-related session options the admin may choose right now, and why
/// not when one is locked. See <see cref="StocktakeSessionOptionsValidator.DescribeRestrictions"/>.
/// </summary>
public sealed class SessionOptionRestrictions
{
    public bool EnforcementAvailable { get; init; }

    public string? EnforcementUnavailableReason { get; init; }

    public bool VerifyEmptyAvailable { get; init; }

    public string? VerifyEmptyUnavailableReason { get; init; }
}
