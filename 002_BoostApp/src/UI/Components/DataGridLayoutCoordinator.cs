/*
 * Ties one DataGrid's column layout to stored settings through a ColumnVisibilityManager. Either
 * it runs chip-based visibility or it runs layout-only persistence. Reorders, width changes and
 * chip toggles all go to ScheduleSave. ScheduleSave restarts a one-shot timer whose callback
 * returns to the grid's dispatcher before calling Save. The columns whose width is hooked are
 * tracked in their own list, so a collection reset or Dispose can unhook exactly those columns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.App.UI.Components
{
    /// <summary>
    /// Centralises DataGrid layout persistence for list views:
    /// reset-if-outdated → initialise manager → populate chip items → sync
    /// checked state → wire events → save.
    ///
    /// - Attach once in the view's constructor.
    /// - Dispose() unsubscribes all handlers and saves the layout.
    /// - Column width, reorder and chip toggle changes are saved after a
    ///   1 second debounce.
    /// </summary>
    public sealed class DataGridLayoutCoordinator : IDisposable
    {
        private const int SaveDebounceMs = 1000;

        private readonly DataGrid _grid;
        private readonly GridLayoutOptions _options;
        private readonly UserSettingsManager _settings;
        /// <summary>
        /// Set only when no Settings were passed in; Dispose then disposes the manager it created,
        /// and leaves a caller's manager to the caller.
        /// </summary>
        private readonly bool _ownsSettings;
        private readonly ColumnVisibilityManager _manager;
        private readonly ObservableCollection<ColumnVisibilityItem> _chipItems = new();
        private readonly List<DataGridColumn> _widthHookedColumns = new();
        /// <summary>
        /// Captured at construction so the timer's thread-pool callback can post the save back to
        /// the grid's thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Replaced on every change, so only the most recent one-shot timer is ever pending.
        /// </summary>
        private Timer? _saveTimer;
        private bool _disposed;

        private DataGridLayoutCoordinator(DataGrid grid, GridLayoutOptions options)
        {
            _grid = grid;
            _options = options;
            _ownsSettings = options.Settings == null;
            _settings = options.Settings ?? new UserSettingsManager();
            _manager = new ColumnVisibilityManager(_settings);
            _dispatcher = grid.Dispatcher;
        }

        /// <summary>
        /// Initialization runs inside Attach, so a returned coordinator has already loaded the
        /// layout and hooked its events.
        /// </summary>
        public static DataGridLayoutCoordinator Attach(DataGrid grid, GridLayoutOptions options)
        {
            ArgumentNullException.ThrowIfNull(grid);
            ArgumentNullException.ThrowIfNull(options);

            var coordinator = new DataGridLayoutCoordinator(grid, options);
            coordinator.Initialize();
            return coordinator;
        }

        /// <summary>
        /// Chip items exposed for ViewModels that project column visibility as
        /// observable toggle lists.
        /// </summary>
        public IReadOnlyList<ColumnVisibilityItem> ChipItems => _chipItems;

        private void Initialize()
        {
            // LayoutVersion defaults to 1, so the outdated-layout reset runs unless the caller
            // sets it to zero or below.
            if (_options.LayoutVersion > 0)
                _settings.ResetDataGridLayoutIfOutdated(_options.SettingsKey, _options.LayoutVersion);

            if (_options.EnableColumnChips)
            {
                // Checked before the manager initializes visibility, so the default hidden columns
                // apply only when nothing was saved under this key.
                bool hadSavedSettings = _settings.LoadDataGridSettings(_options.SettingsKey).Count > 0;
                // A null set means every column becomes a chip.
                ISet<string> required = _options.RequiredColumns ?? new HashSet<string>();

                _manager.InitializeColumnVisibility(_options.SettingsKey, _grid, required);

                // Required columns get no chip, so the chip bar offers no way to hide them.
                foreach (ColumnVisibilityItem item in _manager.ColumnVisibilityItems
                    .Where(item => !required.Contains(item.Header)))
                {
                    _chipItems.Add(item);
                }

                // Example: on a first run with DefaultHiddenColumns {"Notes"}, the Notes chip is
                // switched off and saved at once. From then on saved settings exist, and the
                // user's own choice wins.
                if (!hadSavedSettings &&
                    _options.DefaultHiddenColumns is { Count: > 0 } defaults)
                {
                    foreach (ColumnVisibilityItem item in _chipItems.Where(item => defaults.Contains(item.Header)))
                    {
                        item.IsVisible = false;
                    }

                    _manager.SaveColumnVisibilitySettings();
                }

                if (_options.ChipBar != null)
                    _options.ChipBar.ItemsSource = _chipItems;

                // Handlers are attached only after the defaults are applied, so applying them does
                // not start a debounced save on top of the immediate one.
                foreach (ColumnVisibilityItem item in _chipItems)
                    item.PropertyChanged += OnChipItemChanged;
            }
            else
            {
                _manager.InitializeForLayoutOnly(_options.SettingsKey, _grid);
            }

            _grid.ColumnReordered += OnColumnLayoutChanged;
            foreach (DataGridColumn column in _grid.Columns)
                HookColumnWidth(column);
            _grid.Columns.CollectionChanged += OnColumnsCollectionChanged;
        }

        internal IReadOnlyList<DataGridColumn> WidthHookedColumnsForTesting => _widthHookedColumns;
        internal int SaveInvocationCountForTesting { get; private set; }

        /// <summary>Immediately persists the current layout and cancels any pending debounce.</summary>
        public void Save()
        {
            SaveInvocationCountForTesting++;
            // Disposing the pending timer cancels it, so a save already made here is not repeated
            // a second later.
            _saveTimer?.Dispose();
            _saveTimer = null;

            if (_options.EnableColumnChips)
                _manager.SaveColumnVisibilitySettings();
            else
                _manager.SaveLayoutSettings();
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // Saves before unhooking anything. _disposed is already true, so a timer callback that
            // is still queued skips its own Save.
            Save();

            _grid.ColumnReordered -= OnColumnLayoutChanged;
            _grid.Columns.CollectionChanged -= OnColumnsCollectionChanged;
            // Copied with ToList because UnhookColumnWidth removes entries from the list being
            // looped over.
            foreach (DataGridColumn column in _widthHookedColumns.ToList())
                UnhookColumnWidth(column);

            foreach (ColumnVisibilityItem item in _chipItems)
                item.PropertyChanged -= OnChipItemChanged;

            // Clear ItemsSource before disposing the settings manager so no
            // chip toggle after teardown calls back into a dead coordinator.
            if (_options.ChipBar != null && ReferenceEquals(_options.ChipBar.ItemsSource, _chipItems))
                _options.ChipBar.ItemsSource = null;

            if (_ownsSettings)
                _settings.Dispose();
        }

        /// <summary>
        /// Each call throws away the previous timer. A burst of width changes while dragging
        /// therefore gives one save 1000 ms after the last change.
        /// </summary>
        private void ScheduleSave()
        {
            if (_disposed)
                return;

            _saveTimer?.Dispose();
            _saveTimer = new Timer(_ =>
            {
                // The Timer callback arrives on a ThreadPool thread; marshal the save
                // back to the UI thread and skip it if Dispose() ran in between.
                _dispatcher.BeginInvoke(() =>
                {
                    if (!_disposed)
                        Save();
                });
            }, null, SaveDebounceMs, Timeout.Infinite);
        }

        private void OnChipItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ColumnVisibilityItem.IsVisible))
                ScheduleSave();
        }

        private void OnColumnLayoutChanged(object? sender, DataGridColumnEventArgs e)
        {
            ScheduleSave();
        }

        private void OnColumnWidthChanged(object? sender, EventArgs e)
        {
            ScheduleSave();
        }

        private void OnColumnsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no OldItems, so every tracked column is unhooked and the grid's
            // current columns are hooked again.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                foreach (DataGridColumn column in _widthHookedColumns.ToList())
                    UnhookColumnWidth(column);
                foreach (DataGridColumn column in _grid.Columns)
                    HookColumnWidth(column);
                return;
            }

            if (e.OldItems != null)
                foreach (DataGridColumn column in e.OldItems) UnhookColumnWidth(column);
            if (e.NewItems != null)
                foreach (DataGridColumn column in e.NewItems) HookColumnWidth(column);
        }

        private void HookColumnWidth(DataGridColumn column)
        {
            // FromProperty can return null; such a column is not recorded, so the list holds only
            // columns that really have a handler.
            DependencyPropertyDescriptor? descriptor = WidthDescriptor(column);
            if (descriptor == null)
                return;
            descriptor.AddValueChanged(column, OnColumnWidthChanged);
            _widthHookedColumns.Add(column);
        }

        private void UnhookColumnWidth(DataGridColumn column)
        {
            WidthDescriptor(column)?.RemoveValueChanged(column, OnColumnWidthChanged);
            _widthHookedColumns.Remove(column);
        }

        private static DependencyPropertyDescriptor? WidthDescriptor(DataGridColumn column) =>
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, column.GetType());
    }
}
