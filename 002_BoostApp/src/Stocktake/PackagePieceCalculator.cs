using System.Globalization;

namespace Boost.App.Stocktake;

/// <summary>
/// Works out how many pieces are in one package, from the pack dimensions,
/// for the two exception lines that ask the caller to count pieces.
/// </summary>
/// <remarks>
/// <para>The dimensions in ZENLAVO are normally centimetres and the package size is
/// in square metres, so the pieces per package is the package size divided by
/// the area of one piece. A result within <see cref="Tolerance"/> of a whole
/// number between 1 and the maximum is offered as the count; anything else gets
/// no figure and the reason is returned instead.</para>
/// <para>When both dimensions are below 3 they are read as metres instead,
/// since centimetres that small are not a real piece size, and the note says so
/// with the dimensions restated in centimetres.</para>
/// </remarks>
public static class PackagePieceCalculator
{
    /// <summary>A difference of more than this, beyond float arithmetic, is a real difference.</summary>
    private static readonly decimal Tolerance = 0.1m;

    /// <summary>Dimensions both below this are read as metres rather than centimetres.</summary>
    private static readonly decimal MeterThreshold = 3m;

    /// <summary>A piece count beyond this is not read as something to count.</summary>
    private const int MaxPieces = 500;

    public const string MissingDimensions = nameof(MissingDimensions);
    public const string Meters = nameof(Meters);
    public const string NotWhole = nameof(NotWhole);

    /// <summary>
    /// True for the fabric units, the only ones the pieces calculation reads.
    /// Shared with the import's ProdCode flag so the two mean the same units.
    /// </summary>
    public static bool IsAreaUnit(string? unit)
    {
        var normalized = unit?.Trim().ToUpperInvariant();
        return normalized is "M2" or "SM" or "SQM";
    }

    /// <summary>
    /// The whole number of pieces in one package, or a reason it couldn't be.
    /// Nothing is returned for a rolled product, a unit that is not an area, or
    /// a buy conversion that is missing or not above one.
    /// </summary>
    public static PackagePieceResult Calculate(string? width, string? length, string? unit, string? prodCode, decimal? buyConversion)
    {
        // ProdCode "01" and "02" mark rolled product, which has no pieces per package to work out.
        var rolled = prodCode is "01" or "02";
        if (rolled || !IsAreaUnit(unit) || buyConversion is null || buyConversion <= 1m)
        {
            return PackagePieceResult.None;
        }

        // Missing text, text that doesn't parse, and zero or negative values all count as missing
        // dimensions. Only a plain decimal point is allowed, so a sign or thousands separator
        // fails to parse.
        if (!TryParse(width, out var widthValue) || !TryParse(length, out var lengthValue))
        {
            return new PackagePieceResult(null, MissingDimensions, null);
        }

        try
        {
            var conversion = buyConversion.Value;
            // Example: 2 x 0.5 is read as metres, giving 1 m². 60 x 60 is read as centimetres,
            // giving 3600 / 10000 = 0.36 m².
            var metres = widthValue < MeterThreshold && lengthValue < MeterThreshold;
            var size = metres ? widthValue * lengthValue : widthValue * lengthValue / 10000m;
            // Tiny values can multiply out to zero in decimal, which would divide by zero below.
            if (size <= 0m)
            {
                return new PackagePieceResult(null, MissingDimensions, null);
            }

            // Example: a 2.16 package of 60 x 60 cm pieces is 2.16 / 0.36 = 6 pieces. A result of
            // 5.95 rounds to 6, within 0.1, and still matches.
            var pieces = conversion / size;
            var whole = Math.Round(pieces, MidpointRounding.AwayFromZero);
            var isMatch = Math.Abs(pieces - whole) <= Tolerance && whole >= 1m && whole <= MaxPieces;
            var dimensions = $"ZENLAVO dimensions {Text(widthValue)} x {Text(lengthValue)}";
            var package = $"{Text(conversion)} {unit!.Trim()} package";

            if (metres)
            {
                var asCm = $"Read as {Text(widthValue * 100)} x {Text(lengthValue * 100)} cm";
                return isMatch
                    ? new PackagePieceResult((int)whole, Meters, $"{dimensions} look like meters, not cm. {asCm}: {(int)whole} pieces per package.")
                    : new PackagePieceResult(null, NotWhole, $"{dimensions} look like meters, not cm. {asCm} they give {Pieces(pieces)} pieces per {package}, {Reason(pieces, whole)}.");
            }

            return isMatch
                ? new PackagePieceResult((int)whole, null, null)
                : new PackagePieceResult(null, NotWhole, $"{dimensions} cm give {Pieces(pieces)} pieces per {package}, {Reason(pieces, whole)}.");
        }
        catch (OverflowException)
        {
            return new PackagePieceResult(null, MissingDimensions, null);
        }
    }

    /// <summary>
    /// Why a figure isn't a usable piece count: it is not close enough to a
    /// whole number, it is above the maximum, or it is below one.
    /// </summary>
    private static string Reason(decimal pieces, decimal whole)
    {
        // Closeness to a whole number is checked first, so a value that is both fractional and out
        // of range is reported as "not a whole number".
        if (Math.Abs(pieces - whole) > Tolerance)
        {
            return "not a whole number";
        }

        return whole > MaxPieces ? $"more than {MaxPieces}" : "fewer than 1";
    }

    private static bool TryParse(string? text, out decimal value)
        => decimal.TryParse((text ?? "").Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value > 0;

    private static string Text(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static string Pieces(decimal value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// The pieces in one package, how the dimensions were read, and a note for the
/// caller. <see cref="PackagePieceResult.None"/> for anything with nothing to say.
/// </summary>
public sealed record PackagePieceResult(int? Pieces, string? Check, string? Note)
{
    public static readonly PackagePieceResult None = new(null, null, null);
}
