/*
 * Wraps one WPF DataGridColumn, keeping a committed visibility that is written straight to the
 * column and a pending visibility that can be staged, then applied or reverted. A column whose
 * header is in the required set cannot be hidden through either setter or through SetValue. The
 * DisplayIndex setter moves the column and notifies. SetValue updates the fields and column
 * visibility without raising PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Core.Models;

public sealed class ColumnVisibilityItem : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the header texts of columns that may not be hidden. IsRequired looks up Header, not
    /// Key, in this set.
    /// </summary>
    private readonly HashSet<string> _requiredColumns;
    private int _displayIndex;
    private bool _isVisible;
    private bool _pendingIsVisible;

    public ColumnVisibilityItem(
        string header,
        DataGridColumn column,
        IEnumerable<string> requiredColumns = null,
        string key = null)
    {
        Header = header;
        Key = key ?? header;
        Column = column;
        // Starting state is read from the column, so committed and pending visibility begin equal
        // and HasPendingChanges starts false.
        _displayIndex = column.DisplayIndex;
        _isVisible = column.Visibility == Visibility.Visible;
        _pendingIsVisible = _isVisible;
        // A null argument gives an empty set, so no column is required.
        _requiredColumns = [.. (requiredColumns ?? [])];
    }

    // Deprecated: Use constructor with IEnumerable<string> requiredColumns parameter instead
    [Obsolete("Use constructor with IEnumerable<string> requiredColumns parameter instead")]
    public ColumnVisibilityItem(string header, DataGridColumn column, string requiredColumn = null)
        : this(header, column, string.IsNullOrEmpty(requiredColumn) ? null : [requiredColumn], null)
    {
    }

    public string Header { get; }

    public string Key { get; }

    public DataGridColumn Column { get; }

    public bool IsRequired => _requiredColumns.Contains(Header);

    public int DisplayIndex
    {
        get => _displayIndex;
        set
        {
            if (_displayIndex != value)
            {
                _displayIndex = value;
                Column.DisplayIndex = value;
                OnPropertyChanged(nameof(DisplayIndex));
            }
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // A request to hide a required column is ignored without notice; showing it still
            // works.
            if (IsRequired && !value)
            {
                return;
            }

            if (_isVisible != value)
            {
                _isVisible = value;
                Column.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }

    public bool PendingIsVisible
    {
        get => _pendingIsVisible;
        set
        {
            if (IsRequired && !value)
            {
                return;
            }

            if (_pendingIsVisible != value)
            {
                _pendingIsVisible = value;
                OnPropertyChanged(nameof(PendingIsVisible));
            }
        }
    }

    /// <summary>
    /// For example, a visible column whose pending value was set to false reports true until it is
    /// applied or reverted.
    /// </summary>
    public bool HasPendingChanges => _isVisible != _pendingIsVisible;

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void ApplyPendingChanges()
    {
        // Goes through the IsVisible setter, so the column's Visibility changes and
        // PropertyChanged fires only when the value differs. The required-column guard also
        // applies here.
        IsVisible = _pendingIsVisible;
    }

    public void RevertPendingChanges()
    {
        // Raises PropertyChanged even when the value did not change, so bindings always re-read
        // the pending state.
        _pendingIsVisible = _isVisible;
        OnPropertyChanged(nameof(PendingIsVisible));
    }

    public void InitializePendingState()
    {
        // Has the same effect as RevertPendingChanges: pending takes the committed value and a
        // notification is raised.
        _pendingIsVisible = _isVisible;
        OnPropertyChanged(nameof(PendingIsVisible));
    }

    public void SetValue(bool? isVisible = null, int? displayIndex = null)
    {
        // A request to hide a required column is dropped as a whole, but a displayIndex passed in
        // the same call is still stored.
        if (isVisible.HasValue && (!IsRequired || isVisible.Value))
        {
            _isVisible = isVisible.Value;
            _pendingIsVisible = isVisible.Value;
            Column.Visibility = isVisible.Value ? Visibility.Visible : Visibility.Collapsed;
        }

        if (displayIndex.HasValue)
        {
            // Only the field is updated; unlike the DisplayIndex setter, this does not move
            // Column.DisplayIndex and raises no notification.
            _displayIndex = displayIndex.Value;
        }
    }
}
