using System.Data;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// The result sets one MEIBR call produced, with its messages.
/// </summary>
public sealed record MeibrQueryResult(
    IReadOnlyList<DataTable> ResultSets, IReadOnlyList<string> Messages);
