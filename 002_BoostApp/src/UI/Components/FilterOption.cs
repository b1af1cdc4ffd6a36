namespace Boost.App.UI.Components;

using System;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>One checkable entry in a grid filter dropdown.</summary>
/// <typeparam name="T">The filter value type, e.g. a status, ledger type, or name.</typeparam>
public sealed partial class FilterOption<T> : ObservableObject
{
    /// <summary>
    /// Called after every IsChecked change, including changes made in code, so the owner can
    /// re-filter.
    /// </summary>
    private readonly Action _onChanged;

    public FilterOption(T value, string label, Action onChanged)
    {
        this.Value = value;
        this.Label = label;
        this._onChanged = onChanged;
    }

    public T Value { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isChecked;

    // CommunityToolkit invokes this partial method whenever IsChecked changes.
    partial void OnIsCheckedChanged(bool value) => this._onChanged();
}
