using Boost.App.Core.Models;

namespace Boost.App.Core.Interfaces;

/// <summary>
/// Interface for column visibility manager service.
/// Provides consistent column visibility management across all report views.
/// </summary>
public interface IColumnVisibilityManager
{
    /// <summary>
    /// Observable collection of column visibility items for UI binding.
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<ColumnVisibilityItem> ColumnVisibilityItems { get; }

    /// <summary>
    /// Initialize column visibility support for a data grid.
    /// </summary>
    void InitializeColumnVisibility(string settingsPath, System.Windows.Controls.DataGrid dataGrid, System.Collections.Generic.IEnumerable<string> requiredColumns);

    /// <summary>
    /// Initialize column visibility support for a data grid (backward compatible).
    /// </summary>
    /// <param name="settingsPath">Path for settings file (e.g. "SalesPerformance")</param>
    /// <param name="dataGrid">The DataGrid to manage</param>
    /// <param name="requiredColumn">The column that must always be visible</param>
    [Obsolete("Use InitializeColumnVisibility with IEnumerable<string> requiredColumns instead")]
    void InitializeColumnVisibility(string settingsPath, System.Windows.Controls.DataGrid dataGrid, string? requiredColumn = null);

    /// <summary>
    /// Load saved column visibility settings from file.
    /// </summary>
    void LoadColumnVisibilitySettings();

    /// <summary>
    /// Save the current column visibility settings to file.
    /// </summary>
    void SaveColumnVisibilitySettings();

    /// <summary>
    /// Select all available columns (show all).
    /// </summary>
    void SelectAllColumns();

    /// <summary>
    /// Deselect all columns (except required ones).
    /// </summary>
    void DeselectAllColumns();

    /// <summary>
    /// Apply pending changes without saving (for preview).
    /// </summary>
    void ApplyPendingChanges();

    /// <summary>
    /// Revert to previously saved state.
    /// </summary>
    void RevertPendingChanges();

    /// <summary>
    /// Check if there are unsaved pending changes.
    /// </summary>
    bool HasPendingChanges();

    /// <summary>
    /// Initialize for layout-only mode (Details tabs where column visibility is not needed).
    /// Saves/restores column order and widths only.
    /// </summary>
    void InitializeForLayoutOnly(string settingsPath, System.Windows.Controls.DataGrid dataGrid);

    /// <summary>
    /// Load saved layout settings (column order, widths, sorting) without touching visibility.
    /// </summary>
    void LoadLayoutSettings();

    /// <summary>
    /// Save current layout settings (column order, widths, sorting) without touching visibility.
    /// </summary>
    void SaveLayoutSettings();
}
