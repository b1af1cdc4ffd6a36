namespace Boost.App.Core.Printing;

/// <summary>
/// Kinds of item placed on a paged report; footnotes follow the page on which their row lands.
/// </summary>
public enum PageItemKind
{
    /// <summary>Criteria box: Date range / Sort by / Filter rows.</summary>
    Parameters,
    /// <summary>Large table title (e.g. "Sales Performance by Product").</summary>
    TableTitle,
    /// <summary>Column header row.</summary>
    ColumnHeadings,
    /// <summary>A single data row.</summary>
    Row,
    /// <summary>Superscript-numbered note shown immediately below a row on the
    /// page where that row was paginated.</summary>
    Footnote,
    /// <summary>A paragraph of note text shown below all criteria and table rows.</summary>
    Paragraph
}

/// <summary>
/// Row roles in a printed table; Note rows stay with their host row when pages break.
/// </summary>
public enum PrintRowKind
{
    Detail,
    GroupHeader,
    Subtotal,
    GrandTotal,
    /// <summary>Paragraph rendered as a row (stays with its host row).</summary>
    Note
}

/// <summary>
/// Text styles available to printed content.
/// </summary>
public enum PrintTextStyle
{
    Heading,
    Body,
    Small,
    Warning
}

/// <summary>
/// Horizontal alignment of printed cell text.
/// </summary>
public enum PrintAlignment
{
    Left,
    Right,
    Center
}
