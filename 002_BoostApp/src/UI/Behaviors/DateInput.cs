using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Boost.App.UI.Windows;

namespace Boost.App.UI.Behaviors;

/// <summary>
///     A custom DatePicker-like control that allows direct keyboard input with validation
///     and keyboard shortcuts for common date operations.
///     Supports multiple instances with independent state management.
/// </summary>
public class DateInput : TextBox
{
    /// <summary>
    ///     Gets the date in YYYYMMDD format. This value is updated whenever the date text changes.
    /// </summary>
    public string DateVar { get; private set; } = "19800101";

    /// <summary>
    ///     Gets or sets the default/fallback date value in YYYYMMDD format.
    /// </summary>
    public string DefaultDateVar
    {
        get => (string)GetValue(DefaultDateVarProperty);
        set => SetValue(DefaultDateVarProperty, value);
    }

    /// <summary>
    ///     Gets or sets the default display date in DD/MM/YY format.
    /// </summary>
    public string DefaultDisplay
    {
        get => (string)GetValue(DefaultDisplayProperty);
        set => SetValue(DefaultDisplayProperty, value);
    }

    /// <summary>
    ///     Gets or sets the accompanying label text for this control instance.
    /// </summary>
    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    /// <summary>
    /// Two-digit years are stored with a century boundary at 79: "79" maps to 2079 and "80" maps to
    /// 1980. The pairs below are the two extremes of that window.
    /// </summary>
    private const string END_OF_TIME_VAR = "20791231";
    private const string END_OF_TIME_DISPLAY = "31/12/79";
    private const string BEGIN_OF_TIME_VAR = "19800101";
    private const string BEGIN_OF_TIME_DISPLAY = "01/01/80";
    private const string NUMERIC_INPUT_PATTERN = @"^[0-9]$";

    // Markers and formatting
    private const string EMPTY_DATE_MASK = "__/__/__";
    private const int EXPECTED_DATE_LENGTH = 8; // Length with separators: DD/MM/YY

    // Validation constants
    private const int MAX_DIGITS_WITHOUT_SEPARATORS = 6; // Maximum raw digits (DDMMYY)

    // Date formatting
    private const string DISPLAY_FORMAT = "dd/MM/yy";
    private const string VAR_FORMAT = "yyyyMMdd";
    /// <summary>
    /// For example, 80–99 become 1980–1999, and 00–79 become 2000–2079.
    /// </summary>
    private const int YEAR_BOUNDARY = 79; // Years > 79 are 1900s, <= 79 are 2000s

    /// <summary>
    /// Reads dd/MM/yy text with the same two-digit-year window, so a calendar shows the year that
    /// the conversion stores.
    /// </summary>
    internal static readonly CultureInfo TwoDigitYearCulture = CreateTwoDigitYearCulture();

    private static CultureInfo CreateTwoDigitYearCulture()
    {
        CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.Calendar.TwoDigitYearMax = 2000 + YEAR_BOUNDARY;
        return culture;
    }

    // Dependency Properties
    /// <summary>Identifies the DefaultDateVar dependency property.</summary>
    public static readonly DependencyProperty DefaultDateVarProperty =
        DependencyProperty.Register(
            nameof(DefaultDateVar),
            typeof(string),
            typeof(DateInput),
            new FrameworkPropertyMetadata(
                BEGIN_OF_TIME_VAR, // Default value
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDefaultDateVarChanged));

    /// <summary>Identifies the DefaultDisplay dependency property.</summary>
    public static readonly DependencyProperty DefaultDisplayProperty =
        DependencyProperty.Register(
            nameof(DefaultDisplay),
            typeof(string),
            typeof(DateInput),
            new FrameworkPropertyMetadata(
                BEGIN_OF_TIME_DISPLAY, // Default value
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDefaultDisplayChanged));

    /// <summary>Identifies the LabelText dependency property.</summary>
    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(
            nameof(LabelText),
            typeof(string),
            typeof(DateInput),
            new PropertyMetadata(string.Empty));

    private static readonly Regex NumericInputRegex = new(NUMERIC_INPUT_PATTERN, RegexOptions.Compiled);
    private bool _hasCustomValue;
    private bool _isInitialized;
    /// <summary>
    /// While this flag is set, ValidateDate only converts the text. It shows no message box and
    /// does not reset Text.
    /// </summary>
    private bool _isLoading;

    public DateInput()
    {
        InitializeControl();
    }

    #region Date Conversion Methods

    /// <summary>
    /// If the text cannot be parsed, or names an impossible date (such as 31/02/24, which throws in
    /// the DateTime constructor), the result falls back to DefaultDateVar. Unlike
    /// ValidateAndAdjustDay, this path does not clamp the day.
    /// </summary>
    private string ConvertDisplayToDateVar(string displayText)
    {
        try
        {
            if (TryParseBasicComponents(displayText.Split('/'), out int day, out int month, out int year))
            {
                int fullYear = ConvertTwoDigitYear(year);
                DateTime date = new DateTime(fullYear, month, day);
                return date.ToString(VAR_FORMAT);
            }
        }
        catch (Exception)
        {
            // Fall back to default value if conversion fails
        }

        return DefaultDateVar;
    }

    #endregion

    #region Event Handlers

    private void OnDateInputLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the element is re-added to the visual tree. The guard makes
        // this setup run only once.
        if (_isInitialized) return;
        _isInitialized = true;

        if (!_hasCustomValue)
        {
            if (string.IsNullOrEmpty(Text))
            {
                // Set default values without triggering validation
                Text = DefaultDisplay;
                // DateVar is set directly because the Text assignment above does not update it.
                DateVar = DefaultDateVar;
            }
            else if (!string.IsNullOrEmpty(Text))
            {
                // If we have initial text from binding, convert it properly
                _hasCustomValue = true;
                // Text supplied by a binding before load is trusted as-is and converted without a
                // validation prompt.
                DateVar = ConvertDisplayToDateVar(Text);
            }
        }
    }

    /// <summary>
    ///     Sets the Text property directly and updates internal state
    /// </summary>
    /// <param name="text">The text to set</param>
    public void SetDirectTextValue(string text)
    {
        _hasCustomValue = true;
        _isLoading = true;

        try
        {
            // The order matters: Text must be assigned before ValidateDate runs, because
            // ValidateDate reads Text.
            Text = text; // Set the text directly first
            string newDateVar = ValidateDate(); // Validate the input
            UpdateDateVar(newDateVar); // Update DateVar

            // Force property change notification
            OnPropertyChanged(
                new DependencyPropertyChangedEventArgs(DefaultDateVarProperty, DefaultDateVar, newDateVar));

            // Move cursor to end
            SelectionStart = Text.Length;
        }
        finally
        {
            _isLoading = false;
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    ///     Updates the DateVar property with the provided value.
    /// </summary>
    /// <param name="newDate">The new date value in YYYYMMDD format.</param>
    public void UpdateDateVar(string newDate)
    {
        DateVar = newDate;
    }

    /// <summary>
    ///     Validates the current date text and returns the formatted date.
    /// </summary>
    /// <returns>The date in YYYYMMDD format, or a default value if invalid.</returns>
    public string ValidateDate()
    {
        // This is the quiet path used by SetDirectTextValue. Invalid text becomes DefaultDateVar,
        // and Text is left untouched.
        if (_isLoading)
        {
            return ConvertDisplayToDateVar(Text);
        }

        // Handle empty or placeholder input
        if (IsEmptyInput())
        {
            // An empty value is not an error. The control simply restores the default display and
            // value.
            return ResetToDefault();
        }

        // Validate complete date format (DD/MM/YY with separators)
        if (Text.Length == EXPECTED_DATE_LENGTH)
        {
            // Only the full 8-character form is accepted. A partial entry such as "01/02" (5
            // characters) falls through to the error below.
            return ValidateAndFormatDate();
        }

        // Invalid format
        ShowValidationError("Invalid date format. Please enter a date in DD/MM/YY format.");

        return ResetToDefault();
    }

    /// <summary>
    ///     Gets the current formatted date in YYYYMMDD format.
    /// </summary>
    /// <returns>The date string in YYYYMMDD format.</returns>
    public string GetFormattedDate()
    {
        return DateVar;
    }

    #endregion

    #region Private Methods

    /// <summary>
    ///     Initializes control properties and styles.
    /// </summary>
    private void InitializeControl()
    {
        // Configure control properties
        TextAlignment = TextAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        Width = 100;
        IsTabStop = true;
        TabIndex = 0;

        // Setup tooltip content and styling
        SetupTooltip();

        // Attach event handlers
        AttachEventHandlers();
    }

    /// <summary>
    ///     Sets up the tooltip with proper content and styling.
    /// </summary>
    private void SetupTooltip()
    {
        var tooltip = new ToolTip
        {
            Content = "Date Shortcuts:\n" +
                      "D - Today\n" +
                      "B - Beginning of Time\n" +
                      "E - End of Time\n" +
                      "M - Beginning of Current Month\n" +
                      "N - End of Current Month\n" +
                      "P - Beginning of Previous Month\n" +
                      "O - End of Previous Month"
        };

        try
        {
            // Try to apply the left-aligned tooltip style if it exists
            if (FindResource("LeftAlignedToolTip") is Style tooltipStyle)
            {
                tooltip.Style = tooltipStyle;
            }
        }
        catch (ResourceReferenceKeyNotFoundException)
        {
            // Fall back to default tooltip if style not found
        }

        ToolTip = tooltip;
    }

    /// <summary>
    ///     Attaches all event handlers.
    /// </summary>
    private void AttachEventHandlers()
    {
        Loaded += OnDateInputLoaded;
        GotFocus += OnDateInputGotFocus;
        LostFocus += OnDateInputLostFocus;
        PreviewTextInput += OnDateInputPreviewTextInput;
        PreviewKeyDown += OnDateInputPreviewKeyDown;
        KeyDown += OnDateInputKeyDown;
        PreviewMouseMove += OnDateInputPreviewMouseMove;
        PreviewMouseUp += OnDateInputPreviewMouseUp;
        SelectionChanged += OnDateInputSelectionChanged;
    }

    /// <summary>
    ///     Checks if the input is empty or contains only the placeholder mask.
    /// </summary>
    /// <returns>True if input should be treated as empty.</returns>
    private bool IsEmptyInput()
    {
        // The mask check covers text that still holds the "__/__/__" placeholder.
        return string.IsNullOrWhiteSpace(Text) || Text == EMPTY_DATE_MASK;
    }

    /// <summary>
    ///     Resets the control to default display and returns the default date value.
    /// </summary>
    /// <returns>The default date variable in YYYYMMDD format.</returns>
    private string ResetToDefault()
    {
        Text = DefaultDisplay;
        return DefaultDateVar;
    }

    /// <summary>
    ///     Validates and formats a complete date input.
    /// </summary>
    /// <returns>The formatted date in YYYYMMDD format, or default if invalid.</returns>
    private string ValidateAndFormatDate()
    {
        // Split and parse date components
        if (!TryParseBasicComponents(Text.Split('/'), out int day, out int month, out int year))
        {
            return HandleValidationError("Invalid date format. Please enter a date in DD/MM/YY format.");
        }

        // Validate year format (should be 2-digit)
        if (!ValidateYearFormat(year))
        {
            return HandleValidationError("Please enter a two-digit year.");
        }

        // Convert to full year
        int fullYear = ConvertTwoDigitYear(year);

        // Validate month
        if (!ValidateMonth(month))
        {
            return HandleValidationError("Invalid month. Please enter a month between 1 and 12.");
        }

        // Validate and adjust day
        int validatedDay = ValidateAndAdjustDay(day, month, fullYear);
        // Zero is the sentinel for a day below 1. Larger days are clamped rather than rejected.
        if (validatedDay == 0)
        {
            return HandleValidationError("Invalid day. Please enter a day greater than 0.");
        }

        // Create and format the final date
        return CreateAndFormatDate(validatedDay, month, fullYear);
    }

    /// <summary>
    ///     Attempts to parse basic date components (day, month, year).
    /// </summary>
    private static bool TryParseBasicComponents(string[] dateParts, out int day, out int month, out int year)
    {
        day = month = year = 0;
        return dateParts.Length == 3 &&
               int.TryParse(dateParts[0], out day) &&
               int.TryParse(dateParts[1], out month) &&
               int.TryParse(dateParts[2], out year);
    }

    /// <summary>
    ///     Validates year format (should be maximum 2 digits).
    /// </summary>
    private static bool ValidateYearFormat(int year)
    {
        // Only the upper bound is checked. Typed input contains digits only, so the year can never
        // be negative.
        return year <= 99;
    }

    /// <summary>
    ///     Validates month is within valid range (1-12).
    /// </summary>
    private static bool ValidateMonth(int month)
    {
        return month >= 1 && month <= 12;
    }

    /// <summary>
    ///     Validates day and adjusts it to the maximum valid day for the month/year.
    /// </summary>
    /// <returns>The validated day, or 0 if invalid.</returns>
    private static int ValidateAndAdjustDay(int day, int month, int year)
    {
        // For example, day 31 in month 02 of 2024 clamps to 29, and the same date in 2023 clamps
        // to 28.
        if (day < 1) return 0;

        int maxDaysInMonth = DateTime.DaysInMonth(year, month);
        return Math.Min(day, maxDaysInMonth);
    }

    /// <summary>
    ///     Converts 2-digit year to 4-digit year using boundary logic.
    /// </summary>
    private static int ConvertTwoDigitYear(int twoDigitYear)
    {
        // The year 79 itself counts as 2000s, so END_OF_TIME "79" resolves to 2079.
        return twoDigitYear > YEAR_BOUNDARY ? 1900 + twoDigitYear : 2000 + twoDigitYear;
    }

    /// <summary>
    ///     Creates and formats a valid date from components.
    /// </summary>
    private string CreateAndFormatDate(int day, int month, int year)
    {
        try
        {
            // The display is rewritten to the normalised format, so "1/2" style leftovers and
            // clamped days become visible to the user.
            var date = new DateTime(year, month, day);

            // Update display format
            Text = date.ToString(DISPLAY_FORMAT);

            // Return var format
            return date.ToString(VAR_FORMAT);
        }
        catch (ArgumentOutOfRangeException)
        {
            // This is a last guard. Earlier checks should already prevent it.
            return HandleValidationError("Invalid date combination.");
        }
    }

    /// <summary>
    ///     Handles validation errors by showing error and resetting.
    /// </summary>
    private string HandleValidationError(string message)
    {
        ShowValidationError(message);
        // Every failed validation both warns the user and replaces the text with DefaultDisplay.
        return ResetToDefault();
    }

    /// <summary>
    ///     Shows a validation error message.
    /// </summary>
    private static void ShowValidationError(string message)
    {
        // This is a modal warning. It blocks until the user closes it, even when raised from
        // LostFocus.
        BoostMessageBox.Show(message, "Date Validation", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK,
            null, null);
    }

    #endregion

    #region Date Shortcut Methods

    /// <summary>
    ///     Sets the date to today's date.
    /// </summary>
    private void SetToday()
    {
        // The date uses local machine time, so "today" follows the user's time zone.
        DateTime today = DateTime.Now;
        SetDateValue(today);
    }

    /// <summary>
    ///     Sets the date to the system epoch start date.
    /// </summary>
    private void SetBeginningOfTime()
    {
        // The display and the value are set together, so no validation round-trip is needed.
        Text = BEGIN_OF_TIME_DISPLAY;
        DateVar = BEGIN_OF_TIME_VAR;
        PositionCursorAtEnd();
    }

    /// <summary>
    ///     Sets the date to the system epoch end date.
    /// </summary>
    private void SetEndOfTime()
    {
        Text = END_OF_TIME_DISPLAY;
        DateVar = END_OF_TIME_VAR;
        PositionCursorAtEnd();
    }

    /// <summary>
    ///     Sets the date to the first day of the current month.
    /// </summary>
    private void SetBeginningOfCurrentMonth()
    {
        DateTime now = DateTime.Now;
        DateTime firstDay = new DateTime(now.Year, now.Month, 1);
        SetDateValue(firstDay);
    }

    /// <summary>
    ///     Sets the date to the last day of the current month.
    /// </summary>
    private void SetEndOfCurrentMonth()
    {
        DateTime now = DateTime.Now;
        DateTime lastDay = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
        SetDateValue(lastDay);
    }

    /// <summary>
    ///     Sets the date to the first day of the previous month.
    /// </summary>
    private void SetBeginningOfPreviousMonth()
    {
        DateTime now = DateTime.Now;
        DateTime firstDayCurrentMonth = new DateTime(now.Year, now.Month, 1);
        // Starting from the 1st of the month makes AddMonths safe from day clamping. January rolls
        // back to December of the previous year.
        DateTime firstDayPreviousMonth = firstDayCurrentMonth.AddMonths(-1);
        SetDateValue(firstDayPreviousMonth);
    }

    /// <summary>
    ///     Sets the date to the last day of the previous month.
    /// </summary>
    private void SetEndOfPreviousMonth()
    {
        DateTime now = DateTime.Now;
        DateTime firstDayCurrentMonth = new DateTime(now.Year, now.Month, 1);
        // Stepping back one day from the 1st gives the last day of the previous month, including
        // February in leap years.
        DateTime lastDayPreviousMonth = firstDayCurrentMonth.AddDays(-1);
        SetDateValue(lastDayPreviousMonth);
    }

    /// <summary>
    ///     Sets the date value and updates both display and variable formats.
    /// </summary>
    /// <param name="date">The date to set.</param>
    private void SetDateValue(DateTime date)
    {
        // Text and DateVar must always be set together. The typing path updates DateVar only on
        // focus loss.
        Text = date.ToString(DISPLAY_FORMAT);
        DateVar = date.ToString(VAR_FORMAT);
        PositionCursorAtEnd();
    }

    /// <summary>
    ///     Positions the cursor at the end of the text.
    /// </summary>
    private void PositionCursorAtEnd()
    {
        SelectionStart = Text.Length;
    }

    #endregion

    #region Event Handlers (Private)

    private void OnDateInputGotFocus(object sender, RoutedEventArgs e)
    {
        SelectAll();
    }

    private void OnDateInputLostFocus(object sender, RoutedEventArgs e)
    {
        // Validate on focus loss to ensure DateVar is always up to date
        string newDateVar = ValidateDate();
        UpdateDateVar(newDateVar);
    }

    private void OnDateInputPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // First check if input is numeric
        if (!NumericInputRegex.IsMatch(e.Text))
        {
            // Only single digits pass here, so letters used as shortcuts never end up in the text.
            e.Handled = true;
            return;
        }

        // Process the numeric input and check if it's valid
        var processedInput = ProcessNumericInput(e.Text);
        if (processedInput == null)
        {
            e.Handled = true;
            return;
        }

        // Apply the validated input
        Text = processedInput;
        PositionCursorAtEnd();
        e.Handled = true;
    }

    /// <summary>
    ///     Processes numeric input and returns the updated text or null if invalid.
    /// </summary>
    /// <param name="inputChar">The input character to process.</param>
    /// <returns>The processed text or null if input should be rejected.</returns>
    private string? ProcessNumericInput(string inputChar)
    {
        // Remove any existing separators to get clean digits
        var existingText = Text.Replace("/", "");

        // If text is selected, it replaces the entire content
        if (SelectionLength == Text.Length)
        {
            // When everything is selected (including an empty box, where 0 == 0), the digit starts
            // a fresh entry instead of appending.
            existingText = inputChar;
        }
        // Otherwise, append the new digit if within limits
        else if (existingText.Length < MAX_DIGITS_WITHOUT_SEPARATORS)
        {
            existingText += inputChar;
        }
        else
        {
            // Reject input if it would exceed maximum digits
            return null;
        }

        // For example, "0102" becomes "01/02/" and "010224" becomes "01/02/24". Six digits is the
        // maximum.
        return FormatWithSeparators(existingText);
    }

    /// <summary>
    ///     Formats the date string with separators based on the number of digits.
    /// </summary>
    /// <param name="digits">The string containing only digits.</param>
    /// <returns>The formatted date string with appropriate separators.</returns>
    private static string FormatWithSeparators(string digits)
    {
        // Insert at index 5 on a 5-character string appends a trailing slash, so 4 digits show as
        // "DD/MM/".
        return digits.Length switch
        {
            >= 4 => digits.Insert(2, "/").Insert(5, "/"), // DD/MM/YY (for 4+ digits)
            >= 2 => digits.Insert(2, "/"), // DD/MM (for 2-3 digits)
            _ => digits // Just DD or less (for 0-1 digits)
        };
    }

    private void OnDateInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handle navigation keys that should move caret to end
        if (e.Key == Key.Left || e.Key == Key.Right)
        {
            // Caret movement is suppressed because entry only ever appends at the end.
            e.Handled = true;
            PositionCursorAtEnd();
        }
    }

    private void OnDateInputKeyDown(object sender, KeyEventArgs e)
    {
        bool handled = e.Key switch
        {
            Key.D => ExecuteShortcut(SetToday),
            Key.B => ExecuteShortcut(SetBeginningOfTime),
            Key.E => ExecuteShortcut(SetEndOfTime),
            Key.M => ExecuteShortcut(SetBeginningOfCurrentMonth),
            Key.N => ExecuteShortcut(SetEndOfCurrentMonth),
            Key.P => ExecuteShortcut(SetBeginningOfPreviousMonth),
            Key.O => ExecuteShortcut(SetEndOfPreviousMonth),
            _ => false
        };

        // Keys that are not shortcuts stay unhandled so normal TextBox handling still runs.
        e.Handled = handled;
    }

    /// <summary>
    ///     Executes a date shortcut action and marks the event as handled.
    /// </summary>
    private static bool ExecuteShortcut(Action shortcutAction)
    {
        shortcutAction();
        return true; // Shortcut key handled
    }

    private void OnDateInputPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Disable drag-select
        if (e.LeftButton == MouseButtonState.Pressed && IsMouseCaptured)
        {
            // The drag is cancelled so a partial selection cannot be made and then edited
            // mid-string.
            Mouse.SetCursor(Cursors.No);
            e.Handled = true;
        }
    }

    /// <summary>
    /// SelectAll is queued on the dispatcher so it runs after the TextBox finishes placing the
    /// caret for the click.
    /// </summary>
    private void OnDateInputPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ensure full selection after mouse click
        Dispatcher.BeginInvoke(new Action(SelectAll));
    }

    private void OnDateInputSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Stop collapsing selection on click; always select all
        if (SelectionLength > 0 && SelectionLength != Text.Length)
        {
            // Partial selections are widened to the whole text. An empty selection is left alone
            // so the caret can sit at the end.
            SelectAll();
        }
    }

    #endregion

    #region Static Event Handlers

    private static void OnDefaultDateVarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DateInput control) return;

        // A changed default overwrites the current value, even when the user has typed something.
        control.DateVar = (string)e.NewValue;
        if (!control._isInitialized && !string.IsNullOrEmpty(control.DefaultDisplay))
        {
            // Before load, the display is kept in step with the new default.
            control.Text = control.DefaultDisplay;
        }
    }

    private static void OnDefaultDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DateInput control)
        {
            // A new DefaultDisplay always replaces the visible text, at any time.
            control.Text = (string)e.NewValue;
        }
    }

    #endregion
}
