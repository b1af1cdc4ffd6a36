/*
 * Fixes up the HTML that a DataGrid copy leaves on the clipboard. Register adds one window-wide
 * handler. After a Copy that starts inside a DataGrid, it reads the clipboard and runs the HTML
 * text through Repair. It then writes back a new data object that keeps every original format and
 * replaces only the HTML.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Boost.App.UI.Components
{
    internal static class DataGridHtmlClipboard
    {
        /// <summary>
        /// Each offset is padded to eight digits, so the header is the same length whatever numbers
        /// go into it, as long as each stays below 100,000,000.
        /// </summary>
        private const string HeaderFormat = "Version:1.0\r\nStartHTML:{0:D8}\r\nEndHTML:{1:D8}\r\nStartFragment:{2:D8}\r\nEndFragment:{3:D8}\r\n";
        private const string StartMarker = "<!--StartFragment-->";
        private const string EndMarker = "<!--EndFragment-->";
        private const string BeforeFragment = "<HTML>\r\n<BODY>\r\n<!--StartFragment-->";
        private const string AfterFragment = "<!--EndFragment-->\r\n</BODY>\r\n</HTML>";

        private static bool _registered;

        public static void Register()
        {
            if (_registered)
                return;

            _registered = true;
            // handledEventsToo is needed because the grid's Copy binding marks the command
            // handled; without it grid copies would never reach this handler.
            EventManager.RegisterClassHandler(
                typeof(Window),
                CommandManager.ExecutedEvent,
                new ExecutedRoutedEventHandler(RepairAfterCopy),
                handledEventsToo: true);
        }

        private static void RepairAfterCopy(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command != ApplicationCommands.Copy ||
                VisualTreeSearch.FindAncestor<DataGrid>(e.OriginalSource as DependencyObject) == null)
            {
                return;
            }

            try
            {
                IDataObject? original = Clipboard.GetDataObject();
                // Null means there was no HTML text or no usable markers, so the grid's clipboard
                // content stays as it is. A non-null result also proves original was not null.
                if (Repair(original?.GetData(DataFormats.Html) as string) is not { } repaired)
                    return;

                DataObject replacement = new DataObject();
                foreach (string format in original!.GetFormats(autoConvert: false))
                {
                    replacement.SetData(format, format == DataFormats.Html ? repaired : original.GetData(format));
                }

                Clipboard.SetDataObject(replacement, copy: true);
            }
            catch (ExternalException)
            {
                // Another process owns the clipboard. The original is better than a stale replacement.
            }
        }

        /// <summary>
        /// Offsets count bytes, so the fragment is measured in UTF-8 while the ASCII header and
        /// wrapper count by characters. Example: "&lt;td&gt;é&lt;/td&gt;" is 11 bytes; with a
        /// 97-character header and 36-character prefix this gives StartFragment 133, EndFragment
        /// 144 and EndHTML 180.
        /// </summary>
        internal static string? Repair(string? html)
        {
            if (html == null)
                return null;

            int start = html.IndexOf(StartMarker, StringComparison.Ordinal);
            int end = html.IndexOf(EndMarker, StringComparison.Ordinal);
            if (start < 0 || end < start)
                return null;

            string fragment = html[(start + StartMarker.Length)..end].Trim();
            int startHtml = string.Format(HeaderFormat, 0, 0, 0, 0).Length;
            int startFragment = startHtml + BeforeFragment.Length;
            int endFragment = startFragment + System.Text.Encoding.UTF8.GetByteCount(fragment);
            int endHtml = endFragment + AfterFragment.Length;
            return string.Format(HeaderFormat, startHtml, endHtml, startFragment, endFragment)
                + BeforeFragment + fragment + AfterFragment;
        }
    }
}
