namespace Boost.App.Core.Models;

/// <summary>
/// An item that carries a note to be printed with it.
/// </summary>
public interface IPrintableNote
{
    /// <summary>
    /// Text printed together with the item that carries it.
    /// </summary>
    string PrintNote { get; }
}

/// <summary>
/// Page orientation used when printing.
/// </summary>
public enum PrintOrientation
{
    Landscape,
    Portrait
}

/// <summary>
/// Paper sizes offered for printing.
/// </summary>
public enum PrintPaperSize
{
    Letter,
    Legal,
    A4,
    A3
}
