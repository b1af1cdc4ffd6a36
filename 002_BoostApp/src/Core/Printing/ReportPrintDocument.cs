using System.Collections.Generic;

namespace Boost.App.Core.Printing;

/// <summary>
/// A fully composed report ready to print — the cover header (product title, version, company, optional page subtitle),
/// the ordered parameter strip, and the body <see cref="PrintBlock"/>s.
/// </summary>
public sealed record ReportPrintDocument(
    string Title,
    string VersionLabel,
    string CompanyName,
    IReadOnlyList<(string Label, string Value)> ParameterLines,
    IReadOnlyList<PrintBlock> Blocks,
    string PageSubtitle = null);
