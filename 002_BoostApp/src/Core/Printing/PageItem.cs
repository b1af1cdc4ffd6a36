namespace Boost.App.Core.Printing;

/// <summary>
/// One printable item as it landed on a preview sheet — which <see cref="Kind"/> it is, which
/// <see cref="ReportPrintDocument.Blocks"/> block it came from and its <see cref="Index"/> within that block, and
/// whether it repeats, on a later page, a title, headings or group header that an earlier page opened
/// (<see cref="Continued"/>).
/// </summary>
public sealed record PageItem(PageItemKind Kind, int BlockIndex, int Index, bool Continued);
