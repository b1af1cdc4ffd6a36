/*
 * Keeps the editable list of master locations and tracks whether anything in it is unsaved. Every
 * row goes through the private Add, which subscribes to the row's PropertyChanged so that any edit
 * re-runs Recompute. Delete and Load remove that subscription from the rows they drop. Deleting a
 * saved row queues its id, and HasPendingChanges becomes true when there is a queued id, a new row
 * or a dirty row. IsReadOnly turns off the add, delete and import commands, and Validate lists the
 * problems a save has to resolve.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Boost.App.Stocktake.Screens.Settings;

/// <summary>
/// Settings' master-location grid: the list from the cloud (editable) or from the local cache
/// (read-only while the cloud is unreachable), with add, delete, tier validation and CSV import.
/// The Settings screen saves the queued deletions, edits and additions.
/// </summary>
public sealed partial class MasterLocationEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only rows that are not new and have an Id above zero are queued here. Load empties the list.
    /// </summary>
    private readonly List<long> _deletedIds = [];

    public ObservableCollection<MasterLocationEditItem> Rows { get; } = [];

    /// <summary>Saved locations deleted here and not yet deleted on the server.</summary>
    public IReadOnlyList<long> DeletedIds => _deletedIds;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand), nameof(DeleteCommand), nameof(ImportCsvCommand))]
    private bool _isReadOnly;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private MasterLocationEditItem? _selectedRow;

    [ObservableProperty] private bool _hasPendingChanges;

    /// <summary>The rows skipped by the last CSV import, one line each.</summary>
    [ObservableProperty] private string? _importMessage;

    public void LoadFromApi(IEnumerable<MasterLocationData> locations) => Load(locations.Select(MasterLocationEditItem.FromApi));

    public void LoadFromCache(IEnumerable<StocktakeMasterLocations> locations) => Load(locations.Select(MasterLocationEditItem.FromEntity));

    public void RemoveDeletedId(long id)
    {
        // After removing the id, recomputing clears HasPendingChanges once no deletions, new rows
        // or dirty rows remain.
        _deletedIds.Remove(id);
        Recompute();
    }

    /// <summary>The problems that stop a save: blank or long names, long tiers, names listed twice.</summary>
    public IEnumerable<string> Validate(string tier1Label, string tier2Label)
    {
        // Names are trimmed and compared ignoring case, so "Bay 1" and "bay 1 " count as the same
        // name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            var name = row.ZenlavoLocationName.Trim();
            var label = $"Location row {i + 1}";
            // A row reports at most one name problem, while its two tier checks run on their own.
            // Row labels start at 1. The results are produced lazily and are only computed as they
            // are enumerated.
            if (name.Length == 0)
                yield return $"{label}: Location is required.";
            else if (name.Length > MasterLocationCsvParser.MaxLocationLength)
                yield return $"{label}: Location exceeds {MasterLocationCsvParser.MaxLocationLength} characters.";
            else if (!seen.Add(name))
                yield return $"{label}: '{name}' is listed twice.";
            if ((row.Level1?.Trim().Length ?? 0) > MasterLocationCsvParser.MaxTierLength)
                yield return $"{label}: {tier1Label} exceeds {MasterLocationCsvParser.MaxTierLength} characters.";
            if ((row.Level2?.Trim().Length ?? 0) > MasterLocationCsvParser.MaxTierLength)
                yield return $"{label}: {tier2Label} exceeds {MasterLocationCsvParser.MaxTierLength} characters.";
        }
    }

    /// <summary>Adds the CSV's rows (location, tier 1, tier 2, after a header) that are new to the list.</summary>
    public MasterLocationCsvParser.ParseOutcome Import(IReadOnlyList<string> lines)
    {
        // The trimmed names already in the list are passed to the parser along with the lines.
        var outcome = MasterLocationCsvParser.Parse(lines, Rows.Select(r => r.ZenlavoLocationName.Trim()));
        foreach (var parsed in outcome.Rows)
            Add(new MasterLocationEditItem { ZenlavoLocationName = parsed.Location, Level1 = parsed.Tier1, Level2 = parsed.Tier2, IsNew = true });
        // For example, two rows added and one skipped gives the count text followed by "added;
        // skipped:" and then one line per error.
        ImportMessage = outcome.Errors.Count == 0
            ? $"{Plural.Count(outcome.Rows.Count, "location")} added."
            : $"{Plural.Count(outcome.Rows.Count, "location")} added; skipped:\n" + string.Join("\n", outcome.Errors);
        return outcome;
    }

    private bool CanEdit() => !IsReadOnly;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Add() => Add(new MasterLocationEditItem { IsNew = true });

    private bool CanDelete() => !IsReadOnly && SelectedRow is not null;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        if (SelectedRow is not { } row) return;
        // The handler is removed first, so a row taken out of the list can no longer trigger
        // Recompute.
        row.PropertyChanged -= OnRowChanged;
        Rows.Remove(row);
        if (!row.IsNew && row.Id > 0)
            _deletedIds.Add(row.Id);
        SelectedRow = null;
        Recompute();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void ImportCsv()
    {
        var open = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*" };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog imports nothing.
        if (open.ShowDialog() == true)
            Import(System.IO.File.ReadAllLines(open.FileName));
    }

    private void Load(IEnumerable<MasterLocationEditItem> rows)
    {
        // The old rows are unsubscribed before the list is cleared, and the queued deletions and
        // import message are reset together with it.
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowChanged;
        Rows.Clear();
        _deletedIds.Clear();
        foreach (var row in rows)
            Add(row);
        ImportMessage = null;
        Recompute();
    }

    private void Add(MasterLocationEditItem row)
    {
        row.PropertyChanged += OnRowChanged;
        Rows.Add(row);
        Recompute();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e) => Recompute();

    private void Recompute() => HasPendingChanges = _deletedIds.Count > 0 || Rows.Any(r => r.IsNew || r.IsDirty);
}
