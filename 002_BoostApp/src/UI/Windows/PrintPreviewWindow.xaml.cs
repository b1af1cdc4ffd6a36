/*
 * Hosts a print preview and print dialog for a document built by a caller-supplied function that
 * maps a PrintConfiguration to a DocumentPaginator. Each time a layout setting changes, the
 * document is rebuilt, written to a temporary XPS file and shown in the viewer. Printer-specific
 * duplex and color choices are read from the selected queue's capabilities, and an optional driver
 * ticket comes from the native printer preferences dialog. Printing builds the document again,
 * merges these choices into a print ticket and sends it to the queue. Settings are saved on both
 * print and cancel, and the temporary XPS file is removed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using MessageBox = Boost.App.UI.Windows.BoostMessageBox;

namespace Boost.App.UI.Windows
{
    public partial class PrintPreviewWindow : BrandWindow
    {
        /// <summary>
        /// Called for every preview rebuild and again at print time, so the printed pages come from
        /// a fresh build rather than from the preview's XPS file.
        /// </summary>
        private readonly Func<PrintConfiguration, DocumentPaginator> _buildDocument;
        private readonly UserSettingsManager _settingsManager;
        /// <summary>
        /// The settings the window opened with; the saved printer, duplex and color choices are
        /// always looked up here, not in the live controls.
        /// </summary>
        private readonly PrintConfiguration _initialConfig;
        /// <summary>
        /// Ticket returned by the driver preferences dialog for the selected printer; null means
        /// the queue's default ticket is used as the base.
        /// </summary>
        private PrintTicket? _driverTicket;
        /// <summary>
        /// Stays false while the constructor fills the controls, so selection and toggle events
        /// raised during setup do not trigger extra rebuilds.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Parallel to PrinterComboBox.Items: entry i is the queue shown at combo index i, which is
        /// how GetSelectedPrintQueue maps a selection back to a queue.
        /// </summary>
        private readonly List<PrintQueue> _printQueues = [];
        /// <summary>
        /// Parallel to DuplexComboBox.Items, so a selected index converts straight back to a
        /// Duplexing value.
        /// </summary>
        private List<Duplexing> _duplexCapabilities = [];
        /// <summary>
        /// Parallel to ColorComboBox.Items in the same way as the duplex list.
        /// </summary>
        private List<OutputColor> _colorCapabilities = [];
        private string? _xpsFilePath;
        private XpsDocument? _xpsDocument;

        #region Helper API to access device properties

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DocumentProperties(
            IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName,
            IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(
            [MarshalAs(UnmanagedType.LPWStr)] string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        #endregion

        public PrintPreviewWindow(Func<PrintConfiguration, DocumentPaginator> buildDocument,
            string title, UserSettingsManager settingsManager, PrintConfiguration initialConfig)
        {
            InitializeComponent();
            _buildDocument = buildDocument;
            _settingsManager = settingsManager;
            _initialConfig = initialConfig;
            Title = "Print Preview - " + title;

            // Disable the viewer's built-in print button and search, we have our own and don't support search
            PreviewViewer.CommandBindings.Add(new CommandBinding(ApplicationCommands.Print,
                (_, _) => { }, (_, args) => args.CanExecute = false));
            PreviewViewer.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find,
                (_, _) => { }, (_, args) => args.CanExecute = false));

            // Printers load before the settings controls so that the duplex and color lists exist
            // before the first preview is built; _initialized is set last, which keeps the
            // handlers quiet until everything is in place.
            LoadPrinters();
            InitializeSettingsControls(initialConfig);
            RebuildDocument();
            _initialized = true;
        }

        #region Settings controls and initialization

        /// <summary>
        /// The order of these options must match the numeric values of the matching enums, because
        /// selected indexes are cast directly to and from them.
        /// </summary>
        private static readonly string[] OrientationOptions = ["Landscape", "Portrait"];
        private static readonly string[] PaperSizeOptions = ["Letter (8.5 x 11 in)", "Legal (8.5 x 14 in)", "A4 (210 x 297 mm)", "A3 (297 x 420 mm)"];
        /// <summary>
        /// If the configured size is not in this list, the 9 pt entry at index 2 is chosen instead.
        /// </summary>
        private static readonly int[] FontSizeValues = [7, 8, 9, 10, 11, 12, 13, 14];

        /// <summary>
        /// Fills the printer list sorted by full name. The selection prefers the last-used printer,
        /// then the system default, then the first entry; if enumeration fails, the list stays
        /// empty.
        /// </summary>
        private void LoadPrinters()
        {
            try
            {
                using var printServer = new LocalPrintServer();
                PrintQueueCollection queues = printServer.GetPrintQueues(
                    [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

                PrintQueue? defaultQueue = null;
                // Having no default printer is tolerated here; defaultIndex then stays 0.
                try
                {
                    defaultQueue = LocalPrintServer.GetDefaultPrintQueue();
                }
                catch { }

                int defaultIndex = 0;
                int lastPrinterIndex = -1;
                foreach (PrintQueue queue in queues.OrderBy(q => q.FullName))
                {
                    _printQueues.Add(queue);
                    PrinterComboBox.Items.Add(queue.FullName);

                    if (_initialConfig.LastPrinterName is not null &&
                        queue.FullName == _initialConfig.LastPrinterName)
                    {
                        lastPrinterIndex = PrinterComboBox.Items.Count - 1;
                    }
                    if (defaultQueue is not null &&
                        queue.FullName == defaultQueue.FullName)
                    {
                        defaultIndex = PrinterComboBox.Items.Count - 1;
                    }
                }

                // Example: with printers A, B and C, a last printer of C and a default of B, index
                // 2 is selected.
                if (PrinterComboBox.Items.Count > 0)
                    PrinterComboBox.SelectedIndex = lastPrinterIndex >= 0 ? lastPrinterIndex : defaultIndex;
            }
            catch { }
        }

        private void InitializeSettingsControls(PrintConfiguration config)
        {
            OrientationComboBox.ItemsSource = OrientationOptions;
            PaperSizeComboBox.ItemsSource = PaperSizeOptions;
            FontSizeComboBox.ItemsSource = FontSizeValues.Select(s => $"{s} pt").ToList();

            OrientationComboBox.SelectedIndex = (int)config.Orientation;
            PaperSizeComboBox.SelectedIndex = (int)config.PaperSize;
            int fontIndex = Array.IndexOf(FontSizeValues, config.FontSize);
            FontSizeComboBox.SelectedIndex = fontIndex >= 0 ? fontIndex : 2;
            IncludeHeaderFooterCheckBox.IsChecked = config.IncludeHeaderFooter;
        }

        /// <summary>
        /// Builds a fresh configuration from the controls. LastPrinterName and the duplex and color
        /// fields are not set here; SaveSettings fills them.
        /// </summary>
        private PrintConfiguration GetCurrentConfig() => new PrintConfiguration
        {
            Orientation = (PrintOrientation)OrientationComboBox.SelectedIndex,
            PaperSize = (PrintPaperSize)PaperSizeComboBox.SelectedIndex,
            FontSize = FontSizeValues[FontSizeComboBox.SelectedIndex],
            IncludeHeaderFooter = IncludeHeaderFooterCheckBox.IsChecked == true
        };

        private PrintQueue? GetSelectedPrintQueue()
        {
            int idx = PrinterComboBox.SelectedIndex;
            if (idx < 0 || idx >= _printQueues.Count)
                return null;
            return _printQueues[idx];
        }

        /// <summary>
        /// Falls back to 1 for text that is not a number or is below 1, and caps large values:
        /// "abc" gives 1, "0" gives 1, "1500" gives 999.
        /// </summary>
        private int GetCopiesCount()
        {
            if (int.TryParse(CopiesTextBox.Text, out int copies) && copies >= 1)
                return Math.Min(copies, 999);
            return 1;
        }

        #endregion

        #region Preview rendering

        /// <summary>
        /// The new paginator is built before the old XPS resources are released, so an exception
        /// from the builder leaves the previous preview in place while the finally block still
        /// restores the cursor.
        /// </summary>
        private void RebuildDocument()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                PrintConfiguration config = GetCurrentConfig();
                DocumentPaginator paginator = _buildDocument(config);

                CleanupXpsResources();

                // A new GUID-named file on each rebuild keeps it from clashing with a file another
                // preview may still hold open.
                _xpsFilePath = Path.Combine(Path.GetTempPath(),
                    $"BoostPrintPreview-{Guid.NewGuid():N}.xps");
                _xpsDocument = DataGridPrintService.WriteXpsToFile(_xpsFilePath, paginator);

                PreviewViewer.Document = _xpsDocument.GetFixedDocumentSequence();
                // Zooms so that one page fits across the viewer's width.
                PreviewViewer.FitToMaxPagesAcross(1);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The viewer is detached before the package is closed so it no longer holds pages from a
        /// closed document. Failures to close or delete are ignored, and the fields are cleared
        /// either way, so calling this twice is harmless.
        /// </summary>
        private void CleanupXpsResources()
        {
            PreviewViewer.Document = null;
            try { _xpsDocument?.Close(); } catch { }
            if (_xpsFilePath is not null)
            {
                try { File.Delete(_xpsFilePath); } catch { }
            }
            _xpsDocument = null;
            _xpsFilePath = null;
        }

        /// <summary>
        /// Runs on both Print and Cancel, so layout choices persist even when nothing is printed.
        /// </summary>
        private void SaveSettings()
        {
            PrintConfiguration config = GetCurrentConfig();
            PrintQueue? printQueue = GetSelectedPrintQueue();
            config.LastPrinterName = printQueue?.FullName;

            // Duplex and color are only recorded while their combos are enabled, that is, when the
            // current printer offers a real choice.
            if (DuplexComboBox.IsEnabled && DuplexComboBox.SelectedIndex >= 0 && DuplexComboBox.SelectedIndex < _duplexCapabilities.Count)
                config.LastDuplexing = (int)_duplexCapabilities[DuplexComboBox.SelectedIndex];

            if (ColorComboBox.IsEnabled && ColorComboBox.SelectedIndex >= 0 && ColorComboBox.SelectedIndex < _colorCapabilities.Count)
                config.LastOutputColor = (int)_colorCapabilities[ColorComboBox.SelectedIndex];

            config.Save(_settingsManager);
            // Forces the settings to be written at once, since the window is about to close.
            _settingsManager.SaveImmediately();
        }

        #endregion

        #region Setting change handlers

        /// <summary>
        /// Clears the combo and the capability list first, so a printer without duplex support, or
        /// a failed capability query, leaves the control disabled and empty.
        /// </summary>
        private void UpdateDuplexOptions(PrintQueue? queue)
        {
            DuplexComboBox.Items.Clear();
            DuplexComboBox.IsEnabled = false;
            _duplexCapabilities = [];

            if (queue is null)
                return;

            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<Duplexing>? capabilities =
                    queue.GetPrintCapabilities().DuplexingCapability;

                if (capabilities is null || capabilities.Count == 0)
                    return;

                // A printer that reports only one-sided printing offers no choice, so the control
                // stays disabled.
                if (!capabilities.Any(d => d != Duplexing.OneSided))
                    return;

                foreach (Duplexing d in capabilities)
                {
                    _duplexCapabilities.Add(d);
                    DuplexComboBox.Items.Add(d switch
                    {
                        Duplexing.OneSided => "One-sided",
                        Duplexing.TwoSidedLongEdge => "Two-sided (long edge)",
                        Duplexing.TwoSidedShortEdge => "Two-sided (short edge)",
                        _ => d.ToString()
                    });
                }

                // LastDuplexing below 0 means nothing was saved. A saved mode this printer lacks
                // gives IndexOf -1, so the first reported mode is selected instead.
                int savedIndex = _initialConfig.LastDuplexing >= 0 ? _duplexCapabilities.IndexOf((Duplexing)_initialConfig.LastDuplexing) : -1;
                DuplexComboBox.SelectedIndex = savedIndex >= 0 ? savedIndex : 0;
                DuplexComboBox.IsEnabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Works like UpdateDuplexOptions, but the control is enabled only when the printer reports
        /// at least two color modes.
        /// </summary>
        private void UpdateColorOptions(PrintQueue? queue)
        {
            ColorComboBox.Items.Clear();
            ColorComboBox.IsEnabled = false;
            _colorCapabilities = [];

            if (queue is null)
                return;

            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<OutputColor>? capabilities =
                    queue.GetPrintCapabilities().OutputColorCapability;

                if (capabilities is null || capabilities.Count == 0)
                    return;

                // This also covers the zero case, so the count check just above adds nothing new
                // here.
                if (capabilities.Count <= 1)
                    return;

                foreach (OutputColor color in capabilities)
                {
                    _colorCapabilities.Add(color);
                    ColorComboBox.Items.Add(color switch
                    {
                        OutputColor.Color => "Color",
                        OutputColor.Grayscale => "Grayscale",
                        OutputColor.Monochrome => "Monochrome",
                        _ => color.ToString()
                    });
                }

                // Restores the saved color mode if this printer offers it, otherwise selects the
                // first reported mode.
                int savedIndex = _initialConfig.LastOutputColor >= 0 ? _colorCapabilities.IndexOf((OutputColor)_initialConfig.LastOutputColor) : -1;
                ColorComboBox.SelectedIndex = savedIndex >= 0 ? savedIndex : 0;
                ColorComboBox.IsEnabled = true;
            }
            catch { }
        }

        private void DocumentSetting_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
                return;
            RebuildDocument();
        }

        private void DocumentSetting_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_initialized)
                return;
            RebuildDocument();
        }

        /// <summary>
        /// The driver ticket belongs to the previous printer's driver, so it is dropped before the
        /// new printer's capabilities are loaded.
        /// </summary>
        private void Printer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _driverTicket = null;
            PrintQueue? queue = GetSelectedPrintQueue();
            UpdateDuplexOptions(queue);
            UpdateColorOptions(queue);
        }

        private void PrinterPreferences_Click(object sender, RoutedEventArgs e)
        {
            PrintQueue? queue = GetSelectedPrintQueue();
            if (queue is null)
            {
                MessageBox.Show("No printer selected.", "Printer Preferences",
                    BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, this);
                return;
            }

            // A null result means the dialog was cancelled or failed, and the earlier driver
            // ticket is kept.
            PrintTicket? result = ShowDriverPropertiesDialog(queue);
            if (result is not null)
            {
                _driverTicket = result;
            }
        }

        #endregion

        #region Print

        /// <summary>
        /// Builds the document and ticket, sends them to the queue, then saves settings and closes.
        /// When building or writing fails, an error is shown and the window stays open with
        /// settings unsaved.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            PrintQueue? printQueue = GetSelectedPrintQueue();
            if (printQueue is null)
            {
                MessageBox.Show("Please select a printer.", "Print", BoostMessageBoxType.Warning, BoostMessageBoxButtons.OK, this);
                return;
            }

            PrintConfiguration config = GetCurrentConfig();

            Mouse.OverrideCursor = Cursors.Wait;
            DocumentPaginator paginator;
            try
            {
                paginator = _buildDocument(config);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Print failed: {ex.Message}", "Print Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
                return;
            }

            PrintTicket ticket;
            try
            {
                // The base ticket is copied through its XML stream, so setting orientation, media
                // size and copies here does not change the driver ticket or the queue's default
                // ticket.
                ticket = new PrintTicket(
                    (_driverTicket ?? printQueue.DefaultPrintTicket).GetXmlStream())
                {
                    PageOrientation = config.Orientation == PrintOrientation.Landscape
                        ? System.Printing.PageOrientation.Landscape
                        : System.Printing.PageOrientation.Portrait,
                    PageMediaSize = config.PaperSize switch
                    {
                        PrintPaperSize.Letter => new PageMediaSize(PageMediaSizeName.NorthAmericaLetter),
                        PrintPaperSize.Legal => new PageMediaSize(PageMediaSizeName.NorthAmericaLegal),
                        PrintPaperSize.A4 => new PageMediaSize(PageMediaSizeName.ISOA4),
                        PrintPaperSize.A3 => new PageMediaSize(PageMediaSizeName.ISOA3),
                        _ => new PageMediaSize(PageMediaSizeName.NorthAmericaLetter)
                    },
                    CopyCount = GetCopiesCount()
                };

                // Apply duplex setting if supported by the printer
                if (DuplexComboBox.IsEnabled && DuplexComboBox.SelectedIndex >= 0 && DuplexComboBox.SelectedIndex < _duplexCapabilities.Count)
                    ticket.Duplexing = _duplexCapabilities[DuplexComboBox.SelectedIndex];

                // Apply color/grayscale setting if supported by the printer
                if (ColorComboBox.IsEnabled && ColorComboBox.SelectedIndex >= 0 && ColorComboBox.SelectedIndex < _colorCapabilities.Count)
                    ticket.OutputColor = _colorCapabilities[ColorComboBox.SelectedIndex];
            }
            catch
            {
                // If anything in building or adjusting the ticket throws, printing goes ahead with
                // the queue's default ticket and none of the chosen orientation, paper, copies,
                // duplex or color settings.
                ticket = printQueue.DefaultPrintTicket;
            }

            try
            {
                // The write is synchronous, so the window closes only after the job has been
                // handed to the queue.
                XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(printQueue);
                writer.Write(paginator, ticket);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Print failed: {ex.Message}", "Print Error", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
                return;
            }

            Mouse.OverrideCursor = null;
            SaveSettings();
            Close();
        }

        #endregion

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            Close();
        }

        /// <summary>
        /// Removes the temporary preview file on every close path, including the window's own close
        /// button.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CleanupXpsResources();
            base.OnClosed(e);
        }

        /// <summary>
        /// Shows the driver's own preferences dialog and returns its settings as a PrintTicket, or
        /// null if the printer cannot be opened, the size query fails, or the dialog does not
        /// return 1.
        /// </summary>
        private PrintTicket? ShowDriverPropertiesDialog(PrintQueue printQueue)
        {
            string printerName = printQueue.FullName;

            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            {
                return null;
            }

            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // With null buffers and a mode of 0, the call returns the required buffer size in
                // bytes; a negative value is treated as failure.
                int sizeNeeded = DocumentProperties(hwnd, hPrinter, printerName,
                    IntPtr.Zero, IntPtr.Zero, 0);
                if (sizeNeeded < 0)
                    return null;

                // Both buffers use the size reported by the driver. They are freed in the inner
                // finally block, while the printer handle is closed in the outer one, even on the
                // early null returns.
                IntPtr pInput = Marshal.AllocHGlobal(sizeNeeded);
                IntPtr pOutput = Marshal.AllocHGlobal(sizeNeeded);
                try
                {
                    var converter = new PrintTicketConverter(printerName,
                        PrintTicketConverter.MaxPrintSchemaVersion);
                    // Seeds the dialog from any earlier driver ticket, so changes made in a
                    // previous preferences session carry over.
                    PrintTicket baseTicket = _driverTicket
                        ?? printQueue.DefaultPrintTicket;
                    byte[] inputBytes = converter.ConvertPrintTicketToDevMode(
                        baseTicket, BaseDevModeType.UserDefault);
                    // The copy is capped at sizeNeeded, so a longer converted DEVMODE cannot
                    // overrun the unmanaged input buffer.
                    Marshal.Copy(inputBytes, 0, pInput,
                        Math.Min(inputBytes.Length, sizeNeeded));

                    if (DocumentProperties(hwnd, hPrinter, printerName,
                        pOutput, pInput, 2 | 4 | 8) != 1)
                        return null;

                    byte[] outputBytes = new byte[sizeNeeded];
                    Marshal.Copy(pOutput, outputBytes, 0, sizeNeeded);
                    // The full output buffer is copied back and converted into a PrintTicket,
                    // which the caller stores as the new driver ticket.
                    return converter.ConvertDevModeToPrintTicket(outputBytes);
                }
                finally
                {
                    Marshal.FreeHGlobal(pInput);
                    Marshal.FreeHGlobal(pOutput);
                }
            }
            catch (Exception ex)
            {
                // Only thrown exceptions are reported to the user; the failure paths above return
                // null without a message.
                MessageBox.Show($"Could not open printer preferences: {ex.Message}",
                    "Printer Preferences", BoostMessageBoxType.Error, BoostMessageBoxButtons.OK, this);
                return null;
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
