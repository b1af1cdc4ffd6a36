namespace Boost.App.Reports.EnterpriseManager;

/*
 * Groups the Task Scheduler/Enterprise Manager report on the user's role module.
 * RoleName is a display string, not a role id, so the module has to be read out
 * of the text itself before the two reports can be split along that boundary.
 */

/// <summary>
/// Derives the module a report is filed under from its users' roles.
/// </summary>
public static class EmRoleModule
{
    /// <summary>Shortest and longest length a module code can have.</summary>
    private const int MinCodeLength = 2;
    /// <summary>
    /// Two to six characters: "DM" and "FINANC" qualify, a lone "D" or a seven-letter word does
    /// not.
    /// </summary>
    private const int MaxCodeLength = 6;

    /// <summary>
    /// What a report is filed under when none of its users carries a module in
    /// their role: a system report, a test job, or members missing their role.
    /// It is an ordinary report row rather than a special case, so it sorts with
    /// the others and can be aggregated, browsed and cleaned up like any other.
    /// </summary>
    public const string None = "(None)";

    /// <summary>
    /// The module a role begins with, or <see cref="None"/> when it does not
    /// begin with one. The comparison is ordinal and case sensitive on purpose:
    /// module codes are upper case, and treating "Dm Admin" as the module "DM"
    /// would file reports under modules that do not exist.
    /// </summary>
    public static string Extract(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return None;
        }

        // Split with no arguments breaks on any whitespace; after Trim the first piece is never
        // empty, so "HR  Admin" yields "HR".
        var first = role.Trim().Split()[0];
        // Only the first word counts; a code later in the role, as in "Admin HR", leaves the
        // report under None.
        return IsModuleCode(first) ? first : None;
    }

    private static bool IsModuleCode(string token)
    {
        if (token.Length is < MinCodeLength or > MaxCodeLength)
        {
            return false;
        }

        /*
         * A lone digit or symbol is not a module either, so the whole token has
         * to be upper case letters rather than merely starting with one; "3M"
         * must not be filed as a module.
         */
        foreach (var character in token)
        {
            // IsAsciiLetterUpper rejects digits, symbols, lower case and non-ASCII capitals, so
            // "Hr" and "ÉT" are not modules.
            if (!char.IsAsciiLetterUpper(character))
            {
                return false;
            }
        }
        return true;
    }
}
