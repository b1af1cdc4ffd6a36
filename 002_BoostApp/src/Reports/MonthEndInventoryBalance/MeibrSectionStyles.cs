using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// The styles a section of the report is rendered with.
/// </summary>
internal sealed record MeibrSectionStyles(
    Style Grid,
    Style NumberText,
    Style LabelText,
    Style CenteredText,
    GroupStyle StoreGroup,
    Style CorrectedRow,
    Style ColumnHeader,
    Style NumberColumnHeader,
    Style CenteredColumnHeader
);
