/*
 * Shows an editable grid of user directory rows loaded from a repository and keeps every edit in
 * memory until Save is pressed. Adding, editing, deleting and CSV import change only the
 * observable item list, while deleted rows that already exist in the database are remembered by
 * their loaded user name. Saving validates all rows, deletes removed and renamed names, upserts
 * new or dirty rows, then reloads from the repository. Toggle chips filter the grid through a
 * collection view, and closing asks for confirmation while changes are pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Boost.App.Core.Data;
using Boost.App.UI.Windows;
using Microsoft.Win32;

namespace Boost.App.Reports.EnterpriseManager;

public partial class EmUserDirectoryDialog : BrandWindow
{
    private readonly IEmUserDirectoryRepository _repository;
    private readonly ObservableCollection<EmUserDirectoryEditItem> _items = new();
    /// <summary>
    /// Loaded user names of rows removed in the grid that exist in the database; cleared on every
    /// load and once Save has sent its deletes.
    /// </summary>
    private readonly List<string> _deletedUsers = new();
    /// <summary>
    /// Pairs each filter chip with the item property name it tests; the checked ones are passed to
    /// EmBlankFilter.Matches for every row.
    /// </summary>
    private readonly (System.Windows.Controls.Primitives.ToggleButton Chip, string Column)[] _blankFilters;
    private readonly ICollectionView _itemsView;
    /// <summary>
    /// Set after a successful save and turned into the DialogResult on close, so the caller learns
    /// whether the database changed.
    /// </summary>
    private bool _anySaved;
    /// <summary>
    /// Cached result of the last pending-changes check; the button is only restyled when this
    /// flips, and OnClosing reads it to decide whether to prompt.
    /// </summary>
    private bool _hasPendingChanges;

    public EmUserDirectoryDialog(IEmUserDirectoryRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        InitializeComponent();
        // Built after InitializeComponent because the chips are XAML elements that do not exist
        // before it runs.
        _blankFilters = new (System.Windows.Controls.Primitives.ToggleButton, string)[]
        {
            (NameChip, nameof(EmUserDirectoryEditItem.Name)),
            (BrarelioJobTitleChip, nameof(EmUserDirectoryEditItem.BRARELIOJobTitle)),
            (ZenlavoTitleChip, nameof(EmUserDirectoryEditItem.ZENLAVOTitle)),
            (CostCentreChip, nameof(EmUserDirectoryEditItem.CostCentre)),
            (NotesChip, nameof(EmUserDirectoryEditItem.Notes))
        };
        // The grid binds to this filtered view rather than to the list, so chip filters hide rows
        // without removing them from _items.
        _itemsView = CollectionViewSource.GetDefaultView(_items);
        _itemsView.Filter = MatchesBlankFilters;
        DirectoryGrid.ItemsSource = _itemsView;
        Loaded += EmUserDirectoryDialog_Loaded;
    }

    /// <summary>
    /// Async void event handler, so any load failure is caught here and shown instead of escaping
    /// to the dispatcher.
    /// </summary>
    private async void EmUserDirectoryDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadDirectoryAsync();
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error loading the user directory: {ex.Message}", "Load Error",
                BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
        }
    }

    private async System.Threading.Tasks.Task LoadDirectoryAsync()
    {
        // Fetched before clearing, so a failing fetch leaves the current rows in the grid.
        var entities = await _repository.GetAllAsync();
        _items.Clear();
        foreach (var entity in entities)
            _items.Add(EmUserDirectoryEditItem.FromEntity(entity));
        // Pending deletes are dropped because the reloaded rows now mirror the database.
        _deletedUsers.Clear();
        UpdatePendingChangesIndicator();
        UpdateRowCount();
    }

    /// <summary>
    /// Called by the view once per item on each refresh; a row is shown only when EmBlankFilter
    /// accepts it for the chips currently checked.
    /// </summary>
    private bool MatchesBlankFilters(object obj)
    {
        if (obj is not EmUserDirectoryEditItem item) return false;
        var activeFilters = _blankFilters.Where(f => f.Chip.IsChecked == true).Select(f => f.Column).ToArray();
        return EmBlankFilter.Matches(item, AnyMissingChip.IsChecked == true, activeFilters);
    }

    private void BlankFilterChip_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against chip Changed events raised before the constructor has created the view.
        if (_itemsView == null) return;
        _itemsView.Refresh();
        UpdateRowCount();
    }

    private void UpdateRowCount()
    {
        // Counts the rows that pass the filter by enumerating the view; for example 7 passing of
        // 120 reads "Showing 7 of 120 rows", and all 120 passing reads "120 rows".
        var visible = _itemsView?.Cast<object>().Count() ?? _items.Count;
        RowCountText.Text = visible == _items.Count
            ? $"{_items.Count:N0} rows"
            : $"Showing {visible:N0} of {_items.Count:N0} rows";
    }

    private void UpdatePendingChangesIndicator()
    {
        // Recomputed from scratch: any remembered delete, or any row that is new or has had a
        // setter called, counts as pending.
        var hasPendingChanges = _deletedUsers.Count > 0 || _items.Any(i => i.IsNew || i.IsDirty);
        if (hasPendingChanges == _hasPendingChanges) return;
        _hasPendingChanges = hasPendingChanges;

        if (_hasPendingChanges)
        {
            // A resource reference rather than a fixed brush, so the highlight follows the
            // resource if it is replaced; ClearValue below returns to the style's background.
            SaveChangesButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Brand.Warning.Light.Brush");
            SaveChangesButton.Content = "SAVE CHANGES *";
        }
        else
        {
            SaveChangesButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            SaveChangesButton.Content = "Save Changes";
        }
    }

    private void DirectoryGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the edited value reaches the item, so the check is queued at
        // Background priority to run after the setter has set IsDirty.
        Dispatcher.BeginInvoke(new Action(UpdatePendingChangesIndicator), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var newItem = new EmUserDirectoryEditItem { IsNew = true };
        _items.Add(newItem);
        DirectoryGrid.ScrollIntoView(newItem);
        DirectoryGrid.SelectedItem = newItem;
        UpdatePendingChangesIndicator();
        UpdateRowCount();
    }

    private void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a list first because removing items from _items changes SelectedItems during
        // the loop.
        var selected = DirectoryGrid.SelectedItems.Cast<EmUserDirectoryEditItem>().ToList();
        if (selected.Count == 0)
        {
            BoostMessageBox.Show("Please select one or more rows to delete.", "No Selection",
                BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            return;
        }

        foreach (var item in selected)
        {
            // Only rows that came from the database need a delete; new rows are simply dropped.
            // The loaded name is used, so a renamed row deletes its old key.
            if (!item.IsNew && item.OriginalUser.Length > 0)
                _deletedUsers.Add(item.OriginalUser);
            _items.Remove(item);
        }

        UpdatePendingChangesIndicator();
        UpdateRowCount();
    }

    private void DownloadTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            DefaultExt = ".csv",
            FileName = "UserDirectory_Template.csv"
        };

        if (saveDialog.ShowDialog() != true) return;

        try
        {
            // Overwrites any existing file; the columns are in the order Import reads them by
            // position, and the header line itself is never parsed.
            using var writer = new System.IO.StreamWriter(saveDialog.FileName, false, System.Text.Encoding.UTF8);
            writer.WriteLine("user,Name,BRARELIO Job Title,ZENLAVO Title,Cost Centre,Notes");
            writer.WriteLine("\"alex.sample\",\"Alex Sample\",\"ERP Manager\",\"ZENLAVO Admin\",\"IT\",\"\"");

            BoostMessageBox.Show($"CSV template saved to:\n{saveDialog.FileName}", "Template Downloaded",
                BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error saving template: {ex.Message}", "Save Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
        }
    }

    private void ImportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        var openDialog = new OpenFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            DefaultExt = ".csv"
        };

        if (openDialog.ShowDialog() != true) return;

        try
        {
            var lines = System.IO.File.ReadAllLines(openDialog.FileName, System.Text.Encoding.UTF8);
            // The first line is always treated as a header, so fewer than two lines means there is
            // no data row.
            if (lines.Length < 2)
            {
                BoostMessageBox.Show("The CSV file is empty or contains only headers.", "Import Error",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
                return;
            }

            // Valid rows go straight into _items, so they appear in the grid at once but stay
            // unsaved until Save.
            var (added, skipped, errors) = EmUserDirectoryCsvImport.Import(lines, _items);

            var message = $"Import complete: {added} user(s) added, {skipped} skipped.";
            if (errors.Length > 0)
                message += $"\n\nSkipped rows:\n{errors}";
            message += "\n\nClick 'Save Changes' to persist imported users to the database.";

            // The warning style is used as soon as one row was skipped.
            BoostMessageBox.Show(message, "Import Results", skipped > 0 ? BoostMessageBoxType.Warning : BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
            UpdatePendingChangesIndicator();
            UpdateRowCount();
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error importing CSV: {ex.Message}", "Import Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
        }
    }

    private async void SaveChangesButton_Click(object sender, RoutedEventArgs e)
    {
        var errors = ValidateItems();
        if (errors.Count > 0)
        {
            BoostMessageBox.Show(
                $"Please fix the following issues before saving:\n\n{string.Join("\n", errors)}",
                "Validation Error", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK);
            return;
        }

        // Disabled during the awaits so a second click cannot start an overlapping save; the
        // finally block re-enables it.
        SaveChangesButton.IsEnabled = false;
        try
        {
            // Collect old user names that need to be deleted: rows deleted or renamed
            var usersToDelete = new List<string>(_deletedUsers);
            usersToDelete.AddRange(_items.Where(i => i.IsRenamed).Select(i => i.OriginalUser));

            // Deletes run before upserts, so a row that reuses a deleted or renamed-away name is
            // written after the old row is gone; names differing only by case are sent once.
            await _repository.DeleteAsync(usersToDelete.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            // Cleared right after the deletes succeed, so a retry after a failed upsert does not
            // send these names again.
            _deletedUsers.Clear();

            // Upsert all new or edited rows
            foreach (var item in _items.Where(i => i.IsNew || i.IsDirty))
                await _repository.UpsertAsync(item.ToEntity());

            _anySaved = true;
            // Reloading rebuilds clean items, which clears the IsNew and IsDirty flags and resets
            // the pending indicator.
            await LoadDirectoryAsync();
            BoostMessageBox.Show("User directory changes saved successfully.", "Changes Saved",
                BoostMessageBoxType.Information, BoostMessageBoxButtons.OK);
        }
        catch (Exception ex)
        {
            BoostMessageBox.Show($"Error saving changes: {ex.Message}", "Save Error",
                BoostMessageBoxType.Error, BoostMessageBoxButtons.OK);
        }
        finally
        {
            SaveChangesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Row numbers are 1-based positions in the full list, not in the filtered view. Duplicates
    /// compare trimmed names ignoring case: "alex" then " Alex " reports the second row.
    /// </summary>
    private List<string> ValidateItems()
    {
        var errors = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var row = i + 1;
            var user = item.User.Trim();

            if (user.Length == 0)
            {
                errors.Add($"Row {row}: User is required.");
                // A blank user skips the remaining checks, including the duplicate check.
                continue;
            }

            if (user.Length > 200)
                errors.Add($"Row {row}: User exceeds 200 characters.");
            if (item.Name.Trim().Length > 200)
                errors.Add($"Row {row}: Name exceeds 200 characters.");
            if (item.BRARELIOJobTitle.Trim().Length > 100)
                errors.Add($"Row {row}: BRARELIO Job Title exceeds 100 characters.");
            if (item.ZENLAVOTitle.Trim().Length > 100)
                errors.Add($"Row {row}: ZENLAVO Title exceeds 100 characters.");
            if (item.CostCentre.Trim().Length > 100)
                errors.Add($"Row {row}: Cost Centre exceeds 100 characters.");
            if (item.Notes.Trim().Length > 500)
                errors.Add($"Row {row}: Notes exceeds 500 characters.");
            if (!seen.Add(user))
                errors.Add($"Row {row}: Duplicate user '{user}'.");
        }

        return errors;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_hasPendingChanges)
        {
            var result = BoostMessageBox.Show("You have unsaved changes. Close without saving?",
                "Unsaved Changes", BoostMessageBoxType.Question, BoostMessageBoxButtons.YesNo);
            if (result != BoostMessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // ??= keeps a DialogResult already set elsewhere and otherwise reports whether any save
        // succeeded.
        DialogResult ??= _anySaved;
        base.OnClosing(e);
    }
}

/// <summary>
/// One grid row; each property setter marks the row dirty and raises PropertyChanged so the grid
/// refreshes.
/// </summary>
public class EmUserDirectoryEditItem : INotifyPropertyChanged
{
    private string _user = string.Empty;
    private string _name = string.Empty;
    private string _brarelioJobTitle = string.Empty;
    private string _zenlavoTitle = string.Empty;
    private string _costCentre = string.Empty;
    private string _notes = string.Empty;

    /// <summary>True for rows added in the dialog that have never been saved; false when the user exists in the database.</summary>
    public bool IsNew { get; set; }
    /// <summary>
    /// Set by every setter call, even when the value is unchanged; only MarkClean resets it.
    /// </summary>
    public bool IsDirty { get; private set; }

    /// <summary>The user value as it was when the directory was loaded. Used to detect a rename and to delete the old row.</summary>
    public string OriginalUser { get; init; } = string.Empty;

    public string User
    {
        get => _user;
        set { _user = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string BRARELIOJobTitle
    {
        get => _brarelioJobTitle;
        set { _brarelioJobTitle = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string ZENLAVOTitle
    {
        get => _zenlavoTitle;
        set { _zenlavoTitle = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string CostCentre
    {
        get => _costCentre;
        set { _costCentre = value; IsDirty = true; OnPropertyChanged(); }
    }

    public string Notes
    {
        get => _notes;
        set { _notes = value; IsDirty = true; OnPropertyChanged(); }
    }

    /// <summary>
    /// Compares the trimmed current name with the loaded one ignoring case: loaded "alex" and
    /// current " Alex " is not a rename, while "alex" to "sam" is. New rows are never renames.
    /// </summary>
    public bool IsRenamed => !IsNew && OriginalUser.Length > 0 &&
        !string.Equals(OriginalUser, User.Trim(), StringComparison.OrdinalIgnoreCase);

    public static EmUserDirectoryEditItem FromEntity(EmUserDirectory entity)
    {
        var item = new EmUserDirectoryEditItem
        {
            OriginalUser = entity.User,
            User = entity.User,
            Name = entity.Name ?? string.Empty,
            BRARELIOJobTitle = entity.BRARELIOJobTitle ?? string.Empty,
            ZENLAVOTitle = entity.ZENLAVOTitle ?? string.Empty,
            CostCentre = entity.CostCentre ?? string.Empty,
            Notes = entity.Notes ?? string.Empty,
            IsNew = false
        };

        // The initializer above ran every setter and set IsDirty, so the row is reset to clean
        // here.
        item.MarkClean();
        return item;
    }

    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// User is trimmed but kept even when empty; the optional fields become null when blank.
    /// </summary>
    public EmUserDirectory ToEntity() => new()
    {
        User = User.Trim(),
        Name = NullIfBlank(Name),
        BRARELIOJobTitle = NullIfBlank(BRARELIOJobTitle),
        ZENLAVOTitle = NullIfBlank(ZENLAVOTitle),
        CostCentre = NullIfBlank(CostCentre),
        Notes = NullIfBlank(Notes),
    };

    private static string? NullIfBlank(string value)
    {
        // For example "  " becomes null and " IT " becomes "IT".
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// The CSV import rules of the user directory: one row per line after the header (user, name,
/// BRARELIO job title, ZENLAVO title, cost centre, notes), each checked as ValidateItems checks it.
/// </summary>
internal static class EmUserDirectoryCsvImport
{
    /// <summary>Adds the valid rows of <paramref name="lines"/> to <paramref name="items"/>; the skipped rows are named in Errors.</summary>
    internal static (int Added, int Skipped, string Errors) Import(string[] lines, ICollection<EmUserDirectoryEditItem> items)
    {
        // Seeded with the trimmed names of all current rows, saved or not, so imports cannot
        // duplicate any of them.
        var existingUsers = new HashSet<string>(items.Select(i => i.User.Trim()), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        var skipped = 0;
        var errors = new System.Text.StringBuilder();

        // Starts at index 1 so the header line is skipped whatever it contains.
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Blank lines are ignored without being counted as skipped.
            if (string.IsNullOrEmpty(line)) continue;

            var parts = Boost.App.Core.Services.CsvLineParser.Parse(line);
            // Missing trailing columns read as empty strings, so a line with only a user name is
            // accepted.
            var rowUser = parts.Count > 0 ? parts[0].Trim() : "";
            var rowName = parts.Count > 1 ? parts[1].Trim() : "";
            var rowBrarelioTitle = parts.Count > 2 ? parts[2].Trim() : "";
            var rowZenlavoTitle = parts.Count > 3 ? parts[3].Trim() : "";
            var rowCostCentre = parts.Count > 4 ? parts[4].Trim() : "";
            var rowNotes = parts.Count > 5 ? parts[5].Trim() : "";

            if (string.IsNullOrWhiteSpace(rowUser))
            {
                errors.AppendLine($"Row {i + 1}: user is required, skipped.");
                skipped++;
                continue;
            }

            if (rowUser.Length > 200 || rowName.Length > 200)
            {
                errors.AppendLine($"Row {i + 1}: user or Name exceeds 200 characters, skipped.");
                skipped++;
                continue;
            }

            if (rowBrarelioTitle.Length > 100 || rowZenlavoTitle.Length > 100 || rowCostCentre.Length > 100)
            {
                errors.AppendLine($"Row {i + 1}: a title/cost centre exceeds 100 characters, skipped.");
                skipped++;
                continue;
            }

            if (rowNotes.Length > 500)
            {
                errors.AppendLine($"Row {i + 1}: Notes exceeds 500 characters, skipped.");
                skipped++;
                continue;
            }

            // Matches ignore case, against both existing rows and rows added earlier in this
            // import.
            if (existingUsers.Contains(rowUser))
            {
                errors.AppendLine($"Row {i + 1}: Duplicate user '{rowUser}', skipped.");
                skipped++;
                continue;
            }

            // The setters set IsDirty as well, and IsNew makes Save upsert the row.
            items.Add(new EmUserDirectoryEditItem
            {
                IsNew = true,
                User = rowUser,
                Name = rowName,
                BRARELIOJobTitle = rowBrarelioTitle,
                ZENLAVOTitle = rowZenlavoTitle,
                CostCentre = rowCostCentre,
                Notes = rowNotes
            });
            existingUsers.Add(rowUser);
            added++;
        }

        return (added, skipped, errors.ToString());
    }
}
