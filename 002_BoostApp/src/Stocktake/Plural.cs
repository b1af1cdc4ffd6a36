namespace Boost.App.Stocktake;

/// <summary>
/// Selects the singular or plural form of a count and reads the count
/// alongside it, so any value of one puts out "1 item remaining" rather than
/// "1 items remaining". A plural that isn't singular with 's' on the end is
/// passed in; "are" is the one this page needs.
/// </summary>
public static class Plural
{
    public static string Count(int count, string singular, string? plural = null)
    {
        // Only exactly 1 is singular, so 0 reads "0 items" and -1 reads "-1 items".
        var word = count == 1 ? singular : plural ?? singular + "s";
        return $"{count:N0} {word}";
    }

    public static string Verb(int count, string singular, string plural)
        => count == 1 ? singular : plural;
}
