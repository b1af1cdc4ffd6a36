using System;
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Reports.EnterpriseManager;

/*
 * Blank filtering for the grouped user directory.
 * The grouped screen filters by the four MAINTAINED attribute columns, not by
 * every column the row can carry, which is why the selectable column list below
 * is that maintained subset.
 */

/// <summary>
/// Decides which user directory rows show, based on the columns currently missing
/// from them.
/// </summary>
public static class EmBlankFilter
{
    /// <summary>
    /// The columns a blank filter can be driven by: exactly the maintained
    /// attributes are filterable, which means filtering understands the same
    /// column set that editing does.
    /// </summary>
    public static readonly string[] MaintainedColumns =
    [
        "Name",
        "BRARELIOJobTitle",
        "ZENLAVOTitle",
        "CostCentre"
    ];

    /// <summary>
    /// Whether a row is included. <paramref name="anyMissing"/> is the drop down
    /// "A Blank in any column" choice; otherwise a row shows when any of the
    /// named columns is blank. The comparison treats an absent attribute the
    /// same as an empty one.
    /// </summary>
    public static bool Matches(EmUserDirectoryEditItem item, bool anyMissing,
        IReadOnlyCollection<string> blankColumns)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(blankColumns);

        // With no filter chosen every row shows.
        if (!anyMissing && blankColumns.Count == 0)
        {
            return true;
        }

        // The any-missing choice looks only at the maintained columns, so a blank Notes never
        // shows a row by itself.
        if (anyMissing && MaintainedColumns.Any(column => IsBlank(ValueOf(item, column))))
        {
            return true;
        }
        // Named columns are OR-ed: one blank among them is enough. A name outside ValueOf's cases
        // throws rather than being ignored.
        return blankColumns.Any(column => IsBlank(ValueOf(item, column)));
    }

    /// <summary>
    /// Notes can be read here although it is not in MaintainedColumns, so it can still be passed as
    /// a named column.
    /// </summary>
    public static string ValueOf(EmUserDirectoryEditItem item, string column) => column switch
    {
        "Name" => item.Name,
        "BRARELIOJobTitle" => item.BRARELIOJobTitle,
        "ZENLAVOTitle" => item.ZENLAVOTitle,
        "CostCentre" => item.CostCentre,
        "Notes" => item.Notes,
        _ => throw new ArgumentOutOfRangeException(nameof(column), column, "Not a maintained attribute column.")
    };

    /// <summary>
    /// Null, empty and whitespace-only all count as blank, so a cell holding spaces is treated as
    /// missing.
    /// </summary>
    private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);
}
