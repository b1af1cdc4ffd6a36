namespace Boost.App.Core.Models;

/// <summary>
/// Represents the type of item in the navigation tree.
/// </summary>
public enum NavigationItemType
{
    /// <summary>
    /// A top-level navigation module (e.g., Boost, Reports, Compliance)
    /// </summary>
    Module,

    /// <summary>
    /// Top-level category within a module (e.g., Analysis, Lists, Operations)
    /// </summary>
    Category,

    /// <summary>
    /// Secondary category for grouping (e.g., Sales, Stock, Jobs)
    /// </summary>
    SubCategory,

    /// <summary>
    /// A report item that opens in a tab
    /// </summary>
    Report,

    /// <summary>
    /// An action item that performs an operation (e.g., Export Report, Stock Take)
    /// </summary>
    Action
}
