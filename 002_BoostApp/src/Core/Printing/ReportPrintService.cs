/*
 * Opens a modal print preview for a ReportPrintDocument. It loads the print configuration from
 * user settings with the current country's paper defaults, then builds a PrintPreviewWindow. Its
 * factory creates a ReportPaginator stamped with the moment of each call. Failures while building
 * or showing the window appear in an error message box.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.UI.Windows;

namespace Boost.App.Core.Printing;

/// <summary>Opens the standardized report print preview from a comprehensive report's generated data</summary>
public sealed class ReportPrintService {
    private readonly UserSettingsManager settingsManager;

    public ReportPrintService( UserSettingsManager settingsManager ) {
        this.settingsManager = settingsManager;
    }

    /// <summary>Shows the print preview for a report.</summary>
    public void ShowPreview( ReportPrintDocument document, Window owner = null ) {
        // Runs outside the try, so an exception while loading the configuration reaches the caller
        // instead of the error box.
        PrintConfiguration printConfig = PrintConfiguration.Load( settingsManager, PrintPaperDefaults.CurrentCountry );

        try {
            // DateTime.Now is read each time the window invokes the factory, not once here.
            PrintPreviewWindow preview = new PrintPreviewWindow( (_) => new ReportPaginator( document, _, DateTime.Now ), document.Title, settingsManager, printConfig ) {
                Owner = owner
            };

            preview.ShowDialog();
        }
        catch( Exception exception ) {
            // Resets any override cursor still active so the error box isn't shown under a busy
            // pointer.
            Mouse.OverrideCursor = null;

            BoostMessageBox.Show(
                "Unable to prepare the print preview: " + exception.Message,
                "Print Error",
                BoostMessageBoxType.Error,
                BoostMessageBoxButtons.OK,
                owner );
        }
    }
}
