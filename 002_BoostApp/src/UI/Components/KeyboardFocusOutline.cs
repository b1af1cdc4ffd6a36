namespace Boost.App.UI.Components;

using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>
///     Hides the focus rectangle WPF draws for focused controls, showing it only
///     when focus was moved with the keyboard (Tab or arrow keys).
/// </summary>
public static class KeyboardFocusOutline
{
    /// <summary>
    /// Per-thread flag, because each UI thread has its own dispatcher that clears it.
    /// </summary>
    [ThreadStatic]
    private static bool _navigating;
    /// <summary>
    /// Class handlers are registered per process and cannot be removed, so registering twice would
    /// attach duplicate handlers.
    /// </summary>
    private static bool _registered;

    /// <summary>
    ///     Registers the handlers once.
    /// </summary>
    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;

        // Handled events are included so navigation keys consumed by controls still mark the flag.
        EventManager.RegisterClassHandler(typeof(UIElement), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);

        // Registered on FrameworkElement because FocusVisualStyle is defined there.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), Keyboard.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewGotKeyboardFocus), true);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // The flag is cleared once the resulting focus change has been processed.
            case Key.Tab or Key.Up or Key.Down or Key.Left or Key.Right:
                _navigating = true;
                // Background priority runs after the focus change the key causes, so the flag is
                // still set when that focus arrives.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () => _navigating = false);
                break;
        }
    }

    private static void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The preview event tunnels through ancestors, so only the element actually receiving
        // focus is changed.
        if (!ReferenceEquals(sender, e.NewFocus) || sender is not FrameworkElement element)
        {
            return;
        }

        // Restore the default focus visual for keyboard navigation; hide it otherwise.
        if (_navigating)
        {
            // ClearValue restores the style-provided focus visual rather than the local null set
            // below.
            element.ClearValue(FrameworkElement.FocusVisualStyleProperty);
        }
        else
        {
            element.FocusVisualStyle = null;
        }
    }
}
