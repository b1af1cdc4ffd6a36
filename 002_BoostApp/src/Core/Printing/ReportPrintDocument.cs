namespace Boost.App.Core.Printing;

/// <summary>Rows a table block can carry — a header group band, a normal data row, or the totals row.</summary>
public enum PrintRowKind
{
    /// <summary>
    /// Marks a group band, named by the row's Label rather than by its cells.
    /// </summary>
    Header,
    Data,
    /// <summary>
    /// At most one per table by intent; nothing in the record enforces this.
    /// </summary>
    Totals
}

/// <summary>Horizontal alignment of a table column, or a paragraph run.</summary>
public enum PrintAlignment
{
    Left,
    Center,
    Right
}

/// <summary>The typographic role of a paragraph — body copy or a smaller attribution line.</summary>
public enum PrintTextStyle
{
    /// <summary>
    /// Default style for a PrintParagraph when none is given.
    /// </summary>
    Body,
    Caption
}

/// <summary>
/// One column of a <see cref="PrintTable"/> block — its header text, how its cells align, and whether it may be
/// chunked. <see cref="KeepWhole"/> marks a column that must never be split.
/// </summary>
public sealed record PrintColumn(string Header, PrintAlignment Alignment = PrintAlignment.Left, bool KeepWhole = false);
