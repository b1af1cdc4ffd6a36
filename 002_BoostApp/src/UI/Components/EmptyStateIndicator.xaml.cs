namespace Boost.App.UI.Components;

using System.Windows;
using System.Windows.Controls;

#region Public Types

public partial class EmptyStateIndicator : UserControl
{
	#region Public Fields

	/// <summary>
	/// These defaults are shown when the host does not set the text.
	/// </summary>
	public static readonly DependencyProperty TitleProperty =
		DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyStateIndicator),
			new PropertyMetadata("No Records Found"));

	public static readonly DependencyProperty MessageProperty =
		DependencyProperty.Register(nameof(Message), typeof(string), typeof(EmptyStateIndicator),
			new PropertyMetadata("There is currently nothing to display."));

	#endregion Public Fields

	#region Public Constructors

	/// <summary>
	///     Initializes a new instance of the <see cref="EmptyStateIndicator" /> class.
	/// </summary>
	public EmptyStateIndicator() => this.InitializeComponent();

    #endregion Public Constructors

    #region Public Properties

	/// <summary>
	///     Gets or sets the header text.
	/// </summary>
	public string Title
    {
        get => (string)this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }

	/// <summary>
	///     Gets or sets the message text.
	/// </summary>
	public string Message
    {
        get => (string)this.GetValue(MessageProperty);
        set => this.SetValue(MessageProperty, value);
    }

    #endregion Public Properties
}

#endregion Public Types
