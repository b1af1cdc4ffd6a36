namespace Boost.App.Core.Printing;

/// <summary>
/// One column of a <see cref="PrintTable"/> block — its header text, how its cells align, and whether it may be
/// chunked. <see cref="KeepWhole"/> marks a column that must never be split.
/// </summary>
public sealed record PrintColumn(string Header, PrintAlignment Alignment = PrintAlignment.Left, bool KeepWhole = false);
