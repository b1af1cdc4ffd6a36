/*
 * Edits margin rules, customers, fee items and store names in four grids, each bound to an
 * observable collection, and loads and saves them through an IMarginRulesRepository. Unsaved edits
 * are tracked by comparing a snapshot string of the grids' current contents with the snapshot
 * taken at the last load or save. That check runs after cell edits, checkbox clicks, adds and
 * deletes, and again on closing, and it restyles the Save button to match. Saving commits any open
 * edits, validates them, saves, and then reloads. Closing asks for confirmation before discarding
 * unsaved changes and reports through DialogResult whether any save succeeded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Boost.App.UI.Windows;

namespace Boost.App.Reports.MarginReview
{
    public partial class MarginRulesDialog : BrandWindow
    {
        /// <summary>
        /// Caps how many validation messages the Save error box lists.
        /// </summary>
        private const int MaxErrorsShown = 12;

        private readonly IMarginRulesRepository _repository;
        private readonly ObservableCollection<MarginTextEditItem> _customers = new();
        private readonly ObservableCollection<MarginTextEditItem> _feeItems = new();
        private readonly ObservableCollection<MarginRuleEditItem> _rules = new();
        private readonly ObservableCollection<MarginStoreNameEditItem> _storeNames = new();
        /// <summary>
        /// Becomes true once any save succeeds, and is used as the DialogResult on close.
        /// </summary>
        private bool _anySaved;
        private bool _hasPendingChanges;
        /// <summary>
        /// Remains false until the first load succeeds, so the pending-changes check reports
        /// nothing before then.
        /// </summary>
        private bool _loaded;
        private string _savedSnapshot = "";

        public MarginRulesDialog(IMarginRulesRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            InitializeComponent();

            RulesGrid.ItemsSource = _rules;
            CustomersGrid.ItemsSource = _customers;
            FeeItemsGrid.ItemsSource = _feeItems;
            StoreNamesGrid.ItemsSource = _storeNames;
            // Enabled only after the first load completes, so an empty grid can never be saved
            // over the stored data.
            SaveChangesButton.IsEnabled = false;

            Loaded += MarginRulesDialog_Loaded;
        }

        /// <summary>
        /// The add and delete handlers treat the tab's SelectedIndex as a position in this array,
        /// so its order is read as the tab order.
        /// </summary>
        private DataGrid[] Grids => new[] { RulesGrid, CustomersGrid, FeeItemsGrid, StoreNamesGrid };

        /// <summary>
        /// Because this is an async void handler, load failures have to be caught here. They show a
        /// warning and close the dialog, and _loaded is left false, so closing raises no
        /// unsaved-changes prompt.
        /// </summary>
        private async void MarginRulesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadAsync();
                _loaded = true;
                SaveChangesButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show("Error loading the thresholds: " + ex.Message, "Load Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                Close();
            }
        }

        private async Task LoadAsync()
        {
            var edit = MarginRulesEdit.From(await _repository.LoadAsync());
            Fill(_rules, edit.Rules);
            Fill(_customers, edit.Customers);
            Fill(_feeItems, edit.FeeItems);
            Fill(_storeNames, edit.StoreNames);
            // The snapshot is taken after the grids are filled, so freshly loaded data counts as
            // unchanged and the Save button returns to its normal look.
            _savedSnapshot = Current().Snapshot();
            UpdatePendingChangesIndicator();
        }

        private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> source)
        {
            // Clearing and refilling keeps the same collection instance, so the grid binding set
            // in the constructor stays valid.
            target.Clear();
            foreach (var item in source) target.Add(item);
        }

        /// <summary>The grids' current contents as the plain record everything else works with.</summary>
        private MarginRulesEdit Current() => new MarginRulesEdit
        {
            Rules = _rules.ToList(),
            Customers = _customers.ToList(),
            FeeItems = _feeItems.ToList(),
            StoreNames = _storeNames.ToList()
        };

        /// <summary>Commits any in-progress cell edit so a still-open cell is not missed by validation or the diff.</summary>
        private void CommitEdits()
        {
            foreach (var grid in Grids)
            {
                // The cell is committed first and then the row, so a value still being typed
                // reaches the bound item before Current reads it.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
        }

        /// <summary>
        /// The Save button switches to the warning brush whenever the grids differ from the last load or save, so the
        /// operator always sees that they have edits to save.
        /// </summary>
        private void UpdatePendingChangesIndicator()
        {
            // Compares whole snapshots, so an edit that is later undone by hand counts as no
            // change.
            var pending = _loaded && Current().Snapshot() != _savedSnapshot;
            // Nothing is restyled unless the pending state actually flips.
            if (pending == _hasPendingChanges) return;
            _hasPendingChanges = pending;

            if (_hasPendingChanges)
            {
                SaveChangesButton.SetResourceReference(BackgroundProperty, "Brand.Warning.Light.Brush");
                SaveChangesButton.Content = "SAVE CHANGES *";
            }
            else
            {
                SaveChangesButton.ClearValue(BackgroundProperty);
                SaveChangesButton.Content = "Save Changes";
            }
        }

        /// <summary>
        /// CellEditEnding fires while the edit is still open, so the diff is re-checked once the row
        /// has committed its new value.
        /// </summary>
        private void Grid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(UpdatePendingChangesIndicator), System.Windows.Threading.DispatcherPriority.Background);

        /// <summary>Single clicks do not begin an edit on a checkbox cell unless the cell is already selected.</summary>
        private void EditCheckBox_Click(object sender, RoutedEventArgs e) => UpdatePendingChangesIndicator();

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();

            // Any other index, including -1, adds a rule. A new rule's RuleOrder is the largest
            // order that parses as an integer plus 10, with unparsable orders counted as 0: orders
            // "10", "25" and "abc" give "35", and no rules gives "10".
            if (Tabs.SelectedIndex == Array.IndexOf(Grids, CustomersGrid))
                AddRow(_customers, new MarginTextEditItem(), CustomersGrid);
            else if (Tabs.SelectedIndex == Array.IndexOf(Grids, FeeItemsGrid))
                AddRow(_feeItems, new MarginTextEditItem(), FeeItemsGrid);
            else if (Tabs.SelectedIndex == Array.IndexOf(Grids, StoreNamesGrid))
                AddRow(_storeNames, new MarginStoreNameEditItem(), StoreNamesGrid);
            else
                AddRow(_rules, new MarginRuleEditItem { RuleOrder = NextRuleOrder() }, RulesGrid);

            UpdatePendingChangesIndicator();
        }

        /// <summary>
        /// Selecting the new item and scrolling to it puts the blank row in view, ready for
        /// editing.
        /// </summary>
        private static T AddRow<T>(ObservableCollection<T> items, T item, DataGrid grid)
        {
            items.Add(item);
            grid.ScrollIntoView(item);
            grid.SelectedItem = item;
            return item;
        }

        /// <summary>Steps new rule orders by 10 so there is always room to insert between existing rules.</summary>
        private string NextRuleOrder() =>
            (_rules.Select(r => int.TryParse(r.RuleOrder, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 10).ToString(CultureInfo.InvariantCulture);

        private void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();

            // Rows can be multi-selected, so this handles the set rather than a single row.
            var grid = Grids[Math.Max(Tabs.SelectedIndex, 0)];
            // Math.Max above sends a tab index of -1 to the rules grid. The selection is copied
            // into a list first because removing items changes SelectedItems while it is being
            // read.
            var selected = grid.SelectedItems.Cast<object>().ToList();
            if (selected.Count == 0)
            {
                BoostMessageBox.Show("Please select one or more rows to delete.", "No Selection",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                return;
            }

            // Each grid's ItemsSource is one of the dialog's ObservableCollections, which
            // implement IList, so items are removed from the bound collection itself.
            var items = (System.Collections.IList)grid.ItemsSource!;
            foreach (var item in selected) items.Remove(item);
            UpdatePendingChangesIndicator();
        }

        private async void SaveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();

            // A null data value means validation failed. With 15 errors, for example, the first 12
            // are listed, followed by "...and 3 more."
            var (data, errors) = MarginRulesValidator.Validate(Current());
            if (data is null)
            {
                var shown = errors.Take(MaxErrorsShown).ToList();
                if (errors.Count > MaxErrorsShown)
                    shown.Add($"...and {errors.Count - MaxErrorsShown:N0} more.");

                BoostMessageBox.Show("Please fix the following issues before saving:\n\n" + string.Join("\n", shown),
                    "Validation Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                return;
            }

            // Disabled while the save runs, so a second click cannot start another save at the
            // same time.
            SaveChangesButton.IsEnabled = false;
            try
            {
                await _repository.SaveAsync(data);
            }
            catch (Exception ex)
            {
                // After a failed save the snapshot is unchanged, so the edits still show as
                // pending and can be saved again.
                SaveChangesButton.IsEnabled = true;
                BoostMessageBox.Show("Error saving changes: " + ex.Message, "Save Error",
                    BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
                return;
            }

            _anySaved = true;
            // The snapshot is taken from the grids before the reload, so the pending marker clears
            // even if the reload below fails.
            _savedSnapshot = Current().Snapshot();
            UpdatePendingChangesIndicator();

            try
            {
                // Reloading shows what the repository stored, in place of what was typed.
                await LoadAsync();
                SaveChangesButton.IsEnabled = true;
                BoostMessageBox.Show("Threshold changes saved successfully.", "Changes Saved",
                    BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                BoostMessageBox.Show("Threshold changes were saved, but they could not be reloaded: " + ex.Message +
                                     "\n\nClose and reopen this screen to see them.", "Changes Saved",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                // The save already succeeded, so _anySaved makes the dialog close with
                // DialogResult true.
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            // Commits any open cell so that an edit still in progress counts as an unsaved change.
            CommitEdits();
            UpdatePendingChangesIndicator();
            if (_hasPendingChanges &&
                BoostMessageBox.Show("You have unsaved changes. Close without saving?", "Unsaved Changes",
                    BoostMessageBoxType.Question, BoostMessageBoxButtons.YesNo) != BoostMessageBoxResult.Yes)
            {
                // Answering anything but Yes keeps the dialog open with the edits intact.
                e.Cancel = true;
                return;
            }

            // A DialogResult that was already set is kept; otherwise it reports whether any save
            // succeeded.
            DialogResult ??= _anySaved;
            base.OnClosing(e);
        }
    }
}
