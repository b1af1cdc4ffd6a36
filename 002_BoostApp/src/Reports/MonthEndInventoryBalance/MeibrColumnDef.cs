namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// One column of a MEIBR section.
/// </summary>
public sealed record MeibrColumnDef(string Column, string Header, MeibrFormat Format,
    bool VisibleByDefault, bool Totaled, bool RightAligned, bool Centered);
