/*
 * Hosts the stocktake items grid and attaches a layout coordinator to it, configured with a
 * settings key, a layout version, required and default-hidden columns, and a chip bar for choosing
 * visible columns. The constructor and Loaded both try to attach, and the null guard keeps only
 * one coordinator. Unloaded removes the chip handlers, disposes the coordinator and clears the
 * field, so the next Loaded builds a new one. A column toggle button is recoloured whenever a
 * chip's visibility changes. Grid selection is copied into the view model, and printing hands the
 * grid to a print service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Data;
using Boost.App.UI.Components;
using Microsoft.Win32;

namespace Boost.App.Stocktake.Screens.Counting
{
    /// <summary>
    /// Items Tab view for Stocktake inventory management.
    /// Displays the inventory items data grid with a column chip bar for choosing visible columns.
    /// </summary>
    public partial class ItemsView : UserControl
    {
        /// <summary>
        /// Passed as LayoutVersion together with the Stocktake/Items settings key when the
        /// coordinator is created.
        /// </summary>
        private const int ItemsLayoutVersion = 3;

        /// <summary>
        /// Null before the first attach and after each Unloaded. AttachLayout only builds a
        /// coordinator while this is null.
        /// </summary>
        private DataGridLayoutCoordinator? _layoutCoordinator;

        public ItemsView()
        {
            InitializeComponent();
            // Attaching here configures the grid before the first Loaded. That Loaded call then
            // finds the field set and returns at once.
            AttachLayout();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // After an Unloaded has cleared the coordinator, this rebuilds it when the control is
            // shown again.
            AttachLayout();
        }

        /// <summary>
        /// Attaches the DataGridLayoutCoordinator for Stocktake/Items.
        /// This is called on Loaded to handle TabControl's recycling of UserControl instances.
        /// </summary>
        private void AttachLayout()
        {
            // Without this guard, the constructor-then-Loaded sequence would attach twice and
            // subscribe every chip handler twice.
            if (_layoutCoordinator != null)
            {
                return;
            }

            // Create layout coordinator with Stocktake-specific settings
            var requiredColumns = new System.Collections.Generic.HashSet<string>
            {
                "Note",
                "Photo",
                "Admin Count",
                "Count Status",
                "Type",
                "Expected",
                "Count 1",
                "Count 2",
                "Count 3",
                "Count 4",
                "Variance"
            };

            var defaultHidden = new System.Collections.Generic.HashSet<string>
            {
                "Supplier",
                "Style",
                "Color",
                "Sidemark",
                "PO Number",
                "Run Lot",
                "Comments",
                "Count 1 By",
                "Count 2 By",
                "Count 3 By",
                "Count 4 By",
                "Gross Cost",
                "Gross Value",
                "Variance $",
                "Original Gross Value"
            };

            var options = new GridLayoutOptions
            {
                SettingsKey = "Stocktake/Items",
                LayoutVersion = ItemsLayoutVersion,
                EnableColumnChips = true,
                ChipBar = ColumnChipBar,
                RequiredColumns = requiredColumns,
                DefaultHiddenColumns = defaultHidden
            };

            _layoutCoordinator = DataGridLayoutCoordinator.Attach(ItemsGrid!, options);

            // Subscribe to chip changes for visual update of toggle button
            foreach (var item in _layoutCoordinator.ChipItems)
            {
                // OnUnloaded walks the same ChipItems collection to remove these handlers, so each
                // subscription made here is paired with one removal.
                item.PropertyChanged += OnChipItemChanged;
            }

            // Sets the initial colours, since no chip change has fired yet.
            UpdateColumnToggleAppearance();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from chip items
            if (_layoutCoordinator != null)
            {
                // Handlers are removed before Dispose and before the field is nulled, because the
                // chip items cannot be reached from here afterwards.
                foreach (var item in _layoutCoordinator.ChipItems)
                {
                    item.PropertyChanged -= OnChipItemChanged;
                }
            }

            _layoutCoordinator?.Dispose();
            // Clearing the field lets the next Loaded pass the guard in AttachLayout and attach
            // again.
            _layoutCoordinator = null;
        }

        private void ToggleChipBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Any state other than Visible, including Hidden, counts as hidden. So a click on a
            // collapsed bar shows it and turns the chevron up.
            bool wasHidden = ColumnChipBorder.Visibility != Visibility.Visible;
            ColumnChipBorder.Visibility = wasHidden ? Visibility.Visible : Visibility.Collapsed;
            ColumnChipChevron.Kind = wasHidden
                ? MaterialDesignThemes.Wpf.PackIconKind.ChevronUp
                : MaterialDesignThemes.Wpf.PackIconKind.ChevronDown;
        }

        private void OnChipItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsVisible changes affect the toggle colours; other property notifications are
            // ignored.
            if (e.PropertyName == nameof(ColumnVisibilityItem.IsVisible))
            {
                UpdateColumnToggleAppearance();
            }
        }

        private void UpdateColumnToggleAppearance()
        {
            if (_layoutCoordinator == null)
            {
                return;
            }

            // If even one chip has IsVisible false, the label, chevron and border all take the
            // error brush. With every chip visible, or with no chips at all, the text uses the
            // secondary brush and the border the primary brush.
            var hasHiddenColumn = System.Linq.Enumerable.Any(_layoutCoordinator.ChipItems, c => !c.IsVisible);
            var activeBrush = hasHiddenColumn
                ? (Brush)FindResource("Brand.Error.Brush")
                : (Brush)FindResource("Brand.Text.Secondary.Brush");
            var borderBrush = hasHiddenColumn
                ? (Brush)FindResource("Brand.Error.Brush")
                : (Brush)FindResource("Brand.Primary.Brush");

            ColumnToggleLabel.Foreground = activeBrush;
            ColumnChipChevron.Foreground = activeBrush;
            ColumnToggleBorder.BorderBrush = borderBrush;
        }

        /// <summary>
        /// Handles grid selection changes and syncs to ItemsViewModel.
        /// </summary>
        private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing when DataContext is not an ItemsViewModel.
            if (DataContext is not ItemsViewModel viewModel)
            {
                return;
            }

            // The list is rebuilt from the grid's full selection on every change instead of
            // applying added or removed items. Selected rows that are not StocktakeItemRow are
            // left out.
            viewModel.SelectedItems.Clear();
            foreach (var item in ItemsGrid.SelectedItems)
            {
                if (item is StocktakeItemRow row)
                {
                    viewModel.SelectedItems.Add(row);
                }
            }
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // A new settings manager and print service are created on each click. Window.GetWindow
            // returns null if the view is not inside a window.
            var userSettingsManager = new UserSettingsManager();
            var printService = new DataGridPrintService(userSettingsManager);
            printService.PrintDataGrid(ItemsGrid, "Stocktake Items", Window.GetWindow(this));
        }
    }
}
