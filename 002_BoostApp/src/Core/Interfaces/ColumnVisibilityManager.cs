using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.UI.Components;

namespace Boost.App.Core.Interfaces
{
    /// <summary>
    /// Implementation of column visibility management with pending state support.
    /// </summary>
    public class ColumnVisibilityManager : IColumnVisibilityManager
    {
        private readonly UserSettingsManager _settingsManager;
        private DataGrid? _dataGrid;
        private HashSet<string> _requiredColumns = [];
        private bool _isLayoutOnlyMode;
        private string? _requiredColumn;
        private string? _settingsPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnVisibilityManager"/> class.
        /// </summary>
        public ColumnVisibilityManager()
        {
            _settingsManager = new UserSettingsManager();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnVisibilityManager"/> class.
        /// </summary>
        /// <param name="settingsManager">The settings manager to use.</param>
        public ColumnVisibilityManager(UserSettingsManager settingsManager)
        {
            _settingsManager = settingsManager ?? new UserSettingsManager();
        }

        /// <summary>
        /// Gets the collection of column visibility items.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ColumnVisibilityItem> ColumnVisibilityItems { get; } = [];

        /// <summary>
        /// Initializes column visibility management with the specified settings path and data grid.
        /// </summary>
        /// <param name="settingsPath">The path to store settings.</param>
        /// <param name="dataGrid">The data grid to manage.</param>
        /// <param name="requiredColumns">The names of columns that are required and cannot be hidden.</param>
        public void InitializeColumnVisibility(string settingsPath, DataGrid dataGrid, IEnumerable<string> requiredColumns)
        {
            _settingsPath = settingsPath;
            _dataGrid = dataGrid;
            _requiredColumns = new HashSet<string>(requiredColumns ?? []);
            // Only the first required column is kept here, and a HashSet has no defined order, so
            // with several required columns which one lands here is not fixed.
            _requiredColumn = _requiredColumns.FirstOrDefault();

            // Order matters: items must exist before saved settings can be matched to them, and
            // pending state is captured last so it reflects the loaded visibility rather than the
            // grid's defaults.
            CreateColumnVisibilityItems();
            LoadColumnVisibilitySettings();
            InitializeAllPendingStates();
        }

        /// <summary>
        /// Initializes column visibility management with the specified settings path and data grid.
        /// </summary>
        /// <param name="settingsPath">The path to store settings.</param>
        /// <param name="dataGrid">The data grid to manage.</param>
        /// <param name="requiredColumn">The name of the column that is required and cannot be hidden.</param>
        [Obsolete("Use InitializeColumnVisibility with IEnumerable<string> requiredColumns instead")]
        public void InitializeColumnVisibility(string settingsPath, DataGrid dataGrid, string? requiredColumn = null)
        {
            InitializeColumnVisibility(settingsPath, dataGrid, !string.IsNullOrEmpty(requiredColumn) ? [requiredColumn] : []);
        }

        /// <summary>
        /// Loads and applies column visibility and order settings from the settings file.
        /// </summary>
        public void LoadColumnVisibilitySettings()
        {
            try
            {
                List<DataGridColumnSettings> settings = _settingsManager.LoadDataGridSettings(_settingsPath!);
                // An empty or absent settings list leaves the grid as designed and skips the
                // minimum-width pass.
                if (settings.Count == 0)
                {
                    return;
                }

                ApplySettingsToColumns(settings);
                // Saved indices can be stale, duplicated or out of range after columns are added
                // or removed; renumbering them 0..n-1 keeps DataGrid from rejecting or colliding
                // on DisplayIndex.
                NormalizeDisplayIndices();

                // Ensure every column has a usable minimum width so even columns
                // saved from an unrestricted session can later be hidden/shown cleanly.
                DataGridHeaderMinWidth.Apply(_dataGrid);
            }
            catch (Exception)
            {
                // Silently handle errors - column settings are not critical
            }
        }

        /// <summary>
        /// Saves column visibility and order settings to the settings file.
        /// </summary>
        public void SaveColumnVisibilitySettings()
        {
            try
            {
                List<DataGridColumnSettings> settings = CreateSettingsFromColumns();
                _settingsManager.SaveDataGridSettings(_settingsPath!, settings);
            }
            catch (Exception)
            {
                // Silently handle errors - column settings are not critical
            }
        }

        /// <summary>
        /// Selects all columns for display.
        /// </summary>
        public void SelectAllColumns()
        {
            foreach (ColumnVisibilityItem item in ColumnVisibilityItems)
            {
                item.PendingIsVisible = true;
            }
        }

        /// <summary>
        /// Deselects all columns except required columns.
        /// </summary>
        public void DeselectAllColumns()
        {
            foreach (ColumnVisibilityItem item in ColumnVisibilityItems)
            {
                // Required columns stay selected; every other column becomes pending hidden.
                item.PendingIsVisible = item.IsRequired;
            }
        }

        /// <summary>
        /// Applies all pending column visibility changes.
        /// </summary>
        public void ApplyPendingChanges()
        {
            try
            {
                // BeginInit and EndInit batch the visibility changes into one layout pass; the
                // finally block ensures EndInit runs even if an item throws.
                _dataGrid!.BeginInit();

                foreach (ColumnVisibilityItem item in ColumnVisibilityItems)
                {
                    // Force required columns to stay visible
                    if (item.IsRequired)
                    {
                        item.PendingIsVisible = true;
                    }

                    item.ApplyPendingChanges();
                }
            }
            finally
            {
                _dataGrid!.EndInit();
            }
        }

        /// <summary>
        /// Reverts all pending column visibility changes.
        /// </summary>
        public void RevertPendingChanges()
        {
            foreach (ColumnVisibilityItem item in ColumnVisibilityItems)
            {
                item.RevertPendingChanges();
            }
        }

        /// <summary>
        /// Gets a value indicating whether there are any pending column visibility changes.
        /// </summary>
        /// <returns>True if there are pending changes; otherwise, false.</returns>
        public bool HasPendingChanges()
        {
            return ColumnVisibilityItems.Any(item => item.HasPendingChanges);
        }

        /// <summary>
        /// Initializes layout-only mode where settings are persisted silently on exit.
        /// </summary>
        /// <param name="settingsPath">The path to store settings.</param>
        /// <param name="dataGrid">The data grid to manage.</param>
        public void InitializeForLayoutOnly(string settingsPath, DataGrid dataGrid)
        {
            _settingsPath = settingsPath;
            _dataGrid = dataGrid;
            _isLayoutOnlyMode = true;

            LoadLayoutSettings();
        }

        /// <summary>
        /// Loads column widths and order without touching visibility or sharing UI state.
        /// </summary>
        public void LoadLayoutSettings()
        {
            // Does nothing unless InitializeForLayoutOnly ran first, so the full visibility mode
            // never has its state overwritten by this path.
            if (!_isLayoutOnlyMode)
            {
                return;
            }

            try
            {
                List<DataGridColumnSettings> settings = _settingsManager.LoadDataGridSettings(_settingsPath!);
                if (settings.Count == 0)
                {
                    return;
                }

                for (var i = 0; i < _dataGrid!.Columns.Count; i++)
                {
                    DataGridColumn column = _dataGrid.Columns[i];
                    string key = DataGridColumnLayout.GetKey(column, i);
                    // Keys are compared exactly here, unlike the case- and space-insensitive
                    // matching used in full mode.
                    DataGridColumnSettings? setting = settings.FirstOrDefault(s => s.Header == key);
                    if (setting == null)
                    {
                        continue;
                    }

                    DataGridColumnLayout.RestoreWidth(column, setting);
                    // A negative saved index leaves the column where it is. Indices are assigned
                    // one at a time without renumbering, so an out-of-range saved index can throw,
                    // and the catch then leaves the remaining columns unrestored.
                    if (setting.DisplayIndex >= 0)
                    {
                        column.DisplayIndex = setting.DisplayIndex;
                    }
                }

                // Ensure every column keeps a usable minimum width.
                DataGridHeaderMinWidth.Apply(_dataGrid);
            }
            catch (Exception)
            {
                // Silently handle errors - column settings are not critical
            }
        }

        /// <summary>
        /// Saves column widths and order silently in layout-only mode.
        /// </summary>
        public void SaveLayoutSettings()
        {
            if (!_isLayoutOnlyMode)
                return;

            try
            {
                List<DataGridColumnSettings> settings = [
                    .. _dataGrid!.Columns.Select((column, index) => new DataGridColumnSettings
                    {
                        Header = DataGridColumnLayout.GetKey(column, index),
                        IsVisible = column.Visibility == System.Windows.Visibility.Visible,
                        DisplayIndex = column.DisplayIndex,
                        Width = DataGridColumnLayout.SavedWidth(column),
                        UserSized = DataGridColumnLayout.GetUserSized(column)
                    }),
                ];

                _settingsManager.SaveDataGridSettings(_settingsPath!, settings);
            }
            catch (Exception)
            {
                // Silently handle errors - column settings are not critical
            }
        }

        /// <summary>
        /// Creates column visibility items from the data grid columns.
        /// </summary>
        private void CreateColumnVisibilityItems()
        {
            ColumnVisibilityItems.Clear();

            for (var i = 0; i < _dataGrid!.Columns.Count; i++)
            {
                DataGridColumn column = _dataGrid.Columns[i];

                // Normalize header by removing line breaks for consistent matching
                string normalizedHeader = NormalizeHeader(column.Header?.ToString());
                // Both header and layout key go through the same normalization as the saved keys,
                // so multi-line headers still match.
                string layoutKey = NormalizeHeader(DataGridColumnLayout.GetKey(column, i));

                // A column is required if its header OR its layout key matches
                // any entry in the configured required set
                var item = new ColumnVisibilityItem(normalizedHeader, column, _requiredColumns, layoutKey);
                ColumnVisibilityItems.Add(item);
            }
        }

        /// <summary>
        /// Normalizes header text by removing line breaks.
        /// </summary>
        private static string NormalizeHeader(string? header)
        {
            // "\n" becomes a space and "\r" is dropped, so "A\r\nB" and "A\nB" both give "A B" and
            // match one saved key.
            return header?.Replace("\n", " ").Replace("\r", "") ?? "";
        }

        /// <summary>
        /// Applies settings to the columns.
        /// </summary>
        /// <param name="settings">The settings to apply.</param>
        private void ApplySettingsToColumns(List<DataGridColumnSettings> settings)
        {
            // Create a lookup dictionary for quick access
            Dictionary<string, DataGridColumnSettings> settingsLookup = CreateSettingsLookup(settings);

            // Create a temporary list to avoid collection modification exceptions
            List<ColumnVisibilityItem> items = [.. ColumnVisibilityItems];
            // The collection is rebuilt from a copy so that UI bound to it is refreshed.
            ColumnVisibilityItems.Clear();

            foreach (ColumnVisibilityItem item in items)
            {
                ApplySettingToItem(item, settingsLookup);
                ColumnVisibilityItems.Add(item);
            }
        }

        /// <summary>
        /// Creates a lookup dictionary from settings with normalized headers.
        /// </summary>
        private static Dictionary<string, DataGridColumnSettings> CreateSettingsLookup(List<DataGridColumnSettings> settings)
        {
            var settingsLookup = new Dictionary<string, DataGridColumnSettings>(StringComparer.OrdinalIgnoreCase);

            foreach (DataGridColumnSettings setting in settings)
            {
                // Add original header
                _ = settingsLookup.TryAdd(setting.Header, setting);

                // Add header with spaces removed for flexible matching
                string headerWithoutSpaces = setting.Header.Replace(" ", "");
                _ = settingsLookup.TryAdd(headerWithoutSpaces, setting);
            }

            return settingsLookup;
        }

        /// <summary>
        /// Applies a single setting to an item.
        /// </summary>
        private static void ApplySettingToItem(ColumnVisibilityItem item, Dictionary<string, DataGridColumnSettings> settingsLookup)
        {
            DataGridColumnSettings? matchingSetting = GetMatchingSetting(item.Key, settingsLookup);

            if (matchingSetting != null)
            {
                // Found a matching setting, apply it
                bool isVisible = item.IsRequired || matchingSetting.IsVisible;
                // A negative saved index means "no position", so the item's current index is kept.
                var displayIndex = matchingSetting.DisplayIndex >= 0 ? matchingSetting.DisplayIndex : item.DisplayIndex;
                item.SetValue(isVisible, displayIndex);
                DataGridColumnLayout.RestoreWidth(item.Column, matchingSetting);
            }
            else
            {
                // No matching setting found, make required columns visible but keep non-required columns unchanged
                if (item.IsRequired)
                {
                    item.SetValue(true, item.DisplayIndex);
                }
                // For non-required columns without matching settings, keep them unchanged (don't modify visibility or position)
            }
        }

        /// <summary>
        /// Gets a matching setting for a header using flexible matching.
        /// </summary>
        private static DataGridColumnSettings? GetMatchingSetting(string header, Dictionary<string, DataGridColumnSettings> settingsLookup)
        {
            // Try exact match first
            if (settingsLookup.TryGetValue(header, out DataGridColumnSettings? exactMatch))
            {
                return exactMatch;
            }

            // Try without spaces
            string headerWithoutSpaces = header.Replace(" ", "");
            return settingsLookup.TryGetValue(headerWithoutSpaces, out DataGridColumnSettings? spaceMatch) ? spaceMatch : null;
        }

        /// <summary>
        /// Initializes pending state for all items.
        /// </summary>
        private void InitializeAllPendingStates()
        {
            foreach (ColumnVisibilityItem item in ColumnVisibilityItems)
            {
                item.InitializePendingState();
            }
        }

        /// <summary>
        /// Normalizes display indices to be sequential.
        /// </summary>
        private void NormalizeDisplayIndices()
        {
            var columnCount = ColumnVisibilityItems.Count;
            if (columnCount == 0)
            {
                return;
            }

            // Get columns ordered by their current display index, with fallbacks
            List<DataGridColumn> orderedColumns = [.. ColumnVisibilityItems
                .OrderBy(x => x.DisplayIndex < 0 || x.DisplayIndex >= columnCount ? int.MaxValue : x.DisplayIndex)
                .Select(x => x.Column)];

            // Set sequential display indices
            for (var i = 0; i < orderedColumns.Count; i++)
            {
                orderedColumns[i].DisplayIndex = i;
            }
        }

        /// <summary>
        /// Creates settings from the current columns.
        /// </summary>
        /// <returns>A list of column settings.</returns>
        private List<DataGridColumnSettings> CreateSettingsFromColumns()
        {
            var settings = new List<DataGridColumnSettings>(ColumnVisibilityItems.Count);

            // Create settings in the same order as the visibility items
            settings.AddRange(ColumnVisibilityItems.Select(item => new DataGridColumnSettings
            {
                Header = item.Key,
                IsVisible = item.IsVisible,
                DisplayIndex = item.Column.DisplayIndex,
                Width = DataGridColumnLayout.SavedWidth(item.Column),
                UserSized = DataGridColumnLayout.GetUserSized(item.Column)
            }));

            return settings;
        }
    }
}
