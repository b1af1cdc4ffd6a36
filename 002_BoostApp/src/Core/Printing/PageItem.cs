namespace Boost.App.Core.Printing;

/// <summary>
/// Which kind of printable item occupies one slot on a preview page: a block of narrative
/// (<see cref="Paragraph"/>), a repeated band heading (<see cref="GroupBand"/>), one fixed-height data row
/// (<see cref="DataRow"/>), a group's column-total row (<see cref="Subtotal"/>), or the report grand total
/// (<see cref="GrandTotal"/>).
/// </summary>
public enum PageItemKind
{
    /// <summary>
    /// Only a paragraph item can carry Continued as true, when its text runs past a page boundary.
    /// </summary>
    Paragraph,
    GroupBand,
    /// <summary>
    /// Index counts rows within the source table block, not positions on the page.
    /// </summary>
    DataRow,
    Subtotal,
    /// <summary>
    /// Totals row closing the whole report, as opposed to a group's Subtotal.
    /// </summary>
    GrandTotal
}

/// <summary>
/// One printable item as it landed on a preview sheet — which <see cref="Kind"/> it is, which
/// <see cref="ReportPrintDocument.Blocks"/> block it came from and its <see cref="Index"/> within that block, and
/// whether it is the continuation of a paragraph split across a page boundary (<see cref="Continued"/>).
/// </summary>
public sealed record PageItem(PageItemKind Kind, int BlockIndex, int Index, bool Continued);
