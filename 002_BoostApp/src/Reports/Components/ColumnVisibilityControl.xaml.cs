using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.UI.Windows;

using MaterialDesignThemes.Wpf;


namespace Boost.App.Reports.Components;

/// <summary>
/// Reusable control for managing DataGrid column visibility with persistence.
/// </summary>
public partial class ColumnVisibilityControl : UserControl
{
	#region Dependency Properties

	public static readonly DependencyProperty SettingsIdentifierProperty = DependencyProperty.Register(
		nameof( SettingsIdentifier ), typeof( string ), typeof( ColumnVisibilityControl ), new PropertyMetadata( string.Empty ) );

	public static readonly DependencyProperty RequiredColumnsProperty = DependencyProperty.Register(
		nameof( RequiredColumns ), typeof( IEnumerable<string> ), typeof( ColumnVisibilityControl ), new PropertyMetadata( null, OnRequiredColumnsChanged ) );

	public static readonly DependencyProperty TargetDataGridProperty = DependencyProperty.Register(
		nameof( TargetDataGrid ), typeof( DataGrid ), typeof( ColumnVisibilityControl ), new PropertyMetadata() );

	public static readonly DependencyProperty IsLayoutOnlyModeProperty = DependencyProperty.Register(
		nameof( IsLayoutOnlyMode ), typeof( bool ), typeof( ColumnVisibilityControl ), new PropertyMetadata( false ) );

	public static readonly DependencyProperty LayoutVersionProperty = DependencyProperty.Register(
		nameof( LayoutVersion ), typeof( int ), typeof( ColumnVisibilityControl ), new PropertyMetadata( 0 ) );

	[Obsolete( "Use RequiredColumns property instead to support multiple required columns" )]
	public static readonly DependencyProperty RequiredColumnProperty = DependencyProperty.Register(
		nameof( RequiredColumn ), typeof( string ), typeof( ColumnVisibilityControl ), new PropertyMetadata( null, OnRequiredColumnChanged ) );
	#endregion


	#region Public Properties

	/// <summary>Gets or sets the column visibility settings identifier.</summary>
	public string SettingsIdentifier
	{
		get => (string)this.GetValue( SettingsIdentifierProperty );
		set => this.SetValue( SettingsIdentifierProperty, value );
	}


	/// <summary>Gets or sets the collection of columns that cannot be hidden.</summary>
	public IEnumerable<string> RequiredColumns
	{
		get => (IEnumerable<string>)this.GetValue( RequiredColumnsProperty ) ?? Array.Empty<string>();
		set
		{
			// The stored value is an array snapshot, so later changes to the caller's sequence do
			// not affect it.
			// The set is what filters chips. The property-changed callback refreshes it, also when
			// the dependency property is set directly, for example from XAML.
			this.SetValue( RequiredColumnsProperty, value.ToArray() );
		}
	}


	/// <summary>Gets or sets the target DataGrid.</summary>
	public DataGrid? TargetDataGrid
	{
		get => (DataGrid?)this.GetValue( TargetDataGridProperty );
		set => this.SetValue( TargetDataGridProperty, value );
	}


	/// <summary>
	/// Gets or sets whether the control operates in layout-only mode (no chip bar, column ordering and
	/// width only).
	/// Default: <c>false</c>.
	/// </summary>
	public bool IsLayoutOnlyMode
	{
		get => (bool)this.GetValue( IsLayoutOnlyModeProperty );
		set => this.SetValue( IsLayoutOnlyModeProperty, value );
	}
	
	
	/// <summary>
	/// Gets or sets the layout version for the DataGrid. When the stored version differs, persisted
	/// column display order, width, and visibility are reset to compiled defaults before initialization.
	/// </summary>
	public int LayoutVersion
	{
		get => (int)this.GetValue( LayoutVersionProperty );
		set => this.SetValue( LayoutVersionProperty, value );
	}

	/// <summary>
	/// Gets or sets the required column name that cannot be hidden (single column).
	/// Obsolete: Use RequiredColumns property instead to support multiple required columns.
	/// </summary>
	[Obsolete( "Use RequiredColumns property instead to support multiple required columns" )]
	public string RequiredColumn
	{
		get => (string)this.GetValue( RequiredColumnProperty );
		set => this.SetValue( RequiredColumnProperty, value );
	}
	#endregion


	#region Constructor

	public ColumnVisibilityControl()
	{
		this.InitializeComponent();
	}


	/// <summary>Handle changes to the RequiredColumn property value.</summary>
	private static void OnRequiredColumnChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
	{
		// The legacy single-column property is forwarded to RequiredColumns so that the lookup set
		// is refreshed; a null value is ignored.
		if ( d is ColumnVisibilityControl control && e.NewValue is string columnName )
			control.RequiredColumns = new[] { columnName };
	}


	/// <summary>Keeps the required-column lookup set in step with the RequiredColumns property value.</summary>
	private static void OnRequiredColumnsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
	{
		if ( d is ColumnVisibilityControl control )
			control._requiredColumnsSet = e.NewValue is IEnumerable<string> columns
				? new HashSet<string>( columns )
				: new HashSet<string>();
	}
	#endregion


	#region Initialization Methods

	/// <summary>
	/// Initializes the column visibility control with the target DataGrid.
	/// </summary>
	/// <param name="dataGrid">The DataGrid to manage.</param>
	/// <param name="settingsIdentifier">Optional settings identifier. If provided, updates the SettingsIdentifier property.</param>
	/// <param name="requiredColumns">Optional collection of columns that cannot be hidden. If provided, updates the RequiredColumns property.</param>
	public void Initialize( DataGrid dataGrid, string? settingsIdentifier = null, IEnumerable<string>? requiredColumns = null )
	{
		if ( dataGrid == null )
			throw new ArgumentNullException( nameof( dataGrid ) );

		// Update properties if parameters are provided
		if ( !string.IsNullOrEmpty( settingsIdentifier ) )
			this.SettingsIdentifier = settingsIdentifier;

		if ( requiredColumns != null )
			this.RequiredColumns = requiredColumns;

		this.TargetDataGrid = dataGrid;
		this.InitializeInternal();
	}


	/// <summary>
	/// Initializes the column visibility control with the target DataGrid (legacy method with single required column).
	/// Obsolete: Use Initialize(DataGrid, string, IEnumerable&lt;string&gt;) instead.
	/// </summary>
	[Obsolete( "Use Initialize(DataGrid, string, IEnumerable<string>) instead" )]
	public void Initialize( DataGrid dataGrid, string? settingsIdentifier, string? requiredColumn )
	{
		// A null or empty name means no required columns, not a column named "".
		var requiredColumns = string.IsNullOrEmpty( requiredColumn ) ? Array.Empty<string>() : new[] { requiredColumn };
		this.Initialize( dataGrid, settingsIdentifier, requiredColumns );
	}
	#endregion


	#region Public Methods

	/// <summary>
	/// Saves the current column visibility settings.
	/// </summary>
	public void SaveSettings()
	{
		// Dropping any pending debounce stops a queued save from running a second time after this
		// explicit save.
		this._saveTimer?.Dispose();
		this._saveTimer = null;
		if ( this.IsLayoutOnlyMode )
		{
			(this._columnManager as ColumnVisibilityManager)?.SaveLayoutSettings();
		}
		else
		{
			this._columnManager?.SaveColumnVisibilitySettings();
		}
	}


	/// <summary>
	/// Schedules a settings save after a delay, resetting the timer on each call.
	/// </summary>
	private void ScheduleDelayedSave()
	{
		this._saveTimer?.Dispose();
		// A one-shot timer that each call replaces, so a burst of changes produces one save, 1000
		// ms after the last one. The callback runs on a pool thread and is marshalled to the UI
		// thread.
		this._saveTimer = new Timer(
			_ => this.Dispatcher.BeginInvoke( this.SaveSettings ),
			null,
			DEBOUNCE_DELAY_MS,
			Timeout.Infinite );
	}


	/// <summary>
	/// Cleans up event handlers and resources.
	/// </summary>
	public void Cleanup()
	{
		this.DetachGridHandlers();
		this._saveTimer?.Dispose();
		this._saveTimer = null;
		// Handlers are detached before the list is cleared, since the items outlive this control's
		// bookkeeping.
		foreach ( var item in this._filteredColumnVisibilityItems )
			item.PropertyChanged -= this.OnColumnVisibilityItemChanged;

		this._columnManager = null;
		this._filteredColumnVisibilityItems.Clear();
		// The required set is emptied as well, so a later Initialize must be given the required
		// columns again.
		this._requiredColumnsSet.Clear();
		this.ColumnChipBar.ItemsSource = null;
		this._isInitialized = false;
	}


	/// <summary>
	/// Sets the settings manager for this control.
	/// </summary>
	/// <param name="settingsManager">The settings manager to use.</param>
	public void SetSettingsManager( UserSettingsManager settingsManager )
	{
		this._sharedSettingsManager = settingsManager;

		// If already initialized, preserve current visibility states and recreate the manager
		if ( this._columnManager != null && !string.IsNullOrEmpty( this.SettingsIdentifier ) )
		{
			// Unsubscribe from old manager
			foreach ( var item in this._filteredColumnVisibilityItems )
				item.PropertyChanged -= this.OnColumnVisibilityItemChanged;

			// Preserve current visibility states
			var currentVisibilityStates = new Dictionary<string, bool>();
			// The on-screen state is captured by header, because the new manager reloads from
			// settings and could disagree with it.
			foreach ( var item in this._filteredColumnVisibilityItems )
				currentVisibilityStates[ item.Header ] = item.IsVisible;

			// Recreate the column manager with the new settings manager
			this._columnManager = new ColumnVisibilityManager( this._sharedSettingsManager );
			this._columnManager.InitializeColumnVisibility( this.SettingsIdentifier, this.TargetDataGrid!, this.RequiredColumns );

			// Recreate filtered collection
			this.CreateFilteredColumnItems();

			// Restore visibility states
			foreach ( var item in this._filteredColumnVisibilityItems )
			{
				if ( currentVisibilityStates.TryGetValue( item.Header, out var isVisible ) )
					item.SetValue( isVisible, null );
			}

			// Subscribe to visibility changes on the recreated items
			foreach ( var item in this._filteredColumnVisibilityItems )
				item.PropertyChanged += this.OnColumnVisibilityItemChanged;

			this.UpdateToggleLabelColor();
		}
	}
	#endregion


	#region Private Methods

	private void InitializeInternal()
	{
		// Without an identifier there is nowhere to persist to, so the control stays
		// uninitialized.
		if ( string.IsNullOrEmpty( this.SettingsIdentifier ) )
			return;

		// Clean up any existing initialization
		if ( this._isInitialized )
			this.CleanupPreviousInitialization();

		try
		{
			// Version check BEFORE creating manager, so the fresh settings are loaded
			if ( this.LayoutVersion > 0 )
				this._sharedSettingsManager?.ResetDataGridLayoutIfOutdated( this.SettingsIdentifier!, this.LayoutVersion );

			// Create the column manager with shared settings or fallback to default constructor
			if ( this.IsLayoutOnlyMode )
			{
				this.ChipBarPanel.Visibility = Visibility.Collapsed;
				this._columnManager = this._sharedSettingsManager != null
					? new ColumnVisibilityManager( this._sharedSettingsManager )
					: new ColumnVisibilityManager();
				this._columnManager.InitializeForLayoutOnly( this.SettingsIdentifier!, this.TargetDataGrid! );
			}
			else
			{
				this._columnManager = this._sharedSettingsManager != null
					? new ColumnVisibilityManager( this._sharedSettingsManager )
					: new ColumnVisibilityManager();
				this._columnManager.InitializeColumnVisibility( this.SettingsIdentifier!, this.TargetDataGrid!, this.RequiredColumns );

				// Create filtered column items (exclude required columns)
				this.CreateFilteredColumnItems();

				// Subscribe to visibility changes for persistence, but exclude required columns
				foreach ( var item in this._filteredColumnVisibilityItems )
					item.PropertyChanged += this.OnColumnVisibilityItemChanged;

				this.UpdateToggleLabelColor();
			}

			// These handlers and the width subscriptions are removed first, so initializing twice
			// on the same grid subscribes them once.
			this.DetachGridHandlers();
			this.TargetDataGrid!.ColumnReordered += this.DataGrid_ColumnChanged;
			this.TargetDataGrid!.ColumnDisplayIndexChanged += this.DataGrid_ColumnChanged;

			// Subscribe to width changes on each column
			foreach ( var column in this.TargetDataGrid!.Columns )
			{
				// Width has no change event on DataGridColumn; a property descriptor is used to
				// observe it per column. Columns added later are not observed.
				System.ComponentModel.DependencyPropertyDescriptor
					.FromProperty( DataGridColumn.WidthProperty, column.GetType() )?
					.AddValueChanged( column, this.DataGridColumn_WidthChanged );
			}

			// Set last, so grid events raised while the saved layout is applied above do not
			// schedule a save.
			this._isInitialized = true;
		}
		catch ( Exception ex )
		{
			// Errors are shown rather than rethrown, and _isInitialized stays false, so grid
			// events schedule no saves.
			BoostMessageBox.Show(
				$"Error initializing column visibility: {ex.Message}",
				"Initialization Error",
				BoostMessageBoxType.Warning );
		}
	}


	/// <summary>
	/// Removes the grid and column-width handlers from the target DataGrid.
	/// </summary>
	private void DetachGridHandlers()
	{
		if ( this.TargetDataGrid == null )
			return;

		this.TargetDataGrid.ColumnReordered -= this.DataGrid_ColumnChanged;
		this.TargetDataGrid.ColumnDisplayIndexChanged -= this.DataGrid_ColumnChanged;
		foreach ( var column in this.TargetDataGrid.Columns )
		{
			System.ComponentModel.DependencyPropertyDescriptor
				.FromProperty( DataGridColumn.WidthProperty, column.GetType() )?
				.RemoveValueChanged( column, this.DataGridColumn_WidthChanged );
		}
	}


	/// <summary>
	/// Cleans up previous initialization state.
	/// </summary>
	private void CleanupPreviousInitialization()
	{
		foreach ( var item in this._filteredColumnVisibilityItems )
			item.PropertyChanged -= this.OnColumnVisibilityItemChanged;

		this._filteredColumnVisibilityItems.Clear();
		this.ColumnChipBar.ItemsSource = null;
		this._columnManager = null;
		this._isInitialized = false;
	}


	/// <summary>
	/// Creates the filtered column items collection excluding required columns.
	/// </summary>
	private void CreateFilteredColumnItems()
	{
		if ( this._columnManager == null )
			return;

		// Create filtered collection excluding required columns using HashSet for efficient lookups
		this._filteredColumnVisibilityItems = new System.Collections.ObjectModel.ObservableCollection<ColumnVisibilityItem>(
			this._columnManager.ColumnVisibilityItems
				.Where( item => !this._requiredColumnsSet.Contains( item.Header ) ) );
		this.ColumnChipBar.ItemsSource = this._filteredColumnVisibilityItems;
	}


	/// <summary>
	/// Toggles the chip bar panel expanded/collapsed state and updates the chevron icon.
	/// </summary>
	private void ToggleChipBar_Click( object sender, MouseButtonEventArgs e )
	{
		var isExpanding = this.ChipBorder.Visibility != Visibility.Visible;
		this.ChipBorder.Visibility = isExpanding ? Visibility.Visible : Visibility.Collapsed;
		this.ChipChevron.Kind = isExpanding ? PackIconKind.ChevronDown : PackIconKind.ChevronRight;
	}


	/// <summary>
	/// Expands the column chip bar if not already expanded.
	/// </summary>
	public void ExpandChipBar()
	{
		if ( this.IsLayoutOnlyMode )
			return;
		
		this.ChipBorder.Visibility = Visibility.Visible;
		this.ChipChevron.Kind = PackIconKind.ChevronDown;
	}


	/// <summary>
	/// Handles column visibility changes.
	/// </summary>
	private void OnColumnVisibilityItemChanged( object? sender, PropertyChangedEventArgs e )
	{
		if (e.PropertyName != nameof( ColumnVisibilityItem.IsVisible ))
			return;

		this.ScheduleDelayedSave();
		this.UpdateToggleLabelColor();
	}


	/// <summary>
	/// Updates the toggle label, chevron and border colors based on whether any column is hidden.
	/// Error color when one or more columns are hidden, brand colors when all visible.
	/// </summary>
	private void UpdateToggleLabelColor()
	{
		// Only the chip items are checked; hidden required columns do not turn the label red.
		var anyHidden = this._filteredColumnVisibilityItems.Any( c => !c.IsVisible );
		
		var textBrush = anyHidden ? (Brush)this.FindResource( "Brand.Error.Brush" ) : (Brush)this.FindResource( "Brand.Text.Secondary.Brush" );
		var borderBrush = anyHidden ? (Brush)this.FindResource( "Brand.Error.Brush" ) : (Brush)this.FindResource( "Brand.Primary.Brush" );

		this.ToggleLabel.Foreground = textBrush;
		this.ChipChevron.Foreground = textBrush;
		this.ToggleBorder.BorderBrush = borderBrush;
	}


	/// <summary>
	/// Handles DataGrid column order changes.
	/// </summary>
	private void DataGrid_ColumnChanged( object? sender, DataGridColumnEventArgs e )
	{
		if ( this._isInitialized )
			this.ScheduleDelayedSave();
	}


	/// <summary>
	/// Handles DataGrid column width changes.
	/// </summary>
	private void DataGridColumn_WidthChanged( object? sender, EventArgs e )
	{
		if ( this._isInitialized )
			this.ScheduleDelayedSave();
	}
	#endregion


	#region Private Fields

	/// <summary>
	/// Debounce window, in milliseconds, for layout and visibility saves.
	/// </summary>
	private static readonly int DEBOUNCE_DELAY_MS = 1000;

	private IColumnVisibilityManager? _columnManager;
	private bool _isInitialized;
	private Timer? _saveTimer;
	private UserSettingsManager? _sharedSettingsManager;
	private HashSet<string> _requiredColumnsSet = new( );
	private ObservableCollection<ColumnVisibilityItem> _filteredColumnVisibilityItems = [];
	#endregion

}
