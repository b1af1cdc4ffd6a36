/*
 * Shows adjustment types from the organization API in a FilterGrid and turns the user's ticks into
 * comma-delimited values or display names. A client must be supplied through the constructor or
 * Initialize before LoadTypesAsync, which otherwise throws. Selections asked for before the types
 * arrive are kept as a raw pending string. That string is applied once loading finishes on the
 * dispatcher, or when the control's Loaded event fires after loading. Until then, the getters
 * report the pending string instead of the grid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Boost.App.Core.Interfaces;
using Boost.App.UI.Controls;


namespace Boost.App.Reports.Components
{
	/// <summary>
	/// FilterGrid wrapper for the EnterpriseManager adjustment-type reference data.
	/// Loads from <see cref="IOrganizationApiClient"/> at runtime; no DB context required.
	/// </summary>
	public partial class AdjustmentTypeSelector : UserControl
	{
		#region Fields

		private IOrganizationApiClient? apiClient;
		private List<AdjustmentTypeModel>? adjustmentTypeList;
		/// <summary>
		/// Raw comma-delimited values waiting for the types to load; a later request overwrites an
		/// earlier one, and the field is cleared once applied.
		/// </summary>
		private string? pendingTypeSelection;
		/// <summary>
		/// Set only on the UI thread after the grid has items, so every pending selection applied
		/// after it has rows to match.
		/// </summary>
		private bool typesLoaded;

		#endregion


		#region Properties

		/// <summary>Whether the control has been given an API client.</summary>
		public bool IsInitialized { get; private set; }
		
		#endregion
		
		
		public AdjustmentTypeSelector()
		{
			this.InitializeComponent();
			// Covers a load that finished before the control entered the visual tree, by re-trying
			// the pending selection then.
			this.Loaded += this.OnControlLoaded;
		}

		public AdjustmentTypeSelector(IOrganizationApiClient apiClient) : this()
		{
			this.apiClient = apiClient ?? throw new ArgumentNullException( nameof( apiClient ) );
			this.IsInitialized = true;
		}


		#region Public Methods

		public async Task LoadTypesAsync()
		{
			this.ValidateInitialization();

			// A load has already filled the grid, so no API call is made; only any selection
			// requested since is applied.
			if ( this.typesLoaded && this.FilterGrid.ItemsSource is { Count: > 0 } )
			{
				this.ApplyPendingSelectionIfNeeded();
				return;
			}

			await this.LoadTypesFromApiAsync();
		}

		
		public void Initialize(IOrganizationApiClient apiClient)
		{
			this.apiClient = apiClient ?? throw new ArgumentNullException( nameof( apiClient ) );
			this.IsInitialized = true;
		}
		
		
		public void Reset()
		{
			// After a reset, the next LoadTypesAsync fetches again and new selection requests go
			// back to pending.
			this.typesLoaded           = false;
			this.pendingTypeSelection  = null;
			this.FilterGrid.ItemsSource = null;
			this.adjustmentTypeList?.Clear();
		}


		public void SelectAll() => this.FilterGrid.SelectAll();
		public int  AssignTabOrder( int startIndex ) => this.FilterGrid.AssignTabOrder( startIndex );


		/// <summary>Returns selected type values as a comma-delimited string.</summary>
		public string GetSelectedTypes()
		{
			if ( !this.IsInitialized )
				return string.Empty;

			// Returned unchanged, so "3, 7" comes back with its space, not in the normalised form
			// the grid would give.
			if ( !this.typesLoaded && !string.IsNullOrEmpty( this.pendingTypeSelection ) )
				return this.pendingTypeSelection;

			return string.Join( ",", this.FilterGrid.GetSelectedValues() );
		}


		/// <summary>Returns selected type names as a joined display string.</summary>
		public string GetSelectedTypeNames()
		{
			// With no pending selection and nothing loaded yet, the grid and list are empty, so
			// the result is still an empty string.
			if ( !this.IsInitialized || (!this.typesLoaded && !string.IsNullOrEmpty( this.pendingTypeSelection )) )
				return string.Empty;

			// Names follow list order, not selection order: ticking "7" then "3" gives the
			// description for 3 first.
			var selectedValues = new HashSet<string>( this.FilterGrid.GetSelectedValues() );
			var selectedNames  = (this.adjustmentTypeList ?? new List<AdjustmentTypeModel>())
				.Where( a => selectedValues.Contains( a.SeqNum ) )
				.Select( a => a.Description );

			return string.Join( ", ", selectedNames );
		}

		
		public bool AreAllTypesSelected()
		{
			if ( !this.IsInitialized || !this.typesLoaded )
				return false;

			return this.FilterGrid.AreAllSelected;
		}


		public void SelectTypesByValue( string typeValues )
		{
			// An empty request neither selects anything nor clears an existing pending selection.
			if ( string.IsNullOrEmpty( typeValues ) || !this.IsInitialized )
				return;

			if ( !this.typesLoaded )
			{
				this.pendingTypeSelection = typeValues;
				return;
			}

			// Trimmed and empty parts dropped: "3, ,7" selects "3" and "7".
			this.FilterGrid.SetSelectedValues(
				typeValues.Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ) );
		}

		#endregion


		#region Event Handlers

		private void OnControlLoaded( object sender, RoutedEventArgs e )
		{
			this.ApplyPendingSelectionIfNeeded();
		}

		#endregion


		#region Private Methods

		private void ValidateInitialization()
		{
			if ( !this.IsInitialized )
				throw new InvalidOperationException(
					"AdjustmentTypeSelector is not initialized. Call Initialize() first." );

			if ( this.apiClient == null )
				throw new InvalidOperationException(
					"Cannot load adjustment types: API client is not initialized. Call Initialize() first." );
		}


		private async Task LoadTypesFromApiAsync()
		{
			// Non-null here because LoadTypesAsync, the only caller, runs ValidateInitialization
			// first.
			var types = await this.apiClient!.GetAdjustmentTypesAsync();

			// Sorted before SeqNum becomes a string. The string SeqNum is the value
			// GetSelectedTypeNames matches grid selections against.
			this.adjustmentTypeList = types
				.OrderBy( a => a.SeqNum )
				.Select( a => new AdjustmentTypeModel
				{
					SeqNum      = a.SeqNum.ToString(),
					Description = a.Description.ToUpper()
				} )
				.ToList();

			// The grid is touched only through the dispatcher, because the awaited API call may
			// resume off the UI thread.
			await this.Dispatcher.InvokeAsync( () =>
			{
				this.FilterGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<SelectableFilterItem>(
					this.adjustmentTypeList.Select( a => new SelectableFilterItem
					{
						Value       = a.SeqNum,
						DisplayText = a.Description
					} ) );
				this.typesLoaded = true;
				this.ApplyPendingSelectionIfNeeded();
			} );
		}


		private void ApplyPendingSelectionIfNeeded()
		{
			if ( string.IsNullOrEmpty( this.pendingTypeSelection ) || !this.typesLoaded )
				return;
			
			try
			{
				this.FilterGrid.SetSelectedValues(
					this.pendingTypeSelection.Split( ',',
						StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ) );
				// Cleared only after SetSelectedValues succeeds; if it throws, the selection stays
				// pending and is tried again on the next load or Loaded event.
				this.pendingTypeSelection = null;
			}
			catch ( Exception ) { }
		}
		#endregion


		public class AdjustmentTypeModel
		{
			public string SeqNum      { get; init; } = string.Empty;
			public string Description { get; init; } = string.Empty;
		}
	}
}
