/*
 * Holds print settings and persists them through UserSettingsManager under one settings key, as a
 * dictionary of plain values with enums stored as ints. Load starts from defaults plus the
 * regional paper size from PrintPaperDefaults, then overrides each value found in storage.
 * GetPageDimensions turns paper size and orientation into a page size. Save always writes a marker
 * that Load uses to tell a stored Letter default apart from a deliberate Letter.
 */
using Boost.App.Core.Services;

namespace Boost.App.Core.Models;

public class PrintConfiguration
{
    private const string SettingsKey = "PrintSettings";
    private const string RegionalPaperAppliedKey = "RegionalPaperApplied";

    public PrintOrientation Orientation { get; set; }

    public PrintPaperSize PaperSize { get; set; }

    public int FontSize { get; set; } = 9;

    public bool IncludeHeaderFooter { get; set; } = true;

    public string LastPrinterName { get; set; }

    /// <summary>
    /// Starts at -1, the same value Load uses when the key is missing; the same holds for
    /// LastOutputColor.
    /// </summary>
    public int LastDuplexing { get; set; } = -1;

    public int LastOutputColor { get; set; } = -1;

    public (double width, double height) GetPageDimensions()
    {
        // Sizes are in units of 1/96 inch. Letter at 8.5 x 11 in gives 816 x 1056, and A4 at 210 x
        // 297 mm gives about 793.7 x 1122.5. Unlisted values fall back to Letter.
        var (width, height) = PaperSize switch
        {
            PrintPaperSize.Letter => (816.0, 1056.0),
            PrintPaperSize.Legal => (816.0, 1344.0),
            PrintPaperSize.A4 => (793.7, 1122.5),
            PrintPaperSize.A3 => (1122.5, 1587.4),
            _ => (816.0, 1056.0)
        };

        // Landscape swaps the pair, so A4 landscape returns (1122.5, 793.7).
        return Orientation == PrintOrientation.Landscape ? (height, width) : (width, height);
    }

    public void Save(UserSettingsManager settingsManager)
    {
        var data = new Dictionary<string, object>
        {
            ["Orientation"] = (int)Orientation,
            ["PaperSize"] = (int)PaperSize,
            ["FontSize"] = FontSize,
            ["IncludeHeaderFooter"] = IncludeHeaderFooter,
            ["LastPrinterName"] = LastPrinterName ?? "",
            ["LastDuplexing"] = LastDuplexing,
            ["LastOutputColor"] = LastOutputColor,

            // Marks that the saved paper size has been deliberately chosen by the
            // user or by a prior regional default, so the regional default is not
            // re-applied on load.
            [RegionalPaperAppliedKey] = true
        };

        settingsManager.SaveWindowSettings(SettingsKey, data);
    }

    public static PrintConfiguration Load(UserSettingsManager settingsManager, string country)
    {
        var regionalDefault = PrintPaperDefaults.For(country);
        var config = new PrintConfiguration { PaperSize = regionalDefault };

        var data = settingsManager.LoadWindowSettings(SettingsKey);
        // With nothing stored, the defaults are returned with the regional paper size (A4 for
        // "DE", for example), and the marker check is skipped.
        if (data.Count == 0)
        {
            return config;
        }

        // -1 stands for a missing key; any stored value of 0 or more is cast straight to the enum.
        int orientation = UserSettingsManager.GetValue<int>(data, "Orientation", -1);
        if (orientation >= 0)
        {
            config.Orientation = (PrintOrientation)orientation;
        }

        int paperSize = UserSettingsManager.GetValue<int>(data, "PaperSize", -1);
        if (paperSize >= 0)
        {
            config.PaperSize = (PrintPaperSize)paperSize;
        }

        // Settings saved without the regional marker hold Letter as a default
        // rather than a deliberate choice, so the regional default is adopted.
        // A deliberately selected Letter is recorded via RegionalPaperAppliedKey
        // and is left alone.
        if (config.PaperSize == PrintPaperSize.Letter
            && !UserSettingsManager.GetValue(data, RegionalPaperAppliedKey, false))
        {
            // For example, country "GB" with a stored Letter and no marker loads as A4; with the
            // marker present, Letter is kept.
            config.PaperSize = regionalDefault;
        }

        // A stored size of zero or less is ignored, keeping the default of 9.
        int fontSize = UserSettingsManager.GetValue<int>(data, "FontSize", 0);
        if (fontSize > 0)
        {
            config.FontSize = fontSize;
        }

        config.IncludeHeaderFooter = UserSettingsManager.GetValue(data, "IncludeHeaderFooter", true);

        string printerName = UserSettingsManager.GetValue<string>(data, "LastPrinterName", "");
        // An empty stored name becomes null, which mirrors Save writing a null name as an empty
        // string.
        config.LastPrinterName = string.IsNullOrEmpty(printerName) ? null : printerName;
        config.LastDuplexing = UserSettingsManager.GetValue<int>(data, "LastDuplexing", -1);
        config.LastOutputColor = UserSettingsManager.GetValue<int>(data, "LastOutputColor", -1);

        return config;
    }
}
