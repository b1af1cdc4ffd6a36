/*
 * Runs a WPF navigation rail: the top-level items of a NavigationService fill an icon column, a
 * parent item opens a side panel that fades in with its children, and a leaf item navigates. When
 * the NavigationService dependency property is set, the change callback stores the service in
 * _navigationService and subscribes to its PropertyChanged and PinnedItems events, so the rail and
 * an open Favorites panel rebuild when they change. _currentPopupParent records whose panel is
 * open, and the click handlers use it to decide between toggling and switching. The rail widens to
 * make room for a vertical scrollbar and reports this through RailWidthChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Documentation;
using Boost.App.UI.Windows;

namespace Boost.App.UI.Components
{
    public partial class NavMenuControl : UserControl
    {
        /// <summary>
        /// Setting this property runs OnNavigationServiceChanged, which moves the event
        /// subscriptions from the old service to the new one and fills the rail again.
        /// </summary>
        public static readonly DependencyProperty NavigationServiceProperty =
            DependencyProperty.Register(
                nameof(NavigationService),
                typeof(NavigationService),
                typeof(NavMenuControl),
                new PropertyMetadata(null, OnNavigationServiceChanged));

        public NavigationService? NavigationService
        {
            get => (NavigationService?)GetValue(NavigationServiceProperty);
            set => SetValue(NavigationServiceProperty, value);
        }

        /// <summary>Fires true when the popup panel opens, false when it closes.</summary>
        public event EventHandler<bool>? SubMenuPanelVisibilityChanged;

        public double SubMenuPanelWidth => SubMenuPanel.ActualWidth;

        // The rail is a set 80 wide plus the width of its scrollbar, which comes and
        // goes with the list.
        private const double BaseRailWidth = 80;
        /// <summary>
        /// Width of the vertical scrollbar as last measured; 0 while it is hidden.
        /// </summary>
        private double _railScrollBarWidth;
        public double RailWidth => BaseRailWidth + _railScrollBarWidth;

        /// <summary>
        /// Fires when the rail changes width because the scrollbar showed or went.
        /// </summary>
        public event System.EventHandler? RailWidthChanged;

        private NavigationItem? _currentPopupParent;
        /// <summary>
        /// Set by the change callback; the handlers read this field rather than the dependency
        /// property.
        /// </summary>
        private NavigationService? _navigationService;

        public NavMenuControl()
        {
            InitializeComponent();
            // Binding also runs from the property callback; BindSidebarItems does nothing until
            // both the service and the items control exist, so whichever of the two calls finds
            // both fills the rail.
            Loaded += NavMenuControl_Loaded;
        }

        private void NavMenuControl_Loaded(object sender, RoutedEventArgs e)
        {
            BindSidebarItems();
        }

        private void SidebarScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The scrollbar shows or goes with the content, and otherwise takes its width
            // out of the 80 the icon column is given, leaving the icons drifting to one side.
            UpdateRailWidth();
        }

        /// <summary>
        /// Takes the real width from the template's vertical scrollbar part and falls back to the
        /// system scrollbar width when that part is missing or not yet measured.
        /// </summary>
        private void UpdateRailWidth()
        {
            var scrollBarWidth = 0d;
            if (SidebarScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                var scrollBar = SidebarScrollViewer.Template
                    ?.FindName("PART_VerticalScrollBar", SidebarScrollViewer) as ScrollBar;
                scrollBarWidth = scrollBar is { ActualWidth: > 0 }
                    ? scrollBar.ActualWidth
                    : SystemParameters.VerticalScrollBarWidth;
            }

            // Differences under half a pixel are ignored, so repeated ScrollChanged events that
            // report the same width don't resize the rail again; 17 against 17.2, for example,
            // changes nothing.
            if (Math.Abs(scrollBarWidth - _railScrollBarWidth) < 0.5) return;

            _railScrollBarWidth = scrollBarWidth;
            IconSidebar.Width = RailWidth;
            // The panel's left margin follows the rail's width, so the panel opens beside the rail
            // rather than over it.
            SubMenuPanel.Margin = new Thickness(RailWidth, 0, 0, 0);
            RailWidthChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private static void OnNavigationServiceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not NavMenuControl control) return;

            // Unsubscribing keeps an old service's events from refreshing this control after it
            // has been replaced.
            if (e.OldValue is NavigationService oldService)
            {
                oldService.PropertyChanged -= control.NavigationService_PropertyChanged;
                oldService.PinnedItems.CollectionChanged -= control.PinnedItems_CollectionChanged;
            }

            if (e.NewValue is NavigationService newService)
            {
                control._navigationService = newService;
                newService.PropertyChanged += control.NavigationService_PropertyChanged;
                newService.PinnedItems.CollectionChanged += control.PinnedItems_CollectionChanged;
                control.BindSidebarItems();
            }
        }

        private void BindSidebarItems()
        {
            if (_navigationService == null || SidebarItemsControl == null) return;

            // Exclude Administration, which is shown as a fixed footer button instead
            var sidebarItems = _navigationService.NavigationStructure
                .Where(item => item.Name != "Administration")
                .ToList();
            // The list is built again on each call, so hiding Administration and reading a new
            // NavigationStructure both take effect here.
            SidebarItemsControl.ItemsSource = sidebarItems;
        }

        private void NavigationService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationService.NavigationStructure))
            {
                BindSidebarItems();
            }
        }

        private void PinnedItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only the Favorites panel lists pinned items, so other panels ignore changes to the
            // pins.
            if (_currentPopupParent?.Name == "Favorites")
                RefreshPopupItems(_currentPopupParent);
        }

        // --- 80 px icon column ---

        private async void SidebarItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each rail button carries its NavigationItem in Tag.
                if (sender is not Button button || button.Tag is not NavigationItem item) return;

                // Documentation has no tree content of its own. Open the separate window.
                if (item.TargetContent == "Documentation")
                {
                    ClosePopup();
                    App.GetService<IDocumentationWindowService>().OpenOrShowError();
                    return;
                }

                // Leaf item: navigate directly
                if (!item.HasChildren && item.TargetContent != null)
                {
                    // A disabled leaf never navigates. Three known feature codes show a message
                    // about requesting access, and any other code is ignored without a word.
                    if (!item.IsEnabled)
                    {
                        var featureName = item.RequiredFeature switch
                        {
                            "BOOST.AUTOAP" => "Auto-AP",
                            "BOOST.SAMPLES" => "Samples",
                            "BOOST.REPORTS.EOM" => "Web Reports",
                            _ => null
                        };
                        if (featureName != null)
                        {
                            BoostMessageBox.Show(
                                $"To request access to Boost {featureName}, please send an email to help@quanolia.example.",
                                $"{featureName} Access",
                                BoostMessageBoxType.Information);
                        }
                        return;
                    }
                    ClosePopup();
                    if (_navigationService != null)
                        await _navigationService.NavigateToAsync(item);
                    return;
                }

                // Parent with children: toggle popup panel
                if (_currentPopupParent == item && SubMenuPanel.Visibility == Visibility.Visible)
                {
                    ClosePopup();
                }
                else
                {
                    ShowPopup(item);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ShowPopup(NavigationItem parentItem)
        {
            _currentPopupParent = parentItem;

            // The icon name is parsed as a PackIconKind, and a name that doesn't parse shows
            // Circle.
            PanelHeaderIcon.Kind = Enum.TryParse<PackIconKind>(parentItem.Icon, out var iconKind)
                ? iconKind
                : PackIconKind.Circle;
            PanelHeaderText.Text = parentItem.Name;

            RefreshPopupItems(parentItem);
            SubMenuPanel.Visibility = Visibility.Visible;

            // Fades in from opacity 0 over 150 ms, even when the panel was already visible.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            SubMenuPanel.BeginAnimation(OpacityProperty, anim);

            SubMenuPanelVisibilityChanged?.Invoke(this, true);
        }

        private void ClosePopup()
        {
            _currentPopupParent = null;
            // Listeners hear about the close at once, while Visibility only collapses when the 100
            // ms fade-out completes.
            SubMenuPanelVisibilityChanged?.Invoke(this, false);
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            anim.Completed += (_, _) =>
            {
                SubMenuPanel.Visibility = Visibility.Collapsed;
            };
            SubMenuPanel.BeginAnimation(OpacityProperty, anim);
        }

        private void RefreshPopupItems(NavigationItem parentItem)
        {
            // The panel is rebuilt from nothing each time, so changes to expansion or pins show
            // after a refresh.
            SubMenuItemsPanel.Children.Clear();

            // Favorites shows all pinned items flat, rather than the stored child list
            var itemsToShow = parentItem.Name == "Favorites" && _navigationService != null
                ? _navigationService.PinnedItems.ToList()
                : parentItem.Children.ToList();
            foreach (var subItem in itemsToShow)
            {
                AddMenuItemToPanel(subItem);
            }
        }

        /// <summary>
        /// isChild picks the indented style. The recursion places expanded descendants straight
        /// after their parent in the same flat panel: an expanded A with children B and C gives the
        /// rows A, B, C.
        /// </summary>
        private void AddMenuItemToPanel(NavigationItem item, bool isChild = false)
        {
            var style = isChild
                ? (Style)FindResource("SubMenuChildItemStyle")
                : (Style)FindResource("SubMenuItemStyle");

            var btn = new Button
            {
                Tag = item,
                Style = style
            };
            btn.Click += PopupMenuItem_Click;
            SubMenuItemsPanel.Children.Add(btn);

            // Auto-expand: recursively add children for nodes with IsExpanded=true
            if (item != null && item.HasChildren && item.IsExpanded)
            {
                foreach (var child in item.Children)
                    AddMenuItemToPanel(child, isChild: true);
            }
        }

        private async void PopupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Button { Tag: NavigationItem item }) return;

                // Clicking a parent row here toggles its expand/collapse instead of navigating
                if (item.HasChildren)
                {
                    // The whole panel is rebuilt from the parent that is open, so the children
                    // appear or vanish beneath this row.
                    item.IsExpanded = !item.IsExpanded;
                    if (_currentPopupParent != null)
                        RefreshPopupItems(_currentPopupParent);
                    return;
                }

                // A disabled item shows no message here; it just does nothing.
                if (!item.IsEnabled) return;

                if (_navigationService != null)
                    await _navigationService.NavigateToAsync(item);

                // The panel closes only after the navigation has been awaited.
                ClosePopup();
            }
            catch (Exception)
            {
            }
        }

        private void StarButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: NavigationItem item }) return;

            // Marking the event handled stops the routed Click from bubbling further up the
            // element tree.
            e.Handled = true;
            _navigationService?.TogglePin(item);

            if (_currentPopupParent?.Name == "Favorites")
                RefreshPopupItems(_currentPopupParent);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Reveals the Administration submenu panel
            var adminItem = _navigationService?.NavigationStructure.FirstOrDefault(i => i.Name == "Administration");
            if (adminItem == null) return;

            if (_currentPopupParent == adminItem && SubMenuPanel.Visibility == Visibility.Visible)
            {
                ClosePopup();
            }
            else
            {
                ShowPopup(adminItem);
            }
        }

        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopup();
            // Without a service, the catalog is built from an empty collection.
            var features = FeedbackFeatureCatalog.Build(_navigationService?.NavigationStructure
                ?? new System.Collections.ObjectModel.ObservableCollection<NavigationItem>());
            var dialog = new FeedbackDialog(
                App.GetService<IFeedbackApiClient>(),
                features,
                _navigationService?.CurrentFeatureCode)
            { Owner = Window.GetWindow(this) };
            // The dialog is modal and owned by this control's window.
            dialog.ShowDialog();
        }

        
        private void ClosePanelButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopup();
        }

        private void LogoButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopup();

            // Walk back one step.
            if (Window.GetWindow(this) is MainWindowContainer container
                && container.MainContent.Content != null)
            {
                container.NavigateBack(skipConfirmation: false);
            }
        }

        public void ExpandMenuPublic()
        {
            // Back home, the rail shows in full and its items reflect the current selection.
            IconSidebar.Visibility = Visibility.Visible;
            // Binding again brings the rail items up to date with the current NavigationStructure.
            BindSidebarItems();
        }

        // Public API
        public void CloseSubMenuPanel()
        {
            // Checking visibility first means no false visibility event is raised while the panel
            // is already hidden.
            if (SubMenuPanel.Visibility == Visibility.Visible)
                ClosePopup();
        }
    }
}
