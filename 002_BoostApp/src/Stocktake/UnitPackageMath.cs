namespace Boost.App.Stocktake;

/// <summary>
/// Pure helpers for converting between loose units (or provider pieces) and
/// package counts. Used by the stocktake UI/ViewModels to maintain three
/// synchronized views of the same quantity: packages (rolls), loose counted
/// pieces, and total units.
/// </summary>
public static class UnitPackageMath
{
    /// <summary>
    /// Whether the converter has a usable unit-per-package conversion. Product
    /// codes 01 and 02 are measured in units and have no packages, so they do
    /// not qualify. Otherwise requires a strictly positive conversion that
    /// isn't 1 (which would render fake package columns).
    /// </summary>
    public static bool HasPackageQuantity(string prodCode, decimal? unitConversion)
    {
        if (prodCode is "01" or "02")
        {
            return false;
        }

        // The pattern rejects null, zero, negatives and exactly 1; for example, 12.5 passes, while
        // 1 and -3 do not.
        return unitConversion is > 0 and not 1;
    }

    /// <summary>
    /// Convert a total unit quantity into package count, rounded to 4 decimal
    /// places. Caller should ensure the conversion is non-null and > 0 (see
    /// <see cref="HasPackageQuantity"/>).
    /// </summary>
    public static decimal UnitsToPackages(decimal units, decimal unitConversion)
        => Math.Round(units / unitConversion, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Convert a package count into total units, rounded to 4 decimal places.
    /// </summary>
    public static decimal PackagesToUnits(decimal packages, decimal unitConversion)
        => Math.Round(packages * unitConversion, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Convert (packages, loose pieces) into total units, given the conversion
    /// and the item's default pieces-per-package value.
    ///
    /// Loose pieces are scaled by unitConversion/piecesPerPackage so the operator
    /// can count a fractional package by way of pieces (e.g. a 3/4-used roll
    /// counted 3 of 4 pieces with 4 per package). Result rounded to 4 dp.
    /// </summary>
    public static decimal PiecesToUnits(
        decimal packages,
        int loosePieces,
        decimal unitConversion,
        int piecesPerPackage)
    {
        // Guards the division below; zero or negative pieces per package throws instead of
        // dividing by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(piecesPerPackage, 1);
        // Example: conversion 20, 2 packages, 3 loose pieces, 4 per package gives 20 × (2×4+3) / 4
        // = 55 units.
        return Math.Round(
            unitConversion * (packages * piecesPerPackage + loosePieces) / piecesPerPackage,
            4,
            MidpointRounding.AwayFromZero);
    }
}
