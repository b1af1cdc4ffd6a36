/*
 * Keeps a decimal Value and its text in step in both directions. Keystrokes and pastes are
 * filtered before they reach the text. Typed text is parsed, rounded and clamped into Value only
 * on Enter or loss of focus. Any change to Value rewrites the text in fixed-point form.
 * OnValueChanged, CommitText and the initialization overrides all end in WriteValueToText, which
 * uses _updatingText to ignore nested calls. Minimum and Maximum bound only committed values;
 * while typing, Minimum only decides whether a leading minus sign is allowed.
 */
namespace Boost.App.UI.Components;

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DataObjectEventArgs = System.Windows.DataObjectEventArgs;
using DataObjectPastingEventArgs = System.Windows.DataObjectPastingEventArgs;
using TextBox = System.Windows.Controls.TextBox;

#region Public Types

/// <summary>
///     A TextBox control that accepts and validates signed decimal numbers.
/// </summary>
public class DecimalTextBox : TextBox
{
    #region Public Fields

    /// <summary>
    /// Binds two-way by default, so a bound source receives the value set by CommitText, and
    /// OnValueChanged refreshes the text for changes coming from either side.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(decimal), typeof(DecimalTextBox),
            new FrameworkPropertyMetadata(decimal.Zero,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(decimal), typeof(DecimalTextBox),
            new PropertyMetadata(decimal.MinValue));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(decimal), typeof(DecimalTextBox),
            new PropertyMetadata(decimal.MaxValue));

    /// <summary>
    /// Drives both the rounding in CommitText and the "F" format in WriteValueToText, e.g. 2 shows
    /// a Value of 3.5 as 3.50.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(DecimalTextBox),
            new PropertyMetadata(2));

    #endregion Public Fields

    #region Fields

    /// <summary>
    /// True only while WriteValueToText runs, so a nested call made during the text assignment
    /// returns at once.
    /// </summary>
    private bool _updatingText;

    #endregion Fields

    #region Public Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DecimalTextBox" /> class.
    /// </summary>
    public DecimalTextBox()
    {
        this.TextAlignment = TextAlignment.Right;
        // Pasted text does not pass through OnPreviewTextInput, so OnPaste applies the same check
        // separately.
        DataObject.AddPastingHandler(this, this.OnPaste);
    }

    #endregion Public Constructors

    #region Public Properties

    /// <summary>
    ///     Gets or sets the decimal value.
    /// </summary>
    public decimal Value
    {
        get => (decimal)this.GetValue(ValueProperty);
        set => this.SetValue(ValueProperty, value);
    }

    /// <summary>
    ///     Gets or sets the minimum decimal value.
    /// </summary>
    public decimal Minimum
    {
        get => (decimal)this.GetValue(MinimumProperty);
        set => this.SetValue(MinimumProperty, value);
    }

    /// <summary>
    ///     Gets or sets the maximum decimal value.
    /// </summary>
    public decimal Maximum
    {
        get => (decimal)this.GetValue(MaximumProperty);
        set => this.SetValue(MaximumProperty, value);
    }

    /// <summary>
    ///     Gets or sets the number of decimal places to display.
    /// </summary>
    public int DecimalPlaces
    {
        get => (int)this.GetValue(DecimalPlacesProperty);
        set => this.SetValue(DecimalPlacesProperty, value);
    }

    #endregion Public Properties

    #region Public Methods

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        this.WriteValueToText();
    }

    #endregion Public Methods

    #region Protected Methods

    /// <inheritdoc />
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        this.WriteValueToText();
    }

    /// <inheritdoc />
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        // The check runs on the whole text as it would look after the insert, so a keystroke
        // adding, e.g., a second decimal separator is rejected.
        e.Handled = !this.IsInsertAcceptable(e.Text);
        base.OnPreviewTextInput(e);
    }

    /// <inheritdoc />
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Space does not pass through the text input check, so suppress it here.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <inheritdoc />
    protected override void OnLostFocus(RoutedEventArgs e)
    {
        // Leaving the box with text that cannot be parsed, such as a lone "-", restores the text
        // of the current Value.
        this.CommitText();
        base.OnLostFocus(e);
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Selecting all after the commit lets the next typing replace the normalized value.
            this.CommitText();
            this.SelectAll();
        }

        base.OnKeyDown(e);
    }

    #endregion Protected Methods

    #region Private Methods

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DecimalTextBox textBox)
        {
            textBox.WriteValueToText();
        }
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Only Unicode text is considered; a paste without that format yields null and is
        // cancelled.
        string? text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? e.DataObject.GetData(DataFormats.UnicodeText) as string
            : null;
        if (text is null || !this.IsInsertAcceptable(text))
        {
            e.CancelCommand();
        }
    }

    private bool IsInsertAcceptable(string insert)
    {
        // Builds the text that would result, e.g. "12.5" with "2" selected and "34" typed gives
        // "134.5".
        string proposed = this.Text
            .Remove(this.SelectionStart, this.SelectionLength)
            .Insert(this.SelectionStart, insert);
        if (proposed.Length == 0)
        {
            // An empty box is allowed while typing; CommitText then fails to parse it and restores
            // the current Value's text.
            return true;
        }

        string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        string unsigned = proposed.StartsWith('-') ? proposed[1..] : proposed;
        // A minus sign is only accepted as the first character and only when Minimum is negative;
        // a minus anywhere else fails the digit check below.
        if (proposed.StartsWith('-') && this.Minimum >= decimal.Zero)
        {
            return false;
        }

        // Allows at most one separator and otherwise digits only, e.g. with "." as separator
        // "1.2.3" splits into three parts and fails, while "-." passes as a partial entry.
        return unsigned.Split(separator).Length <= 2 &&
               unsigned.Replace(separator, string.Empty).All(char.IsDigit);
    }

    private void CommitText()
    {
        if (!decimal.TryParse(this.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal parsed))
        {
            this.WriteValueToText();
            return;
        }

        // Rounding comes before clamping, e.g. with 2 places and Maximum 10, "10.005" rounds away
        // from zero to 10.01 and is then clamped to 10.
        decimal boundedValue = Math.Clamp(Math.Round(parsed, this.DecimalPlaces, MidpointRounding.AwayFromZero),
            this.Minimum, this.Maximum);
        // Setting an equal Value raises no change callback, so the text is rewritten here instead
        // to normalize it, e.g. "3.5" to "3.50".
        if (this.Value == boundedValue)
        {
            this.WriteValueToText();
            return;
        }

        this.Value = boundedValue;
    }

    private void WriteValueToText()
    {
        if (this._updatingText)
        {
            return;
        }

        this._updatingText = true;
        try
        {
            // The "F" format with DecimalPlaces, e.g. "F2", gives exactly that many decimals and
            // no group separators, so the text matches what IsInsertAcceptable permits.
            string roundTripFormat = "F" + this.DecimalPlaces.ToString();
            string displayValue = this.Value.ToString(roundTripFormat, CultureInfo.CurrentCulture);
            // Skipping an identical assignment avoids a text change when the text already matches.
            if (this.Text != displayValue)
            {
                this.Text = displayValue;
            }
        }
        finally
        {
            this._updatingText = false;
        }
    }

    #endregion Private Methods
}

#endregion Public Types
