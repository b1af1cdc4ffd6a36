/*
 * Filter list control that keeps two selection stores in step: each SelectableFilterItem's
 * IsSelected flag and the inner DataGrid's SelectedItems. Changes made on items reach the grid
 * through collection and property-change subscriptions. Buttons, keys and mouse drags update both
 * sides directly and raise SelectionChanged. While code writes the grid in bulk, _syncingSelection
 * makes the item handler ignore the resulting notifications. Mouse-down starts a drag that
 * captures the mouse, selects or deselects rows as the pointer crosses them, and runs a timer that
 * scrolls and extends the range while the pointer is above or below the grid; releasing the button
 * ends it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Boost.App.UI.Controls;

public partial class SelectableFilterGrid : UserControl
{
	public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
		nameof( Header ),
		typeof( string ),
		typeof( SelectableFilterGrid ),
		new PropertyMetadata( string.Empty ) );

	/// <summary>
	/// Each change rewires event subscriptions and rebinds the inner grid through
	/// OnItemsSourceChanged.
	/// </summary>
	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
		nameof( ItemsSource ),
		typeof( ObservableCollection<SelectableFilterItem> ),
		typeof( SelectableFilterGrid ),
		new PropertyMetadata( null, OnItemsSourceChanged ) );

	/// <summary>
	/// The callback runs only when the value changes, so at the default true ButtonRow keeps the
	/// visibility set in markup.
	/// </summary>
	public static readonly DependencyProperty ShowSelectAllButtonsProperty = DependencyProperty.Register(
		nameof( ShowSelectAllButtons ),
		typeof( bool ),
		typeof( SelectableFilterGrid ),
		new PropertyMetadata( true, OnShowSelectAllButtonsChanged ) );

	/// <summary>
	/// Created on the first drag with a 50 ms interval and reused afterwards.
	/// </summary>
	private System.Windows.Threading.DispatcherTimer? _dragScrollTimer;
	/// <summary>
	/// Index of the row the drag last reached, or -1 outside a drag; the timer uses it as one end
	/// of the range to select.
	/// </summary>
	private int _lastDragRowIndex = -1;
	/// <summary>
	/// True when the drag adds rows and false when it removes them, chosen from the state of the
	/// row first pressed.
	/// </summary>
	private bool _dragSelectMode;
	private bool _isDragging;
	/// <summary>
	/// Set while code writes selection itself, so OnItemPropertyChanged ignores the echoes.
	/// </summary>
	private bool _syncingSelection;

	public string Header
	{
		get => ( string )GetValue( HeaderProperty );
		set => SetValue( HeaderProperty, value );
	}

	public ObservableCollection<SelectableFilterItem>? ItemsSource
	{
		get => ( ObservableCollection<SelectableFilterItem>? )GetValue( ItemsSourceProperty );
		set => SetValue( ItemsSourceProperty, value );
	}

	public bool ShowSelectAllButtons
	{
		get => ( bool )GetValue( ShowSelectAllButtonsProperty );
		set => SetValue( ShowSelectAllButtonsProperty, value );
	}

	/// <summary>
	/// Builds a new list on each read; empty when there is no ItemsSource.
	/// </summary>
	public IReadOnlyList<SelectableFilterItem> SelectedItems => ItemsSource?.Where( i => i.IsSelected ).ToList() ?? [];

	/// <summary>
	/// Without the Count check an empty list would count as all selected, because All returns true
	/// for no items.
	/// </summary>
	public bool AreAllSelected => ItemsSource is { Count: > 0 }
		? ItemsSource.All( i => i.IsSelected )
		: false;

	/// <summary>
	/// True when at least one item is unselected; false for a null or empty list.
	/// </summary>
	public bool HasActiveFilter => ItemsSource?.Any( i => !i.IsSelected ) ?? false;

	public event EventHandler? SelectionChanged;

	public SelectableFilterGrid()
	{
		InitializeComponent();
	}

	public IEnumerable<string> GetSelectedValues() => SelectedItems.Select( i => i.Value );

	/// <summary>
	/// Hands out consecutive tab indexes in the order deselect, select, grid and returns the next
	/// free one, so callers can chain. Example: 5 sets 5, 6, 7 and returns 8.
	/// </summary>
	public int AssignTabOrder( int startIndex )
	{
		DeselectAllButton.TabIndex = startIndex++;
		SelectAllButton.TabIndex = startIndex++;
		FilterGrid.TabIndex = startIndex++;
		return startIndex;
	}

	/// <summary>
	/// Items whose Value is listed become selected and all others deselected. Duplicates collapse
	/// in the set and unknown values are ignored. SelectionChanged is raised once, even if nothing
	/// changed; nothing happens when there is no ItemsSource.
	/// </summary>
	public void SetSelectedValues( IEnumerable<string> values )
	{
		if( ItemsSource == null )
		{
			return;
		}

		var normalizedValues = new HashSet<string>( values );
		// Item notifications are suppressed here, so the grid is rebuilt once afterwards instead.
		SetAllItems( item => normalizedValues.Contains( item.Value ) );
		SyncGridSelectionFromItems();
		SelectionChanged?.Invoke( this, EventArgs.Empty );
	}

	public void SelectAll()
	{
		if( ItemsSource == null )
		{
			return;
		}

		SetAllItems( _ => true );
		// The grid is updated directly because SetAllItems kept the item handler from doing so.
		FilterGrid.SelectAll();
		SelectionChanged?.Invoke( this, EventArgs.Empty );
	}

	public void DeselectAll()
	{
		if( ItemsSource == null )
		{
			return;
		}

		SetAllItems( _ => false );
		FilterGrid.UnselectAll();
		SelectionChanged?.Invoke( this, EventArgs.Empty );
	}

	/// <summary>
	/// Needs a non-null ItemsSource, which every caller checks first. The finally block clears the
	/// guard even if the callback throws.
	/// </summary>
	private void SetAllItems( Func<SelectableFilterItem, bool> isSelected )
	{
		_syncingSelection = true;
		try
		{
			foreach( var item in ItemsSource! )
			{
				item.IsSelected = isSelected( item );
			}
		}
		finally
		{
			_syncingSelection = false;
		}
	}

	/// <summary>
	/// Unwatches the old collection before rebinding and watches the new one afterwards, so no
	/// handler stays attached to items that are no longer shown.
	/// </summary>
	private static void OnItemsSourceChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
	{
		if( d is not SelectableFilterGrid control )
		{
			return;
		}

		// Unsubscribe from old collection
		control.Unwatch( e.OldValue as ObservableCollection<SelectableFilterItem> );

		// Set the grid's ItemsSource
		control.FilterGrid.ItemsSource = e.NewValue as ObservableCollection<SelectableFilterItem>;

		// Subscribe to new collection
		control.Watch( e.NewValue as ObservableCollection<SelectableFilterItem> );

		// Copies the new items' flags into the grid's selection once the grid holds them.
		control.SyncGridSelectionFromItems();
	}

	/// <summary>
	/// Attaches to the collection and to each item already in it; items added later are attached in
	/// OnItemsCollectionChanged.
	/// </summary>
	private void Watch( ObservableCollection<SelectableFilterItem>? items )
	{
		if( items == null )
		{
			return;
		}

		items.CollectionChanged += OnItemsCollectionChanged;

		foreach( var item in items )
		{
			item.PropertyChanged += OnItemPropertyChanged;
		}
	}

	private void Unwatch( ObservableCollection<SelectableFilterItem>? items )
	{
		if( items == null )
		{
			return;
		}

		items.CollectionChanged -= OnItemsCollectionChanged;

		foreach( var item in items )
		{
			item.PropertyChanged -= OnItemPropertyChanged;
		}
	}

	/// <summary>
	/// Moves item subscriptions along with added and removed items, then rebuilds the grid's whole
	/// selection from the flags.
	/// </summary>
	private void OnItemsCollectionChanged( object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e )
	{
		if( e.OldItems != null )
		{
			foreach( SelectableFilterItem item in e.OldItems )
			{
				item.PropertyChanged -= OnItemPropertyChanged;
			}
		}

		if( e.NewItems != null )
		{
			foreach( SelectableFilterItem item in e.NewItems )
			{
				item.PropertyChanged += OnItemPropertyChanged;
			}
		}

		// Handle Reset
		if( e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset )
		{
			// A Reset event carries no item lists, so the collection's current contents are
			// attached through the sender.
			if( sender is ObservableCollection<SelectableFilterItem> items )
			{
				foreach( var item in items )
				{
					item.PropertyChanged += OnItemPropertyChanged;
				}
			}
		}

		SyncGridSelectionFromItems();
	}

	/// <summary>
	/// Mirrors one item's IsSelected into the grid. It returns early when the grid already agrees,
	/// which happens when drag or key code changed the grid before setting the flag.
	/// </summary>
	private void OnItemPropertyChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e )
	{
		if( _syncingSelection || e.PropertyName != nameof( SelectableFilterItem.IsSelected ) )
		{
			return;
		}

		if( sender is not SelectableFilterItem item )
		{
			return;
		}

		var isInGridSelection = FilterGrid.SelectedItems.Contains( item );
		if( item.IsSelected == isInGridSelection )
		{
			return;
		}

		_syncingSelection = true;
		try
		{
			if( item.IsSelected )
			{
				FilterGrid.SelectedItems.Add( item );
			}
			else
			{
				FilterGrid.SelectedItems.Remove( item );
			}
		}
		finally
		{
			_syncingSelection = false;
		}
	}

	private static void OnShowSelectAllButtonsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
	{
		if( d is SelectableFilterGrid control )
		{
			control.ButtonRow.Visibility = ( bool )e.NewValue ? Visibility.Visible : Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Clears the grid's selection and re-adds every flagged item, in collection order.
	/// </summary>
	private void SyncGridSelectionFromItems()
	{
		if( ItemsSource == null )
		{
			return;
		}

		_syncingSelection = true;
		try
		{
			FilterGrid.SelectedItems.Clear();
			foreach( var item in ItemsSource )
			{
				if( item.IsSelected )
				{
					FilterGrid.SelectedItems.Add( item );
				}
			}
		}
		finally
		{
			_syncingSelection = false;
		}
	}

	private void SelectAllButton_Click( object sender, RoutedEventArgs e )
	{
		SelectAll();
	}

	private void DeselectAllButton_Click( object sender, RoutedEventArgs e )
	{
		DeselectAll();
	}

	/// <summary>
	/// Shared by the drag and key paths. A drag raises it on every mouse move over a row, even when
	/// nothing changed.
	/// </summary>
	private void RaiseSelectionChanged()
	{
		SelectionChanged?.Invoke( this, EventArgs.Empty );
	}

	private void FilterGrid_PreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
	{
		// Example: pressing an unselected row puts the drag in select mode, and pressing a
		// selected one puts it in deselect mode.
		var dep = e.OriginalSource as DependencyObject;
		if( dep == null )
		{
			return;
		}

		// Give focus to the grid
		FilterGrid.Focus();

		// Find the DataGridRow up the visual tree
		var row = ItemsControl.ContainerFromElement( FilterGrid, dep ) as DataGridRow;
		// Returns before marking the event handled, so header clicks keep the DataGrid's default
		// handling.
		if( row == null )
		{
			// Clicked on the header or an empty space
			return;
		}

		// Focus the clicked row
		row.Focus();
		Keyboard.Focus( row );

		// Get the item
		var item = row.DataContext as SelectableFilterItem;
		if( item != null )
		{
			// Start drag selection
			_dragSelectMode = !row.IsSelected;
			_isDragging = true;
			// Capture keeps move and release events coming while the pointer is outside the grid,
			// which auto-scroll relies on.
			FilterGrid.CaptureMouse();
			
			// Initialize drag scroll timer
			if( _dragScrollTimer == null )
			{
				_dragScrollTimer = new System.Windows.Threading.DispatcherTimer()
				{
					Interval = TimeSpan.FromMilliseconds( 50 )
				};
			}
			// Removing before adding leaves a single Tick subscription across repeated drags.
			_dragScrollTimer.Tick -= DragScrollTimer_Tick;
			_dragScrollTimer.Tick += DragScrollTimer_Tick;
			_dragScrollTimer.Start();

			// Recorded so the timer knows where the dragged range starts.
			_lastDragRowIndex = FilterGrid.Items.IndexOf( row.Item );
			
			// Apply initial selection
			if( _dragSelectMode )
			{
				// The grid is changed before the flag, so OnItemPropertyChanged finds them already
				// equal and returns.
				FilterGrid.SelectedItems.Add( row.Item );
				item.IsSelected = true;
			}
			else
			{
				FilterGrid.SelectedItems.Remove( row.Item );
				item.IsSelected = false;
			}
			
			RaiseSelectionChanged();
		}

		// Handled whenever a row was hit, which stops the DataGrid's own click selection from
		// replacing this one.
		e.Handled = true;
	}

	private void FilterGrid_PreviewMouseMove( object sender, MouseEventArgs e )
	{
		if( !_isDragging )
		{
			return;
		}

		// Covers a release that never reached the button-up handler.
		if( e.LeftButton != MouseButtonState.Pressed )
		{
			// Mouse button released outside the grid or during move
			EndDragSelection();
			return;
		}

		// Hit test to find row under cursor
		var point = e.GetPosition( FilterGrid );
		var hit = VisualTreeHelper.HitTest( FilterGrid, point );
		if( hit == null )
		{
			return;
		}

		var dep = hit.VisualHit as DependencyObject;
		if( dep == null )
		{
			return;
		}

		var row = ItemsControl.ContainerFromElement( FilterGrid, dep ) as DataGridRow;
		if( row == null )
		{
			return;
		}

		var item = row.DataContext as SelectableFilterItem;
		if( item == null )
		{
			return;
		}

		// Apply selection when dragging over a new row
		if( _dragSelectMode && !row.IsSelected )
		{
			FilterGrid.SelectedItems.Add( row.Item );
			item.IsSelected = true;
		}
		else if( !_dragSelectMode && row.IsSelected )
		{
			FilterGrid.SelectedItems.Remove( row.Item );
			item.IsSelected = false;
		}

		// Updated on every hit so the timer extends from the row most recently under the pointer.
		_lastDragRowIndex = FilterGrid.Items.IndexOf( row.Item );
		RaiseSelectionChanged();
	}

	private void FilterGrid_PreviewMouseLeftButtonUp( object sender, MouseButtonEventArgs e )
	{
		EndDragSelection();
	}

	/// <summary>
	/// Returns at once outside a drag, so it can be called from both move and button-up.
	/// </summary>
	private void EndDragSelection()
	{
		if( !_isDragging )
		{
			return;
		}

		_dragScrollTimer?.Stop();
		_isDragging = false;
		_lastDragRowIndex = -1;
		FilterGrid.ReleaseMouseCapture();
	}

	private void DragScrollTimer_Tick( object? sender, EventArgs e )
	{
		if( !_isDragging )
		{
			_dragScrollTimer?.Stop();
			return;
		}

		var scrollViewer = GetScrollViewer( FilterGrid );
		if( scrollViewer == null )
		{
			return;
		}

		var mousePos = Mouse.GetPosition( FilterGrid );
		
		// Scroll up when mouse is above the grid
		if( mousePos.Y < 0 )
		{
			// Speed grows with distance beyond the edge. Example: 20 above gives 2.6; 2 above
			// gives 0.26, raised to 0.5; 1000 above gives 130, capped at 80.
			double scrollAmount = Math.Clamp( Math.Abs( mousePos.Y ) * 0.13, 0.5, 80 );
			scrollViewer.ScrollToVerticalOffset( scrollViewer.VerticalOffset - scrollAmount );
			// Forces layout so the hit test below sees the rows at the new offset.
			FilterGrid.UpdateLayout();

			// Apply selection to the row at top of visible area
			int topRowIndex;
			// At offset 0 the range is taken straight to the first item rather than hit-tested.
			if( scrollViewer.VerticalOffset <= 0 )
			{
				// We've scrolled to the very top, select first row
				topRowIndex = 0;
			}
			else
			{
				// Probes 5 units below the top edge in the middle; if no row is found there, this
				// tick ends.
				var topRow = GetRowAtPoint( FilterGrid, new Point( FilterGrid.ActualWidth / 2, 5 ) );
				if( topRow == null )
				{
					return;
				}
				topRowIndex = FilterGrid.Items.IndexOf( topRow.Item );
			}

			// Skips an IndexOf result of -1 or a drag that has not recorded a row.
			if( topRowIndex >= 0 && _lastDragRowIndex >= 0 )
			{
				// Example: last row 12 and top row 9 set rows 9 to 12 to the drag mode, and 9
				// becomes the new last row.
				ApplySelectionRange( topRowIndex, _lastDragRowIndex );
				_lastDragRowIndex = topRowIndex;
			}
		}
		// Scroll down when mouse is below the grid
		else if( mousePos.Y > FilterGrid.ActualHeight )
		{
			double scrollAmount = Math.Clamp( ( mousePos.Y - FilterGrid.ActualHeight ) * 0.13, 0.5, 80 );
			scrollViewer.ScrollToVerticalOffset( scrollViewer.VerticalOffset + scrollAmount );
			FilterGrid.UpdateLayout();

			// Apply selection to the row at bottom of visible area
			int bottomRowIndex;
			// Reaching ScrollableHeight takes the range straight to the last item.
			if( scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight )
			{
				// We've scrolled to the very bottom, select last row
				bottomRowIndex = FilterGrid.Items.Count - 1;
			}
			else
			{
				var bottomRow = GetRowAtPoint( FilterGrid, new Point( FilterGrid.ActualWidth / 2, FilterGrid.ActualHeight - 5 ) );
				if( bottomRow == null )
				{
					return;
				}
				bottomRowIndex = FilterGrid.Items.IndexOf( bottomRow.Item );
			}

			if( bottomRowIndex >= 0 && _lastDragRowIndex >= 0 )
			{
				ApplySelectionRange( _lastDragRowIndex, bottomRowIndex );
				_lastDragRowIndex = bottomRowIndex;
			}
		}
	}

	/// <summary>
	/// Accepts the indexes in either order and skips any that are out of range. Only items whose
	/// flag differs from the drag mode change, and SelectionChanged is raised once per call.
	/// </summary>
	private void ApplySelectionRange( int fromIndex, int toIndex )
	{
		int startIdx = Math.Min( fromIndex, toIndex );
		int endIdx = Math.Max( fromIndex, toIndex );

		for( int i = startIdx; i <= endIdx; i++ )
		{
			if( i < 0 || i >= FilterGrid.Items.Count )
			{
				continue;
			}

			var item = FilterGrid.Items[i] as SelectableFilterItem;
			if( item == null )
			{
				continue;
			}

			if( _dragSelectMode && !item.IsSelected )
			{
				// Grid first, then flag, as elsewhere, so the item handler returns early.
				FilterGrid.SelectedItems.Add( FilterGrid.Items[i] );
				item.IsSelected = true;
			}
			else if( !_dragSelectMode && item.IsSelected )
			{
				FilterGrid.SelectedItems.Remove( FilterGrid.Items[i] );
				item.IsSelected = false;
			}
		}
		
		RaiseSelectionChanged();
	}

	/// <summary>
	/// Null when the point hits nothing or lands outside every row.
	/// </summary>
	private static DataGridRow? GetRowAtPoint( DataGrid grid, Point point )
	{
		var hit = VisualTreeHelper.HitTest( grid, point );
		if( hit == null )
		{
			return null;
		}

		var dep = hit.VisualHit as DependencyObject;
		if( dep == null )
		{
			return null;
		}

		return ItemsControl.ContainerFromElement( grid, dep ) as DataGridRow;
	}

	/// <summary>
	/// Depth-first search of the visual tree returning the first ScrollViewer found, including obj
	/// itself.
	/// </summary>
	private static ScrollViewer? GetScrollViewer( DependencyObject obj )
	{
		if( obj is ScrollViewer sv )
		{
			return sv;
		}

		for( int i = 0; i < VisualTreeHelper.GetChildrenCount( obj ); i++ )
		{
			var child = VisualTreeHelper.GetChild( obj, i );
			var result = GetScrollViewer( child );
			if( result != null )
			{
				return result;
			}
		}

		return null;
	}

	/// <summary>
	/// Other keys keep the DataGrid's default handling. Ctrl+A goes through SelectAll so the item
	/// flags change too.
	/// </summary>
	private void FilterGrid_PreviewKeyDown( object sender, KeyEventArgs e )
	{
		// Allow normal keyboard navigation
		if( e.Key == Key.Down || e.Key == Key.Up )
		{
			HandleArrowKeyNavigation( e );
		}
		else if( e.Key == Key.Enter || e.Key == Key.Space )
		{
			ToggleCurrentRowSelection();
			e.Handled = true;
		}
		else if( e.Key == Key.A && Keyboard.Modifiers.HasFlag( ModifierKeys.Control ) )
		{
			SelectAll();
			e.Handled = true;
		}
	}

	private void HandleArrowKeyNavigation( KeyEventArgs e )
	{
		var items = FilterGrid.Items;
		if( items.Count == 0 )
		{
			return;
		}

		// Get current focused row index
		int currentRowIndex = -1;
		if( FilterGrid.CurrentItem != null )
		{
			// Stays -1 when there is no current item.
			currentRowIndex = items.IndexOf( FilterGrid.CurrentItem );
		}

		// Determine new row
		int newRowIndex = e.Key == Key.Down 
			? Math.Min( items.Count - 1, currentRowIndex + 1 )
			: Math.Max( 0, currentRowIndex - 1 );

		// Update current item
		if( newRowIndex >= 0 && newRowIndex < items.Count )
		{
			var newItem = items[newRowIndex];
			FilterGrid.CurrentItem = newItem;
			FilterGrid.ScrollIntoView( newItem );

			// Get the row container and focus it for keyboard navigation to work
			var row = FilterGrid.ItemContainerGenerator.ContainerFromItem( newItem ) as DataGridRow;
			if( row != null )
			{
				row.Focus();
				Keyboard.Focus( row );
			}
		}

		e.Handled = true;
	}

	/// <summary>
	/// Decides by grid membership, not the flag, and updates the grid first so the item handler
	/// sees agreement.
	/// </summary>
	private void ToggleCurrentRowSelection()
	{
		if( FilterGrid.CurrentItem is not SelectableFilterItem item )
		{
			return;
		}

		if( FilterGrid.SelectedItems.Contains( FilterGrid.CurrentItem ) )
		{
			FilterGrid.SelectedItems.Remove( FilterGrid.CurrentItem );
			item.IsSelected = false;
		}
		else
		{
			FilterGrid.SelectedItems.Add( FilterGrid.CurrentItem );
			item.IsSelected = true;
		}

		RaiseSelectionChanged();
	}
}
