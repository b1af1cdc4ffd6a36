// Stand-in for MaterialDesignThemes' PackIconKind (the package is not served here): the icon names
// Boost's windows and its navigation menu use.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    Alert,
    AlertCircle,
    BookOpenVariant,
    Broom,
    ChartBar,
    Check,
    ChevronDown,
    ChevronRight,
    ChevronUp,
    Circle,
    ClipboardCheck,
    Cog,
    CurrencyUsd,
    Earth,
    FileChart,
    FileDocument,
    Flask,
    Information,
    LockReset,
    Logout,
    Puzzle,
    QuestionMarkCircle,
    Robot,
    Star,
    StarOutline,
    TableRefresh,
    Tools,
    Web,
}
