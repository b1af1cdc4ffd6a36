using System.Collections.Generic;

namespace Boost.App.Core.Printing;

/// <summary>
/// One unit of a <see cref="ReportPrintDocument"/> body — a run of narrative, a wide table, or a hard page break.
/// </summary>
public abstract record PrintBlock;

/// <summary>A table block — an optional emphasised <see cref="Title"/>, the column shape, the display rows, and any footnotes.</summary>
public sealed record PrintTable(
    string Title,
    IReadOnlyList<PrintColumn> Columns,
    IReadOnlyList<PrintRow> Rows,
    IReadOnlyList<string> Footnotes) : PrintBlock;

/// <summary>A run of prose with its <paramref name="Style"/>.</summary>
public sealed record PrintParagraph(string Text, PrintTextStyle Style = PrintTextStyle.Body) : PrintBlock;

/// <summary>A forced sheet boundary — the block that follows it opens on a fresh page.</summary>
public sealed record PrintPageBreak : PrintBlock;
