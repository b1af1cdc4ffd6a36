/*
 * Runs the application's one-time shutdown sequence. The first call to InitiateShutdown sets a
 * flag under a lock, and any later or concurrent call returns at once. That call saves user
 * settings, closes windows unless MainWindowIsClosing is set, forces a collection, calls
 * App.ReleaseMutexAndShutdown, and then, again unless MainWindowIsClosing is set, shuts the WPF
 * application down on its dispatcher thread. Most steps swallow their own exceptions. A failure
 * that escapes them goes to the critical-error path, which always ends the process with exit code
 * 1.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Boost.App.UI.Windows;

namespace Boost.App.Core.Services;

/// <summary>
/// Reentrancy-guarded, idempotent shutdown: <see cref="InitiateShutdown"/> saves every
/// user settings instance, releases the single-instance mutex, closes all open windows,
/// garbage-collects, and calls <c>Application.Shutdown()</c> — unless
/// <see cref="MainWindowIsClosing"/> is already true, in which case windows are left
/// alone and shutdown is assumed to be handled from the main window's own closing path.
/// Entire cleanup is best-effort; a critical failure shows a "Critical Error"
/// <see cref="BoostMessageBox"/> if possible, and hard-exits with code 1.
/// </summary>
public static class ApplicationShutdownManager
{
    private static readonly object ShutdownLock = new();
    private static volatile bool _isShuttingDown;

    public static bool MainWindowIsClosing { get; set; }

    public static void InitiateShutdown(Exception? exception = null)
    {
        // The check and the set happen together inside the lock, so two threads cannot both get
        // past here. The flag is never cleared, so the sequence runs at most once per process.
        lock (ShutdownLock)
        {
            if (_isShuttingDown)
                return;
            _isShuttingDown = true;
        }

        try
        {
            PerformCleanup();
            // This runs after cleanup, so settings are already saved before it. An exception it
            // throws is not caught locally and reaches HandleCriticalShutdownError.
            App.ReleaseMutexAndShutdown();

            if (!MainWindowIsClosing)
                ShutdownApplication();
        }
        catch (Exception ex)
        {
            HandleCriticalShutdownError(ex);
        }
    }

    /// <summary>
    /// Runs the same sequence on a thread-pool thread. Dispatcher work inside it is done with a
    /// synchronous Invoke, so the task finishes only after those calls return.
    /// </summary>
    public static Task InitiateShutdownAsync(Exception? exception = null) =>
        Task.Run(() => InitiateShutdown(exception));

    private static void PerformCleanup()
    {
        try
        {
            SaveAllUserSettings();
            if (!MainWindowIsClosing)
                CloseAllWindows();
            PerformGarbageCollection();
        }
        catch (Exception)
        {
        }
    }

    private static void SaveAllUserSettings()
    {
        try
        {
            UserSettingsManager.SaveAllInstances();
            // Blocks the calling thread for two seconds after saving, before any window is closed.
            System.Threading.Thread.Sleep(2000);
        }
        catch (Exception)
        {
        }
    }

    private static void CloseAllWindows()
    {
        try
        {
            if (Application.Current?.Windows == null) return;

            // ToList takes a snapshot first, because closing a window removes it from
            // Application.Current.Windows while the loop is running.
            foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
            {
                // Only windows that are loaded and visible get closed; hidden or unloaded windows
                // are left as they are.
                if (window != null &&
                    window.IsLoaded &&
                    window.Visibility == Visibility.Visible)
                {
                    try
                    {
                        window.Close();
                    }
                    catch (InvalidOperationException invEx) when (invEx.Message.Contains("Cannot set Visibility") || invEx.Message.Contains("while a Window is closing"))
                    {
                        continue;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static void PerformGarbageCollection()
    {
        try
        {
            // Collecting, waiting for finalizers, then collecting again also reclaims objects that
            // were released by their finalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        catch
        {
        }
    }

    private static void ShutdownApplication()
    {
        try
        {
            if (Application.Current?.Dispatcher == null) return;

            // Shutdown has to run on the dispatcher's thread; from any other thread it is
            // marshalled there with Invoke.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Shutdown();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
        }
        catch
        {
            // If the normal shutdown throws, the process is terminated with exit code 1.
            Environment.Exit(1);
        }
    }

    private static void HandleCriticalShutdownError(Exception exception)
    {
        try
        {
            // With no application or dispatcher the message is skipped, but the finally block
            // still exits.
            if (Application.Current?.Dispatcher == null) return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                ShowCriticalErrorMessage(exception);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => ShowCriticalErrorMessage(exception));
            }
        }
        catch
        {
        }
        finally
        {
            Environment.Exit(1);
        }
    }

    private static void ShowCriticalErrorMessage(Exception exception)
    {
        BoostMessageBox.Show(
            $"Critical error during application shutdown: {exception.Message}\n\nThe application will now force close.",
            "Critical Error",
            BoostMessageBoxType.Error);
    }
}
