/*
 * Combines a label, an inner date input and a calendar popup into one date field. Values are shown
 * as dd/MM/yy and stored as yyyyMMdd, with two-digit years split at 79/80. Text or defaults set
 * before Loaded wait in a PendingDateState and are applied when the control loads. A static table,
 * keyed weakly by window, hooks each window's PreviewMouseDown once. That hook closes any open
 * popup in the window when a click lands outside it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Boost.App.UI.Behaviors;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Boost.App.UI.Components
{
    public partial class DateInputWithLabel : UserControl
    {
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(
                "LabelText",
                typeof(string),
                typeof(DateInputWithLabel),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The change callback forwards new values to the inner input or queues them. The
        /// registered default itself never fires the callback.
        /// </summary>
        public static readonly DependencyProperty DefaultDateVarProperty =
            DependencyProperty.Register(
                "DefaultDateVar",
                typeof(string),
                typeof(DateInputWithLabel),
                new PropertyMetadata("19800101", OnDefaultDateVarChanged));

        /// <summary>
        /// Display form of the same default date: ConvertDisplayToDateVar turns "01/01/80" into
        /// "19800101".
        /// </summary>
        public static readonly DependencyProperty DefaultDisplayProperty =
            DependencyProperty.Register(
                "DefaultDisplay",
                typeof(string),
                typeof(DateInputWithLabel),
                new PropertyMetadata("01/01/80", OnDefaultDisplayChanged));

        // TabIndex property
        public static readonly DependencyProperty TabIndexProperty =
            DependencyProperty.Register(
                "TabIndex",
                typeof(int),
                typeof(DateInputWithLabel),
                new PropertyMetadata(0));

        // Expose the command
        public static RoutedCommand ToggleCalendarCommand { get; } = new RoutedCommand();

        // Keyed weakly by window and holding weak references, so closed windows and
        // their date controls can still be collected.
        private static readonly ConditionalWeakTable<Window, List<WeakReference<DateInputWithLabel>>> WindowControls = new();
        /// <summary>
        /// Once set, changes to DefaultDateVar and DefaultDisplay are ignored, so they cannot
        /// overwrite loaded or picked text.
        /// </summary>
        private bool _hasCustomDateValue;
        /// <summary>
        /// False until Loaded; until then, default changes go into _pendingState instead of the
        /// inner input.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Kept so the Closed handler can unregister from the same window it registered with.
        /// </summary>
        private Window? _parentWindow;
        private PendingDateState? _pendingState;

        /// <summary>
        /// CustomDisplay and HasCustomValue come from SetText in one step. DateVar and Display stay
        /// settable because the two default callbacks fill them into one shared instance.
        /// </summary>
        private sealed class PendingDateState
        {
            public string? CustomDisplay { get; init; }
            public bool HasCustomValue { get; init; }
            public string? DateVar { get; set; }
            public string? Display { get; set; }
        }

        public DateInputWithLabel()
        {
            InitializeComponent();
            _isInitialized = false;
            _hasCustomDateValue = false;
            Loaded += OnControlLoaded;

            // Register the command binding
            CommandBindings.Add(new CommandBinding(ToggleCalendarCommand, ExecuteToggleCalendar));
        }

        public int TabIndex
        {
            get => (int)GetValue(TabIndexProperty);
            set => SetValue(TabIndexProperty, value);
        }

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        public string DefaultDateVar
        {
            get => (string)GetValue(DefaultDateVarProperty);
            set => SetValue(DefaultDateVarProperty, value);
        }

        public string DefaultDisplay
        {
            get => (string)GetValue(DefaultDisplayProperty);
            set => SetValue(DefaultDisplayProperty, value);
        }

        /// <summary>
        /// Example: SetText("15/03/24") while the inner input does not exist makes this return
        /// "20240315". With no custom text it returns DefaultDateVar.
        /// </summary>
        public string DateVar
        {
            get
            {
                // Once the control is initialised use its authoritative value
                if (DateInputControl != null)
                {
                    return DateInputControl.DateVar;
                }

                // Before initialisation or if no custom value was stored, fall back to the default
                if (_pendingState is not { HasCustomValue: true, CustomDisplay: not null })
                {
                    return DefaultDateVar;
                }

                // Convert the custom display value (dd/MM/yy) back to the expected yyyymmdd var
                return ConvertDisplayToDateVar(_pendingState.CustomDisplay);
            }
        }

        /// <summary>
        /// The flag is set before either branch, so default changes that arrive later are ignored
        /// even while the text is still pending.
        /// </summary>
        public void SetText(string text)
        {
            // Mark that a custom value is being loaded
            _hasCustomDateValue = true;

            // If control is already initialized, set it immediately
            if (DateInputControl != null)
            {
                ApplyTextToControl(text);
                return;
            }

            // Otherwise store the pending state for when the control initializes
            _pendingState = new PendingDateState
            {
                CustomDisplay = text,
                HasCustomValue = true
            };
        }

        /// <summary>
        /// The pending state is cleared after it is applied, so a later Loaded does not apply it
        /// again.
        /// </summary>
        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            InitializeWindowHandling();
            _isInitialized = true;

            if (_pendingState != null)
            {
                ApplyPendingState();
                _pendingState = null;
            }
        }

        private void DatePicker_SelectedDatesChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DatePicker.SelectedDate.HasValue)
            {
                DateTime selectedDate = DatePicker.SelectedDate.Value;
                // Example: 15 March 2024 is written as "15/03/24" and pushed into the inner input
                // like typed text.
                string displayDate = selectedDate.ToString("dd/MM/yy");

                ApplyTextToControl(displayDate);
                _hasCustomDateValue = true;

                // Close the calendar popup after a date is selected
                CalendarPopup.IsOpen = false;
            }
        }

        private void DatePicker_PreviewMouseUp(object? sender, MouseButtonEventArgs e)
        {
            // Only act on a click when it lands on a day button; other clicks inside the popup
            // (e.g. on the month header or blank space) shouldn't dismiss it. Search from the
            // original source so a click on a sub-element of a day button is matched too.
            if (VisualTreeSearch.FindAncestor<CalendarDayButton>(e.OriginalSource as DependencyObject) != null)
            {
                // Input priority delays the close until the current mouse-up is done, so the
                // calendar can finish handling the click first.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CalendarPopup.IsOpen = false;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void ExecuteToggleCalendar(object? sender, ExecutedRoutedEventArgs e)
        {
            // Close the calendar if it's already open
            if (CalendarPopup.IsOpen)
            {
                CalendarPopup.IsOpen = false;
            }
            else
            {
                // Set the current date in the control if applicable
                SetCalendarDate();

                // Open the popup
                CalendarPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// If the direct set throws for any reason, the text is assigned plainly. Raising LostFocus
        /// then lets the inner input's focus-leave handling run on it.
        /// </summary>
        private void ApplyTextToControl(string text)
        {
            if (DateInputControl == null)
            {
                return;
            }

            try
            {
                DateInputControl.SetDirectTextValue(text);
            }
            catch (Exception)
            {
                DateInputControl.Text = text;
                DateInputControl.RaiseEvent(new RoutedEventArgs(LostFocusEvent));
            }

            // A synchronous empty call at Render priority returns only after queued work at Render
            // priority and above has been processed.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void ApplyPendingState()
        {
            if (_pendingState == null)
            {
                return;
            }

            // Custom text wins over queued defaults. After it is applied, the date var is set from
            // the validated text so the two agree.
            if (_pendingState.HasCustomValue && _pendingState.CustomDisplay != null)
            {
                ApplyTextToControl(_pendingState.CustomDisplay);
                _hasCustomDateValue = true;

                if (DateInputControl == null)
                {
                    return;
                }

                string validatedDateVar = DateInputControl.ValidateDate();
                DateInputControl.UpdateDateVar(validatedDateVar);

                return;
            }

            if (_pendingState.DateVar != null)
            {
                DateInputControl!.DefaultDateVar = _pendingState.DateVar;
            }

            if (_pendingState.Display != null)
            {
                DateInputControl!.DefaultDisplay = _pendingState.Display;
                DateInputControl.Text = _pendingState.Display;

                // LostFocus is deferred to Loaded priority, so it runs after the default text has
                // been assigned and processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DateInputControl.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void SetCalendarDate()
        {
            string[] formats = ["dd/MM/yy", "dd/MM/yyyy"];

            // Accepts both dd/MM/yy and dd/MM/yyyy. Text that fails both leaves the picker with no
            // selection.
            if (DateTime.TryParseExact(
                    DateInputControl.Text,
                    formats,
                    // Two-digit years follow the same 79/80 cutoff as ConvertDisplayToDateVar.
                    DateInput.TwoDigitYearCulture,
                    DateTimeStyles.None,
                    out DateTime parsedDate))
            {
                // Reached only for a four-digit form with a small year. Example: "15/03/0024"
                // parses as year 24 and is moved to 2024.
                if (parsedDate.Year < 100)
                {
                    // Map two-digit years with a 79/80 cutoff so the calendar shows the right year
                    int fullYear = parsedDate.Year <= 79
                        ? 2000 + parsedDate.Year
                        : 1900 + parsedDate.Year;
                    parsedDate = new DateTime(fullYear, parsedDate.Month, parsedDate.Day);
                }

                DatePicker.SelectedDate = parsedDate;
            }
            else
            {
                DatePicker.SelectedDate = null;
            }
        }

        /// <summary>
        /// Expects exactly three numeric parts. "5/3/80" becomes "19800305" and "15/03/24" becomes
        /// "20240315"; any other shape gives "19800101".
        /// </summary>
        private static string ConvertDisplayToDateVar(string displayFormat)
        {
            // Convert dd/MM/yy back to yyyymmdd for the backend
            string[] parts = displayFormat.Split('/');
            if (parts.Length == 3 &&
                int.TryParse(parts[0], out int day) &&
                int.TryParse(parts[1], out int month) &&
                int.TryParse(parts[2], out int year))
            {
                // interpret 2-digit years with a 79/80 cutoff
                if (year <= 79)
                    year = 2000 + year;
                else
                    year = 1900 + year;

                return $"{year:0000}{month:00}{day:00}";
            }

            return "19800101"; // Default fallback
        }

        private void InitializeWindowHandling()
        {
            // With no parent window there is no outside-click closing and no Closed cleanup for
            // this control.
            _parentWindow = Window.GetWindow(this);
            if (_parentWindow == null)
            {
                return;
            }

            RegisterControl(this, _parentWindow);
            _parentWindow.Closed += OnParentWindowClosed;
        }

        private void OnParentWindowClosed(object? sender, EventArgs e)
        {
            if (_parentWindow == null)
            {
                return;
            }

            UnregisterControl(this, _parentWindow);
            _parentWindow.Closed -= OnParentWindowClosed;
            _parentWindow = null;
        }

        private static void RegisterControl(DateInputWithLabel control, Window window)
        {
            // Only the first control in a window subscribes to PreviewMouseDown, so each window
            // has one handler however many date fields it holds.
            if (!WindowControls.TryGetValue(window, out List<WeakReference<DateInputWithLabel>>? controls))
            {
                controls = new List<WeakReference<DateInputWithLabel>>();
                WindowControls.Add(window, controls);

                window.PreviewMouseDown += HandleGlobalClickOutside;
            }

            // Prune dead weak references while we're here, then add the new one
            controls.RemoveAll(wr => !wr.TryGetTarget(out _));
            controls.Add(new WeakReference<DateInputWithLabel>(control));
        }

        private static void UnregisterControl(DateInputWithLabel control, Window window)
        {
            if (!WindowControls.TryGetValue(window, out List<WeakReference<DateInputWithLabel>>? controls))
            {
                return;
            }

            // Drops this control and any collected entries. When the list empties, the window
            // handler and table entry go too.
            controls.RemoveAll(wr => !wr.TryGetTarget(out DateInputWithLabel? target) || ReferenceEquals(target, control));

            if (controls.Count == 0)
            {
                window.PreviewMouseDown -= HandleGlobalClickOutside;
                WindowControls.Remove(window);
            }
        }

        /// <summary>
        /// PreviewMouseDown is seen before child elements handle the click. The list is copied with
        /// ToArray so it can change safely during the loop.
        /// </summary>
        private static void HandleGlobalClickOutside(object? sender, MouseButtonEventArgs e)
        {
            if (sender is not Window window ||
                !WindowControls.TryGetValue(window, out List<WeakReference<DateInputWithLabel>>? registeredControls))
            {
                return;
            }

            // Prune dead weak references before the iteration in case the GC has cleared any
            registeredControls.RemoveAll(wr => !wr.TryGetTarget(out _));

            foreach (WeakReference<DateInputWithLabel> wr in registeredControls.ToArray())
            {
                if (!wr.TryGetTarget(out DateInputWithLabel? control))
                {
                    continue;
                }

                if (!control.CalendarPopup.IsOpen)
                {
                    continue;
                }

                if (ShouldClosePopup(control, e))
                {
                    control.CalendarPopup.IsOpen = false;
                }
            }
        }

        private static bool ShouldClosePopup(DateInputWithLabel control, MouseButtonEventArgs e)
        {
            // keep open on a click on the button; its command toggles the popup
            if (IsPointInBounds(e.GetPosition(control.CalendarButton), control.CalendarButton))
                return false;

            // If the popup's child is not a Border, there is no area to test, so any click outside
            // the button closes it.
            if (control.CalendarPopup.Child is not Border popupChild)
                return true;

            // close if click outside the popup's child
            return !IsPointInBounds(e.GetPosition(popupChild), popupChild);
        }

        private static bool IsPointInBounds(Point point, FrameworkElement element)
        {
            // Edges count as inside: for an element 100 wide, X = 100 is inside and 100.5 is
            // outside.
            return point.X >= 0 && point.X <= element.ActualWidth &&
                   point.Y >= 0 && point.Y <= element.ActualHeight;
        }


        private static void OnDefaultDateVarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Returns early after SetText or a calendar pick, so a binding that later changes the
            // default cannot replace the user's date.
            if (d is not DateInputWithLabel control || control._hasCustomDateValue)
            {
                return;
            }

            string? newValue = (string?)e.NewValue;
            if (!control._isInitialized)
            {
                // Reuses any pending state, so a DefaultDisplay value queued earlier is kept
                // alongside this one.
                control._pendingState ??= new PendingDateState();
                control._pendingState.DateVar = newValue;
            }
            else
            {
                control.DateInputControl?.DefaultDateVar = newValue!;
            }
        }

        private static void OnDefaultDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DateInputWithLabel control || control._hasCustomDateValue)
            {
                return;
            }

            string? newValue = (string?)e.NewValue;
            if (!control._isInitialized)
            {
                control._pendingState ??= new PendingDateState();
                control._pendingState.Display = newValue;
            }
            else
            {
                control.DateInputControl?.DefaultDisplay = newValue!;
            }
        }
    }
}
