/*
 * Holds one filter choice, a Value fixed at creation plus display text and a selection flag;
 * changes to the flag raise PropertyChanged, which SelectableFilterGrid listens to.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Boost.App.UI.Controls;

public class SelectableFilterItem : INotifyPropertyChanged
{
	private bool _isSelected;

	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			// The event fires on every assignment, even when the value does not change.
			_isSelected = value;
			OnPropertyChanged();
		}
	}

	public string Value { get; init; } = string.Empty;

	public string DisplayText { get; set; } = string.Empty;

	public event PropertyChangedEventHandler? PropertyChanged;

	private void OnPropertyChanged( [CallerMemberName] string? propertyName = null )
	{
		PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
	}
}
