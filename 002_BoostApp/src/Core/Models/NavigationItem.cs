/*
 * Node of an observable navigation tree. Descriptive data is init-only, while the expanded,
 * selected, pinned and enabled flags and the disabled reason raise PropertyChanged only when their
 * value changes. Each node listens to its own Children collection: HasChildren is re-announced on
 * every change, and the node expands itself when children are added to an empty list. Parent is a
 * separate settable link that GetNavigationPath walks upward; adding to Children does not set it.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace Boost.App.Core.Models;

public class NavigationItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty collection; the constructor attaches the change handler to it.
    /// </summary>
    private readonly ObservableCollection<NavigationItem> _children = [];

    private bool _isExpanded;
    private bool _isPinned;
    private bool _isSelected;
    private string _disabledReason;
    /// <summary>
    /// Nodes start enabled, and DisabledReason starts null.
    /// </summary>
    private bool _isEnabled = true;

    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Icon { get; init; } = "Circle";

    public NavigationItemType Type { get; init; }

    public string TargetContent { get; init; }

    public string RequiredRole { get; init; }

    public string RequiredFeature { get; init; }

    public bool HideWhenUnauthorized { get; init; }

    public ObservableCollection<NavigationItem> Children
    {
        get => _children;
        init
        {
            // Assigning the same collection does nothing. Otherwise the handler moves from the old
            // collection to the new one, so HasChildren tracking follows the replacement.
            if (_children == value) return;

            _children.CollectionChanged -= Children_CollectionChanged;
            _children = value;
            _children.CollectionChanged += Children_CollectionChanged;

            OnPropertyChanged(nameof(Children));
            OnPropertyChanged(nameof(HasChildren));
        }
    }

    public NavigationItem()
    {
        _children.CollectionChanged += Children_CollectionChanged;
    }

    public NavigationItem Parent { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned == value) return;
            _isPinned = value;
            OnPropertyChanged();
        }
    }

    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Only actions and reports can be pinned.
    /// </summary>
    public bool CanBePinned => Type is NavigationItemType.Action or NavigationItemType.Report;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    public string DisabledReason
    {
        get => _disabledReason;
        set
        {
            if (_disabledReason == value) return;
            _disabledReason = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string GetNavigationPath()
    {
        // Names are inserted at the front while climbing, so the root comes first, as in "Reports
        // > Sales > Daily". A null name gives an empty segment.
        var path = new List<string> { Name ?? string.Empty };
        var current = Parent;
        while (current != null)
        {
            path.Insert(0, current.Name ?? string.Empty);
            current = current.Parent;
        }

        return string.Join(" > ", path);
    }

    private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasChildren));

        // Expands only when an Add leaves the collection holding exactly the new items, which
        // means it was empty before. Adding 1 item to an empty list gives Count 1 == 1 and
        // expands; adding to a list of 2 does not.
        if (e.Action == NotifyCollectionChangedAction.Add
            && Children.Count == e.NewItems?.Count)
        {
            IsExpanded = true;
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
