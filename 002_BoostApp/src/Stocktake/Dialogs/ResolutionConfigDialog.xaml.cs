using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Api;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;

namespace Boost.App.Stocktake.Dialogs;

/// <summary>
/// Configure Resolution - the guided dialog that lets a staff member configure what happens to a single
/// scanned stocktake item and routes it to the next step from their answer. Two outcomes only: save an
/// Adjustment configuration, or save a Found on ZENLAVO configuration (stores the rules the worker later
/// turns into a receive or adjust).
///
/// The flow step state machine lives in ResolutionDialogStateMachine (pure logic).
/// </summary>
public partial class ResolutionConfigDialog : BrandWindow
{
	/// <summary>
	/// One step of the dialog's guided flow: title + whether it's the current / already-completed step.
	/// </summary>
	private sealed record StepChip(string Title, bool IsCurrent, bool IsDone);

	private const string AdjustmentConfigSettingsName = "Stocktake/AdjustmentConfig";
	private const string LastAdjustmentTypeSeqNumKey = "LastAdjustmentTypeSeqNum";

	public ResolutionConfig? Result { get; private set; }

	private readonly ResolutionConfigRequest _request;
	private readonly IStocktakeCloudApiClient _apiClient;
	private readonly IOrganizationApiClient _orgApiClient;
	private readonly UserSettingsManager _settingsManager = new();
	private readonly ResolutionDialogStateMachine _machine;
	private readonly AdjustmentStepViewModel _adjustment;
	private readonly FoundInventoryConfig? _savedFound;

	// One receive form per (product, color) tuple, cached for the whole dialog session. Switching products
	// and coming back returns the same form instance with everything already typed intact. A different
	// product or color gets its own form; nothing is shared.
	private readonly Dictionary<(int PriceListSeqNum, int? ColorSeqNum), ReceiveFormViewModel> _receiveForms = [];

	private ReceiveFormViewModel? _receiveForm;            // Receive on ZENLAVO form
	private ZenlavoProductRecord? _selectedProduct;           // Chosen roll product (search result or saved)
	private ZenlavoProductColor? _selectedColor;              // Chosen color
	private List<StoreInfo>? _stores;
	private DateOnly? _closedThrough;

	public ResolutionConfigDialog(ResolutionConfigRequest request, IStocktakeCloudApiClient apiClient, IOrganizationApiClient orgApiClient)
	{
		_request = request;
		_apiClient = apiClient;
		_orgApiClient = orgApiClient;

		var resolution = request.Resolution;
		var (entryMode, adjustmentKind) = ResolutionDialogStateMachine.MapEntry(request.SelectedResolution);

		// The saved found configuration is used only when entering in Found mode. The adjustment
		// entry ignores it.
		_savedFound = entryMode == ResolutionDialogEntryMode.FoundInventory ? resolution.ResolutionConfig?.FoundInventory : null;
		_machine = new ResolutionDialogStateMachine(
			entryMode,
			resolution.PriceListSeqNum,
			resolution.ColorSeqNum,
			_savedFound?.PriceListSeqNum);

		// A saved adjustment is passed only for the adjustment-only entry.
		var savedAdjustment = entryMode == ResolutionDialogEntryMode.AdjustmentOnly ? resolution.ResolutionConfig?.Adjustment : null;
		_adjustment = new AdjustmentStepViewModel(resolution, adjustmentKind, request.OverrideAdjustmentAmount, request.PairedMoveContext, request.Defaults, savedAdjustment,
			ResolutionDialogStateMachine.AdjustmentStepNote(entryMode, request.Note));

		InitializeComponent();

		AdjustmentPanel.DataContext = _adjustment;
		// The date is shown as dd/MM/yy, while DateVar is read back as yyyyMMdd by
		// ParseAdjustmentDate.
		AdjustmentDateInput.SetText(_adjustment.AdjustmentDate?.ToString("dd/MM/yy") ?? string.Empty);
		AdjustmentItemText.Text = $"{resolution.RollItemNum} - {resolution.StyleDesc}";
		AdjustmentItemDetailText.Text = $"{resolution.ProdCode} | {resolution.Supplier} | {resolution.Location}";

		PopulateSummary();
		RenderStep();

		if (_request.ReadOnly)
		{
			// The read-only entry point: show the stored configuration and save nothing. The ZENLAVO
			// journal closed date is not fetched for this path.
			ShowReadOnly(storeLabels: null);
			// This runs after the window loads, so the first render shows bare store numbers until
			// the labels arrive and ShowReadOnly runs again.
			Loaded += async (_, _) => await LoadReadOnlyStoreLabelsAsync();
		}
		else
		{
			// Populate the async dropdown / field sources here - after InitializeComponent().
			Loaded += async (_, _) => await Task.WhenAll(
				LoadAdjustmentTypesGuardedAsync(),
				LoadJournalClosedDateAsync());
		}
	}

	/// <summary>
	/// Configure Resolution opened read-only (<see cref="ResolutionConfigRequest.ReadOnly"/>): the
	/// summary and the saved configuration are all that are shown, with the reason a run is locked when
	/// there is one - only the Close button is left.
	/// </summary>
	private void ShowReadOnly(IReadOnlyDictionary<int, string>? storeLabels)
	{
		SummaryPanel.Visibility = Visibility.Visible;
		ColorSelectPanel.Visibility = Visibility.Collapsed;
		ProductSearchPanel.Visibility = Visibility.Collapsed;
		ReceiveFormPanel.Visibility = Visibility.Collapsed;
		AdjustmentPanel.Visibility = Visibility.Collapsed;

		LockedReasonText.Text = _request.ReadOnlyReason ?? string.Empty;
		// The locked panel appears only when a reason is supplied.
		LockedPanel.Visibility = string.IsNullOrEmpty(_request.ReadOnlyReason) ? Visibility.Collapsed : Visibility.Visible;

		var saved = _request.Resolution.ResolutionConfig?.FoundInventory;
		SavedConfigItems.ItemsSource = saved is not null ? SavedConfigurationSummary.Describe(saved, storeLabels) : null;
		SavedConfigPanel.Visibility = saved is not null ? Visibility.Visible : Visibility.Collapsed;

		RoutingMessage.Visibility = Visibility.Collapsed;
		StepperItems.Visibility = Visibility.Collapsed;
		BackButton.Visibility = Visibility.Collapsed;
		NextButton.Visibility = Visibility.Collapsed;
		CancelButton.Content = "Close";
		Title = "Configure Resolution - Saved configuration";
	}

	/// <summary>
	/// Resolving the store labels needs the store list, which a read-only run does not
	/// otherwise load. It is best effort: a failed fetch leaves every row on its store number.
	/// </summary>
	private async Task LoadReadOnlyStoreLabelsAsync()
	{
		try
		{
			_stores ??= await _orgApiClient.GetStoresAsync();
			// ToDictionary throws on a duplicate key, so stores are grouped by code first and the
			// first store's label is kept. For example, two stores with code 3 yield one entry for
			// 3.
			ShowReadOnly(_stores
				.GroupBy(s => s.StoreCode)
				.ToDictionary(g => g.Key, g => g.First().GuiStore));
		}
		catch (Exception ex)
		{
			AppLog.Warn($"The store list could not be loaded for a read-only resolution: {ex.Message}");
		}
	}

	/// <summary>
	/// Step 1 - the resolution summary read-out. Every field is the stocktake item as scanned,
	/// read-only; nothing here is editable.
	/// </summary>
	private void PopulateSummary()
	{
		var res = _request.Resolution;
		SummaryLocation.Text = res.Location;
		SummaryRollItemNum.Text = res.RollItemNum;
		SummaryStyleDesc.Text = res.StyleDesc;
		SummaryColor.Text = res.Color;
		SummaryProdCode.Text = res.ProdCode;
		SummarySupplier.Text = res.Supplier;
		SummaryUnit.Text = res.Unit;

		if (!string.IsNullOrEmpty(_request.Note))
		{
			NotePanel.Content = _request.Note;
			NotePanel.Visibility = Visibility.Visible;
		}
		UpdateRoutingMessage();
	}

	/// <summary>
	/// Hints at what pressing Next on the summary step will do.
	/// </summary>
	private void UpdateRoutingMessage()
	{
		RoutingMessage.Text = _machine.SummaryRoutingMessage;
	}

	/// <summary>
	/// The ZENLAVO business journal posting-closed date, for the date inputs' lower bound. Best effort -
	/// a failed fetch is logged rather than failing the dialog.
	/// </summary>
	private async Task LoadJournalClosedDateAsync()
	{
		try
		{
			// A closed date supplied with the request wins, and ZENLAVO is asked only when the
			// request has none.
			_closedThrough = _request.ClosedThrough ?? await _apiClient.GetJournalClosedDateAsync(_request.SessionId);
		}
		catch (Exception ex)
		{
			AppLog.Error("The ZENLAVO journal closed date could not be loaded for the Configure dialog", ex);
			return;
		}

		_adjustment.ClosedThrough = _closedThrough;
		// This covers forms built while the fetch was in flight. Forms built later copy
		// _closedThrough in BuildReceiveFormAsync.
		foreach (var receiveForm in _receiveForms.Values)
			receiveForm.ClosedThrough = _closedThrough;
	}

	/// <summary>
	/// Populates the adjustment-type picker from ZENLAVO and pre-selects the staff member's last choice.
	/// Only Type=Quantity rows are offered. Failures are shown as a warning so Adjustment stays usable.
	/// </summary>
	private async Task LoadAdjustmentTypesGuardedAsync()
	{
		try
		{
			var types = (await _orgApiClient.GetAdjustmentTypesAsync())
				.Where(t => t.Type.Equals("Quantity", StringComparison.OrdinalIgnoreCase))
				.Select(t => new AdjustmentTypeChoice(t.SeqNum, t.Description))
				.ToList();
			_adjustment.AdjustmentTypes = types;

			// With no Quantity types the picker stays empty and no type is preselected.
			if (types.Count == 0)
			{
				return;
			}

			var saved = _settingsManager.LoadWindowSettings(AdjustmentConfigSettingsName);
			// A default of 0 is passed when nothing was stored, and InitialTypeChoice decides what
			// that selects.
			var lastSeqNum = UserSettingsManager.GetValue(saved, LastAdjustmentTypeSeqNumKey, 0);
			_adjustment.SelectedAdjustmentType = _adjustment.InitialTypeChoice(types, lastSeqNum);
		}
		catch (Exception ex)
		{
			StocktakeDialogs.Show("The adjustment types could not be loaded.", "Adjustment Types Unavailable", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, ex);
		}
	}

	// ---------------------------------------------------------------------------------------------
	// Navigation
	// ---------------------------------------------------------------------------------------------

	private async void NextButton_Click(object sender, RoutedEventArgs e)
	{
		// Both buttons stay disabled across the awaited lookups so a second click cannot start a
		// parallel navigation. The finally block re-enables them even after an error or an early
		// return.
		NextButton.IsEnabled = false;
		BackButton.IsEnabled = false;
		try
		{
			switch (_machine.CurrentStep)
			{
				case ResolutionDialogStep.Summary:
					await NavigateFromSummaryAsync();
					break;
				case ResolutionDialogStep.ColorSelect:
					await NavigateFromColorSelectAsync();
					break;
				case ResolutionDialogStep.ProductSearch:
					await NavigateFromProductSearchAsync();
					break;
				case ResolutionDialogStep.ReceiveForm:
					SaveReceiveForm();
					break;
				case ResolutionDialogStep.Adjustment:
					SaveAdjustment();
					break;
			}
		}
		catch (Exception ex)
		{
			StocktakeDialogs.Show("Something went wrong.", "Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, ex);
		}
		finally
		{
			NextButton.IsEnabled = true;
			BackButton.IsEnabled = true;
		}
	}

	private void BackButton_Click(object sender, RoutedEventArgs e)
	{
		if (!_machine.CanGoBack)
		{
			return;
		}

		_machine.MoveBack();
		RenderStep();
		// PrefillProductSearch only fills an empty box, so it won't clobber a search already typed.
		if (_machine.CurrentStep == ResolutionDialogStep.ProductSearch && string.IsNullOrWhiteSpace(ProductSearchBox.Text))
		{
			PrefillProductSearch();
		}
	}

	private void PrefillProductSearch()
	{
		var res = _request.Resolution;
		// For example, roll "R12", style "Berber" and colour "Oat" prefill "R12 BERBER OAT". Trim
		// removes the edge spaces left by blank leading or trailing parts.
		ProductSearchBox.Text = $"{res.RollItemNum} {res.StyleDesc} {res.Color}".Trim().ToUpperInvariant();
	}

	/// <summary>
	/// The summary step's Next button: route to the next step, loading product/color data first when
	/// the next step is the color picker or the receive form - otherwise just move on to the product search.
	/// </summary>
	private async Task NavigateFromSummaryAsync()
	{
		var target = _machine.PeekNext();

		if (target == ResolutionDialogStep.ColorSelect)
		{
			Mouse.OverrideCursor = Cursors.Wait;
			var loaded = await LoadProductForColorPickerAsync();
			Mouse.OverrideCursor = null;
			if (!loaded)
			{
				return;
			}
			_machine.MoveNext();
			RenderStep();
			return;
		}

		if (target == ResolutionDialogStep.ReceiveForm)
		{
			// Either resume the saved product, or reuse the item's own product and color from ZENLAVO.
			Mouse.OverrideCursor = Cursors.Wait;
			// When the saved product is resumed, the saved seq nums are used. Otherwise the item's
			// own price list and colour seq nums are used.
			var loaded = _machine.ResumesSavedProduct
				? await LoadSavedProductAsync()
				: await LoadProductByColorSeqNumAsync();
			// The loaders clear the cursor themselves before any popup, and this clears it again
			// for the silent failure paths.
			if (!loaded)
			{
				Mouse.OverrideCursor = null;
				return;
			}

			// The form is built before MoveNext, so a failure inside the build leaves the dialog
			// on the summary step.
			await BuildReceiveFormAsync();
			Mouse.OverrideCursor = null;
			_machine.MoveNext();
			RenderStep();
			return;
		}

		_machine.MoveNext();
		RenderStep();
		PrefillProductSearch();
	}

	/// <summary>
	/// Whether an ZENLAVO failure is the definitive "no record at that seq num" answer (HTTP 404/NOT_FOUND),
	/// as opposed to any other failure - which says nothing about whether the item still exists in ZENLAVO.
	/// </summary>
	private static bool IsNotInZenlavo(ApiCallResult<ZenlavoProductRecord> result)
		=> result.StatusCode == 404 && result.ErrorCode == "NOT_FOUND";

	/// <summary>
	/// A staff-readable explanation; the exception details are not shown.
	/// </summary>
	private static void ShowLookupFailed(ApiCallResult<ZenlavoProductRecord> result)
	{
		const string summary = "The product details could not be loaded from ZENLAVO. Select Next to try again.";
		// The server message is appended only when it has text.
		var message = string.IsNullOrWhiteSpace(result.Message) ? summary : $"{summary}\n\n{result.Message}";
		StocktakeDialogs.Show(message, "Product Lookup Failed", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, null);
	}

	/// <summary>
	/// The shared "ZENLAVO no longer has the product" handling: log why it failed, hand the flow to the
	/// search panel with its search box pre-filled, then tell the staff member.
	/// </summary>
	private void SearchForProductInstead(ApiCallResult<ZenlavoProductRecord> result, string message)
	{
		AppLog.Warn($"Stocktake resolution: {result.Message}");
		// The machine is told first, so the routing message and the next step reflect the search
		// path before MoveNext.
		_machine.ProductNotInZenlavo();
		UpdateRoutingMessage();
		_machine.MoveNext();
		RenderStep();
		PrefillProductSearch();
		StocktakeDialogs.Show(message, "Product Not in ZENLAVO", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
	}

	/// <summary>
	/// Loads the item's own product by its price list and color seq nums, with that color already chosen.
	/// </summary>
	private async Task<bool> LoadProductByColorSeqNumAsync()
	{
		var res = _request.Resolution;
		// Both seq nums are read with .Value, so this path needs the item to carry a price list
		// and a colour seq num.
		var result = await _apiClient.GetProductByColorAsync(res.PriceListSeqNum!.Value, res.ColorSeqNum!.Value);
		if (!result.Success || result.Data == null)
		{
			// A popup follows immediately - reset the busy cursor first.
			Mouse.OverrideCursor = null;
			if (IsNotInZenlavo(result))
			{
				SearchForProductInstead(result, "ZENLAVO no longer has this item's product or color. Search for the product below.");
			}
			else
			{
				ShowLookupFailed(result);
			}
			return false;
		}

		_selectedProduct = result.Data;
		// If the record's colour list lacks that seq num, the product is kept with no colour
		// chosen.
		_selectedColor = _selectedProduct.Colors.FirstOrDefault(c => c.SeqNum == res.ColorSeqNum.Value);
		return true;
	}

	/// <summary>
	/// Loads the product named by the saved found configuration - by color when a color was saved,
	/// otherwise the product alone - and pre-selects the saved color when it still matches the record.
	/// </summary>
	private async Task<bool> LoadSavedProductAsync()
	{
		var saved = _savedFound!;
		// The pattern "is > 0" treats both a null and a 0 colour seq num as "no colour saved", and
		// the product-only lookup is used then.
		var result = saved.ColorSeqNum is > 0
			? await _apiClient.GetProductByColorAsync(saved.PriceListSeqNum!.Value, saved.ColorSeqNum.Value)
			: await _apiClient.GetProductAsync(saved.PriceListSeqNum!.Value);
		if (!result.Success || result.Data == null)
		{
			Mouse.OverrideCursor = null;
			// Only a definitive not-found drops the saved product. Any other failure keeps it so
			// Next can retry the same lookup.
			if (!IsNotInZenlavo(result))
			{
				ShowLookupFailed(result);
				return false;
			}

			// The saved product is gone from ZENLAVO - drop it and ask again.
			AppLog.Warn($"Stocktake resolution: the saved product could not be reused: {result.Message}");
			// The saved product is dropped so the next Next press routes without it. RenderStep
			// redraws the stepper for the changed sequence.
			_machine.DropSavedProduct();
			UpdateRoutingMessage();
			RenderStep();
			StocktakeDialogs.Show(_machine.SavedProductUnusableMessage(colorProblem: false), "Product Lookup Failed", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return false;
		}

		_selectedProduct = result.Data;
		_selectedColor = saved.ColorSeqNum is > 0
			? _selectedProduct.Colors.FirstOrDefault(c => c.SeqNum == saved.ColorSeqNum.Value)
			: null;

		// IsSavedProductResumable decides from the colour count and whether the saved colour was
		// found. When it says no, the product is cleared and the flow falls back as if nothing had
		// been saved.
		if (!ResolutionConfigBuilders.IsSavedProductResumable(_selectedProduct.Colors.Count, _selectedColor is not null))
		{
			Mouse.OverrideCursor = null;
			_selectedProduct = null;
			_machine.DropSavedProduct();
			UpdateRoutingMessage();
			RenderStep();
			StocktakeDialogs.Show(_machine.SavedProductUnusableMessage(colorProblem: true), "Product Lookup Failed", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Loads the item's product with all of its colors for the color picker step.
	/// </summary>
	private async Task<bool> LoadProductForColorPickerAsync()
	{
		var res = _request.Resolution;
		var result = await _apiClient.GetProductAsync(res.PriceListSeqNum!.Value);
		if (!result.Success || result.Data == null)
		{
			Mouse.OverrideCursor = null;
			if (IsNotInZenlavo(result))
			{
				// The item's product has since been removed from ZENLAVO - same hand-off as
				// LoadProductByColorSeqNumAsync's own not-found branch.
				SearchForProductInstead(result, "ZENLAVO no longer has this item's product. Search for it below.");
			}
			else
			{
				ShowLookupFailed(result);
			}
			return false;
		}

		_selectedProduct = result.Data;
		ColorSelectProductName.Text = _selectedProduct.PrivateDescription;
		ColorSelectionComboBox.ItemsSource = _selectedProduct.Colors;
		// A product with no colours leaves the combo box unselected, and
		// NavigateFromColorSelectAsync then accepts a null colour.
		if (_selectedProduct.Colors.Count > 0)
		{
			ColorSelectionComboBox.SelectedIndex = 0;
		}

		return true;
	}

	/// <summary>
	/// The color picker's Next button. Does NOT reload the product record already fetched by
	/// LoadProductForColorPickerAsync - it's the same product, just with a color now chosen.
	/// </summary>
	private async Task NavigateFromColorSelectAsync()
	{
		var selectedColor = ColorSelectionComboBox.SelectedItem as ZenlavoProductColor;
		// A missing colour blocks the step only when the product actually offers colours.
		if (selectedColor == null && _selectedProduct?.Colors.Count > 0)
		{
			StocktakeDialogs.Show("Choose a color.", "Choose a Color", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return;
		}

		_selectedColor = selectedColor;

		Mouse.OverrideCursor = Cursors.Wait;
		await BuildReceiveFormAsync();
		Mouse.OverrideCursor = null;
		_machine.MoveNext();
		RenderStep();
	}

	/// <summary>
	/// The product-search panel's own Search button - a deliberate staff action, not a navigation step.
	/// </summary>
	private async void ProductSearchButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			var name = ProductSearchBox.Text.Trim();
			// An empty or whitespace-only search does nothing and shows no message.
			if (string.IsNullOrEmpty(name))
			{
				return;
			}

			ProductSearchButton.IsEnabled = false;
			Mouse.OverrideCursor = Cursors.Wait;
			var result = await _apiClient.SearchProductsAsync(name);
			// The button is re-enabled before the result is checked, so every return path below
			// leaves it usable.
			ProductSearchButton.IsEnabled = true;

			if (!result.Success || result.Data == null)
			{
				Mouse.OverrideCursor = null;
				StocktakeDialogs.Show("The product search failed or returned no results.", "Search Failed", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
				return;
			}

			Mouse.OverrideCursor = null;

			// Roll/Item only.
			var rollItemResults = result.Data
				.Where(p => p.ProductType.Equals("Roll", StringComparison.OrdinalIgnoreCase) || p.ProductType.Equals("Item", StringComparison.OrdinalIgnoreCase))
				.ToList();

			ProductSearchGrid.ItemsSource = rollItemResults;

			if (rollItemResults.Count == 0)
			{
				StocktakeDialogs.Show("No roll or item products matched your search.", "No Results", BoostMessageBoxType.Information, BoostMessageBoxButtons.OK, null);
			}
		}
		catch (Exception ex)
		{
			ProductSearchButton.IsEnabled = true;
			Mouse.OverrideCursor = null;
			StocktakeDialogs.Show("The product search failed.", "Search Failed", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, ex);
		}
	}

	private async Task NavigateFromProductSearchAsync()
	{
		if (ProductSearchGrid.SelectedItem is not ZenlavoProductRecord selectedProduct)
		{
			StocktakeDialogs.Show("Pick a product from the search results.", "Choose a Product", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return;
		}

		// The selected row's color choice lives in the ComboBox inside that row's template.
		ZenlavoProductColor? selectedColor = null;
		// The container is null when the selected row has no generated visual, and the colour then
		// stays null. That null triggers the prompt below for any product that has colours.
		if (ProductSearchGrid.ItemContainerGenerator.ContainerFromItem(selectedProduct) is DataGridRow selectedRow)
		{
			// This takes the first ComboBox in the row, which is the Color column's cell template.
			var comboBox = FindVisualChild<ComboBox>(selectedRow);
			if (comboBox?.SelectedItem is ZenlavoProductColor color)
			{
				selectedColor = color;
			}
		}

		// A product with no colours may go forward with a null colour.
		if (selectedProduct.Colors.Count > 0 && selectedColor == null)
		{
			StocktakeDialogs.Show("Choose a color for the selected product.", "Choose a Color", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return;
		}

		_selectedProduct = selectedProduct;
		_selectedColor = selectedColor;

		Mouse.OverrideCursor = Cursors.Wait;
		await BuildReceiveFormAsync();
		Mouse.OverrideCursor = null;
		_machine.MoveNext();
		RenderStep();
	}

	// ---------------------------------------------------------------------------------------------
	// Step 3 build / save - the Receive on ZENLAVO form
	// ---------------------------------------------------------------------------------------------

	private async Task BuildReceiveFormAsync()
	{
		// The key's second part is null for a product picked without a colour, so that product
		// gets a form separate from any of its coloured forms.
		var productColorKey = (_selectedProduct!.SeqNum, _selectedColor?.SeqNum);
		if (!_receiveForms.TryGetValue(productColorKey, out var form))
		{
			form = new ReceiveFormViewModel(_request.Resolution, _selectedProduct, _selectedColor, _request.ReceiveGrossCost, _request.Defaults);

			// The store list is fetched once and shared by every form and by the read-only labels.
			// A failed fetch throws out of this method before the form is cached, so the next
			// attempt builds it again.
			_stores ??= await _orgApiClient.GetStoresAsync();
			form.SetStores(_stores, _request.SessionStoreCodes);
			// The closed date may still be loading at this point. LoadJournalClosedDateAsync
			// pushes it to every cached form once it arrives, so forms built before and after that
			// moment both get it.
			form.ClosedThrough = _closedThrough;

			// Start from the saved configuration only when both the product and the colour match
			// the key exactly. A null saved colour matches only a form keyed with no colour.
			if (_savedFound is not null
				&& _savedFound.PriceListSeqNum == productColorKey.Item1
				&& _savedFound.ColorSeqNum == productColorKey.Item2)
			{
				// The saved configuration belongs to this exact product and color - start from it.
				form.ApplySaved(_savedFound);
			}

			_receiveForms[productColorKey] = form;
		}

		_receiveForm = form;
		ReceiveFormPanel.DataContext = _receiveForm;
		ReceiveDateInput.SetText(_receiveForm.AdjustmentDate?.ToString("dd/MM/yy") ?? string.Empty);
	}

	private void SaveReceiveForm()
	{
		if (_receiveForm == null)
		{
			return;
		}

		// The date box is read again here because LostFocus may not have fired before Save was
		// pressed.
		_receiveForm.AdjustmentDate = ReadOptionalDate(ReceiveDateInput);
		var error = _receiveForm.Validate();
		if (error != null)
		{
			StocktakeDialogs.Show(error, "Check the Form", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return;
		}

		Result = new ResolutionConfig { FoundInventory = _receiveForm.BuildConfig() };
		// Setting DialogResult closes the modal window, and Result is what the caller reads
		// afterwards.
		DialogResult = true;
	}

	private void SaveAdjustment()
	{
		_adjustment.AdjustmentDate = ReadOptionalDate(AdjustmentDateInput);
		var error = _adjustment.Validate();
		if (error != null)
		{
			StocktakeDialogs.Show(error, "Check the Form", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, null);
			return;
		}

		// The last-used type is remembered only on a successful save that has a type chosen.
		if (_adjustment.SelectedAdjustmentType != null)
		{
			_settingsManager.SaveWindowSettings(AdjustmentConfigSettingsName, new Dictionary<string, object>
			{
				[LastAdjustmentTypeSeqNumKey] = _adjustment.SelectedAdjustmentType.SeqNum
			});
		}

		Result = new ResolutionConfig { Adjustment = _adjustment.BuildConfig() };
		DialogResult = true;
	}

	// ---------------------------------------------------------------------------------------------
	// Switching the visible step
	// ---------------------------------------------------------------------------------------------

	private void RenderStep()
	{
		// A read-only open (see ShowReadOnly) stays on its own surface.
		if (_request.ReadOnly)
		{
			return;
		}

		SummaryPanel.Visibility = Visibility.Collapsed;
		ColorSelectPanel.Visibility = Visibility.Collapsed;
		ProductSearchPanel.Visibility = Visibility.Collapsed;
		ReceiveFormPanel.Visibility = Visibility.Collapsed;
		AdjustmentPanel.Visibility = Visibility.Collapsed;

		(_machine.CurrentStep switch
		{
			ResolutionDialogStep.Summary => SummaryPanel,
			ResolutionDialogStep.ColorSelect => ColorSelectPanel,
			ResolutionDialogStep.ProductSearch => ProductSearchPanel,
			ResolutionDialogStep.ReceiveForm => ReceiveFormPanel,
			_ => (UIElement)AdjustmentPanel
		}).Visibility = Visibility.Visible;

		BackButton.Visibility = _machine.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
		NextButton.Content = _machine.IsFinalStep ? "Save" : "Next";
		Title = $"Configure Resolution - {ResolutionDialogStateMachine.TitleOf(_machine.CurrentStep)}";

		var steps = _machine.StepSequence.ToList();
		// If the current step is not in the sequence, the index is -1, so no chip is marked
		// current or done.
		var currentIndex = steps.IndexOf(_machine.CurrentStep);
		// Chips are numbered from 1. For example, with the current step third of four, chips 1 and
		// 2 are done, 3 is current and 4 is pending.
		StepperItems.ItemsSource = steps.Select((step, i) => new StepChip($"{i + 1}. {ResolutionDialogStateMachine.TitleOf(step)}", i == currentIndex, i < currentIndex)).ToList();
	}

	/// <summary>
	/// Reject anything that isn't an 8-digit YYYYMMDD calendar date.
	/// </summary>
	private static DateTime? ParseAdjustmentDate(string? dateVar)
	{
		// The length check rejects inputs such as "2024115" before the exact parse runs.
		if (string.IsNullOrEmpty(dateVar) || dateVar.Length != 8)
		{
			return null;
		}

		return DateTime.TryParseExact(dateVar, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
			? parsed
			: null;
	}

	// ---------------------------------------------------------------------------------------------
	// DateInput bindings
	// ---------------------------------------------------------------------------------------------

	private void ReceiveDateInput_LostFocus(object sender, RoutedEventArgs e)
	{
		if (_receiveForm != null)
		{
			_receiveForm.AdjustmentDate = ReadOptionalDate(ReceiveDateInput);
		}
	}

	private void AdjustmentDateInput_LostFocus(object sender, RoutedEventArgs e)
	{
		_adjustment.AdjustmentDate = ReadOptionalDate(AdjustmentDateInput);
	}

	/// <summary>
	/// A date earlier than the minimum adjustment date is treated as "no date entered", so staff
	/// reach the dialog's own validation message.
	/// </summary>
	private static DateTime? ReadOptionalDate(DateInputWithLabel input)
	{
		var parsed = ParseAdjustmentDate(input.DateVar);
		// The minimum date is inclusive. A date exactly equal to AdjustmentDateRules.MinimumDate
		// is kept.
		return parsed is { } d && d >= AdjustmentDateRules.MinimumDate ? d : null;
	}

	// ---------------------------------------------------------------------------------------------
	// Numeric-only input filtering
	// ---------------------------------------------------------------------------------------------

	private static readonly Regex NumericRegex = new(@"^-?[0-9]*\.?[0-9]*$");
	/// <summary>
	/// This allows up to four fractional digits, so "12.3456" passes and "12.34567" is refused. A
	/// lone "-", "." or empty text also passes so partial typing is not blocked.
	/// </summary>
	private static readonly Regex DecimalRegex = new(@"^-?[0-9]*\.?[0-9]{0,4}$");

	private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		if (sender is not TextBox textBox)
		{
			return;
		}

		// The check runs on the text as it would be after the keystroke, with any selected text
		// replaced. For example, "12" with "2" selected and "5" typed is checked as "15".
		var proposedText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
		e.Handled = !NumericRegex.IsMatch(proposedText);
	}

	private void DecimalTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		if (sender is not TextBox textBox)
		{
			return;
		}

		var proposedText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
		e.Handled = !DecimalRegex.IsMatch(proposedText);
	}

	// ---------------------------------------------------------------------------------------------
	// Helpers
	// ---------------------------------------------------------------------------------------------

	private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
	{
		// The search is depth-first and returns the first T found, checking a child before its
		// descendants. It returns null when nothing matches.
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
		{
			var child = VisualTreeHelper.GetChild(parent, i);
			if (child is T match)
			{
				return match;
			}

			var nested = FindVisualChild<T>(child);
			if (nested != null)
			{
				return nested;
			}
		}

		return null;
	}
}
