using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Boost.App.Core.Services;

namespace Boost.App.UI.Components;

/// <summary>
/// A compact month entry that takes the month and year as one number, MMYY:
/// 0625 is June 2025.
///
/// The year is always 20YY. A month later than <see cref="MaxMonth"/> is refused.
/// </summary>
public partial class MonthYearInput : UserControl
{
    public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(
        nameof(LabelText), typeof(string), typeof(MonthYearInput), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SelectedMonthProperty = DependencyProperty.Register(
        nameof(SelectedMonth), typeof(DateOnly?), typeof(MonthYearInput));

    public const string EntryPrompt = "Enter the month as MMYY, for example 0625.";
    public const string FutureMonthMessage = "The month can't be later than the current month.";

    /// <summary>
    /// Guards against re-entry, because setting EntryBox.Text inside TextChanged raises TextChanged
    /// again.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Text length after the last change, so growth (typing) can be told apart from deletion.
    /// </summary>
    private int _previousLength;

    public MonthYearInput()
    {
        InitializeComponent();
        // Taken once at construction, so a control left open past month end keeps the earlier
        // month as its limit.
        MaxMonth = MonthYearRange.FirstOfMonth(DateOnly.FromDateTime(DateTime.Today));
        UpdateStatus();
    }

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    /// <summary>The chosen month, the first day of that month. Null while what's
    /// typed isn't a complete, permitted month.</summary>
    public DateOnly? SelectedMonth
    {
        get => (DateOnly?)GetValue(SelectedMonthProperty);
        // Only the typed text sets this, through UpdateStatus, so it always matches what's in the
        // box.
        private set => SetValue(SelectedMonthProperty, value);
    }

    /// <summary>The latest month that may be chosen. Normally the current one, so
    /// a month still to come can't be reported on.</summary>
    public DateOnly MaxMonth { get; set; }

    /// <summary>The sentence to show the user when no month can be taken: the
    /// future-month message for a month still to come, otherwise the entry prompt.</summary>
    public string SelectionProblem =>
        MonthYearRange.Evaluate(EntryBox.Text, MaxMonth, out _) == MonthEntryStatus.Future
            ? FutureMonthMessage
            : EntryPrompt;

    public void FocusEntry() => EntryBox.Focus();

    private void EntryBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Nothing but digits, with one possible slash between month and year.
        e.Handled = !e.Text.All(c =>
            char.IsAsciiDigit(c) || (c == '/' && !EntryBox.Text.Contains('/')));
    }

    private void EntryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formatting) return;

        var text = EntryBox.Text;
        // The slash is inserted only when text grew and the caret is at the end. Deleting the
        // slash therefore doesn't bring it straight back, and edits in the middle are left alone.
        if (text.Length > _previousLength && EntryBox.CaretIndex == text.Length)
        {
            var formatted = MonthYearRange.FormatEntry(text);
            // The inserted slash must not push the text past the box's length limit.
            if (formatted != text && formatted.Length <= EntryBox.MaxLength)
            {
                _formatting = true;
                EntryBox.Text = formatted;
                EntryBox.CaretIndex = formatted.Length;
                _formatting = false;
                text = formatted;
            }
        }
        _previousLength = text.Length;

        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var status = MonthYearRange.Evaluate(EntryBox.Text, MaxMonth, out var month);

        // Incomplete, invalid and future entries all leave SelectedMonth null.
        SelectedMonth = status == MonthEntryStatus.Valid ? month : null;

        Placeholder.Visibility = EntryBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A valid month shows its last day: 0625 gives 30 June 2025.
        StatusText.Text = status switch
        {
            MonthEntryStatus.Valid => "As at " + ExportDates.Date(MonthYearRange.MonthEnd(month).ToDateTime(TimeOnly.MinValue)),
            MonthEntryStatus.Invalid => "Not a valid month",
            MonthEntryStatus.Future => "Later than the current month",
            _ => "For example, 0625"
        };

        // Only invalid and future entries turn red; empty and half-typed entries keep the default
        // colour.
        if (status is MonthEntryStatus.Invalid or MonthEntryStatus.Future)
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brand.Error.Brush");
        else
            StatusText.ClearValue(TextBlock.ForegroundProperty);
    }
}

/// <summary>Reads a month and year typed as a single number, MMYY, for example 0625
/// for June 2025. The month is two digits and the year is always 20YY.</summary>
public static partial class MonthYearRange
{
    public static DateOnly FirstOfMonth(DateOnly date) => new(date.Year, date.Month, 1);

    public static DateOnly MonthEnd(DateOnly month) =>
        new(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));

    /// <summary>Whether a month may be chosen: no later than the month of
    /// <paramref name="maxMonth"/>.</summary>
    public static bool IsAllowed(DateOnly month, DateOnly maxMonth) =>
        FirstOfMonth(month) <= FirstOfMonth(maxMonth);

    /// <summary>A slash after the month's two digits, so MM and YY read as a month and a
    /// year rather than one four-figure number.</summary>
    public static string FormatEntry(string text) =>
        text.Length >= 2 && text.All(char.IsAsciiDigit) ? text[..2] + "/" + text[2..] : text;

    /// <summary>
    /// Says what's typed without needing it to be finished. Four digits, or a month
    /// and a two-digit year separated by a slash, is a complete month and year; the
    /// beginnings of such an entry are incomplete, and anything else is invalid.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<month>[0-9]{2})/?|(?<month>[0-9])/)(?<year>[0-9]{2})$")]
    private static partial Regex CompleteEntry();

    /// <summary>
    /// Beginnings of an entry: "0", "06", "06/", "06/2" and "062". "6/" also counts, as the start
    /// of "6/25".
    /// </summary>
    [GeneratedRegex(@"^\d{1,2}(?:/\d?)?$|^\d{3}$")]
    private static partial Regex PartialEntry();

    public static MonthEntryStatus Evaluate(string? text, DateOnly maxMonth, out DateOnly month)
    {
        month = default;
        // Surrounding spaces are ignored, and null counts as empty.
        var entry = text?.Trim() ?? "";
        if (entry.Length == 0) return MonthEntryStatus.Empty;

        var match = CompleteEntry().Match(entry);
        if (!match.Success)
            return PartialEntry().IsMatch(entry)
                 ? MonthEntryStatus.Incomplete
                 : MonthEntryStatus.Invalid;

        var monthNumber = int.Parse(match.Groups["month"].Value, System.Globalization.CultureInfo.InvariantCulture);
        // The pattern accepts any two digits, so 00 and 13 to 99 are refused here.
        if (monthNumber is < 1 or > 12) return MonthEntryStatus.Invalid;

        // Two-digit year 25 becomes 2025, so only 2000 to 2099 can be entered.
        var candidate = new DateOnly(
            2000 + int.Parse(match.Groups["year"].Value, System.Globalization.CultureInfo.InvariantCulture),
            monthNumber, 1);

        // Compared by month only: any day of MaxMonth's month allows that month.
        if (!IsAllowed(candidate, maxMonth)) return MonthEntryStatus.Future;

        month = candidate;
        return MonthEntryStatus.Valid;
    }
}
