namespace Boost.App.UI.Components;

using System.Windows;
using System.Windows.Controls;
using Boost.App.Documentation;

/// <summary>
///     Button that opens documentation section by help key.
/// </summary>
public class HelpButton : Button
{
	#region Public Fields

	public static readonly DependencyProperty HelpKeyProperty =
		DependencyProperty.Register(nameof(HelpKey), typeof(string), typeof(HelpButton), new PropertyMetadata(null));

	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(nameof(Text), typeof(string), typeof(HelpButton),
			new PropertyMetadata("User Guide"));

	#endregion Public Fields

	#region Public Properties

	/// <summary>
	///     Gets or sets help key.
	/// </summary>
	public string? HelpKey
	{
		get => (string?)this.GetValue(HelpKeyProperty);
		set => this.SetValue(HelpKeyProperty, value);
	}

	/// <summary>
	///     Gets or sets optional button text.
	/// </summary>
	public string Text
	{
		get => (string)this.GetValue(TextProperty);
		set => this.SetValue(TextProperty, value);
	}

	#endregion Public Properties

	#region Protected Methods

	/// <summary>
	///     Opens documentation when clicked.
	/// </summary>
	protected override void OnClick()
	{
		base.OnClick();

		// Clicks with a null, empty or whitespace key do nothing beyond the base click handling.
		if (string.IsNullOrWhiteSpace(this.HelpKey))
		{
			return;
		}

		// Resolves the documentation service on every click rather than holding a reference to it.
		App.GetService<IDocumentationWindowService>().OpenOrShowError(this.HelpKey);
	}

    #endregion Protected Methods
}
