/*
 * Code-behind for the stocktake resolution screen, which saves the ResolutionGrid layout, opens
 * the popup beside a failed row's status button, and prints the rows. A DataGridLayoutCoordinator
 * is attached in the constructor and again on Loaded, disposed on Unloaded, and re-created on the
 * next Loaded. Printing turns each row into an array of values, one per column, taken either from
 * a resolver delegate or from a property read by name, and sends them to the print service with a
 * matching list of per-row comments.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Boost.App.Core.Services;
using Boost.App.UI.Components;

namespace Boost.App.Stocktake.Screens.Resolution;

public partial class ResolutionScreenView : UserControl
{
    /// <summary>
    /// Null means no coordinator is attached, which lets AttachLayout create one.
    /// </summary>
    private DataGridLayoutCoordinator? _layoutCoordinator;

    public ResolutionScreenView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // On the later Loaded event this call does nothing unless Unloaded has cleared the
        // coordinator.
        AttachLayout();
    }

    private void FailedStatus_Click(object? sender, RoutedEventArgs e)
    {
        // Only rows whose last attempt failed and that carry a system comment open the popup.
        if (sender is not Button { DataContext: ResolutionRowViewModel { LastAttemptFailed: true, HasSystemComment: true } })
            return;

        if (((FrameworkElement)sender).Parent is Grid parentGrid)
        {
            // The first Popup in the button's parent Grid is opened; nothing happens if the parent
            // is not a Grid or holds no Popup.
            var popup = parentGrid.Children.OfType<Popup>().FirstOrDefault();
            if (popup is not null)
                popup.IsOpen = true;
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e) => AttachLayout();

    private void AttachLayout()
    {
        if (_layoutCoordinator is not null) return;

        _layoutCoordinator = DataGridLayoutCoordinator.Attach(
            ResolutionGrid,
            new GridLayoutOptions
            {
                SettingsKey = "Stocktake/Resolutions",
                LayoutVersion = 2,
                EnableColumnChips = false
            });
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        _layoutCoordinator?.Dispose();
        // Clearing the field lets the next Loaded event attach a fresh coordinator.
        _layoutCoordinator = null;
    }

    private ResolutionScreenViewModel? ViewModel => DataContext as ResolutionScreenViewModel;

    private void PrintButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        var rows = ViewModel.Rows;

        var columns = new List<ColumnInfo>
        {
            new("Classification", "VarianceTypeLabel"),
            new("Suggested Resolution")
            {
                Resolver = r => ((ResolutionRowViewModel)r).DefaultResolutionLabel
            },
            new("Selected Resolution")
            {
                Resolver = r =>
                {
                    var row = (ResolutionRowViewModel)r;
                    // Shows the label of the option whose Value matches SelectedResolution, and
                    // falls back to the raw SelectedResolution when no option matches.
                    return row.AvailableResolutions
                               .FirstOrDefault(o => o.Value == row.SelectedResolution)
                               ?.DisplayLabel
                           ?? row.SelectedResolution;
                }
            },
            new("Location", "LocationDisplay"),
            new("PC", "ProdCodeDisplay"),
            new("Roll/Item #", "RollItemNumDisplay"),
            new("Style/Desc", "StyleDescDisplay"),
            new("Color", "ColorDisplay"),
            new("Supplier", "SupplierDisplay"),
            new("Unit", "UnitDisplay"),
            new("Expected Qty", "ExpectedQty", StringFormat: "{0:#,##0.00##}"),
            new("Counted Qty", "CountedQty", StringFormat: "{0:#,##0.00##}"),
            new("Expected Pkg", "ExpectedPkgsDisplay"),
            new("Counted Pkg", "CountedPkgsDisplay"),
            new("Unit Cost", "OriginalCost", StringFormat: "{0:C2}"),
            new("Value", "UpdatedGrossValue", StringFormat: "{0:C2}"),
            new("Units Per Pkg", "UnitConversion", StringFormat: "{0:#,##0.00##}")
        };

        var summaryData = rows.Select(row =>
        {
            var values = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                // A resolver takes precedence over a binding path.
                if (col.Resolver is not null)
                {
                    values[i] = col.Resolver(row);
                }
                else if (col.BindingPath is not null)
                {
                    // The property is looked up by name on the row's runtime type; if it is
                    // missing, raw is null and the cell becomes an empty string.
                    var prop = row.GetType().GetProperty(col.BindingPath);
                    var raw = prop?.GetValue(row);
                    if (raw is not null && col.StringFormat is not null)
                    {
                        // The format pattern is stripped down to its specifier, so "{0:C2}"
                        // becomes "C2" and "{0:#,##0.00##}" becomes "#,##0.00##"; decimals use
                        // that specifier, and other types use the full pattern with string.Format.
                        var formatStr = col.StringFormat.Replace("{}", "").Replace("{0:", "").Replace("}", "");
                        values[i] = raw is decimal d ? d.ToString(formatStr, CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, col.StringFormat.Replace("{}", ""), raw);
                    }
                    else
                    {
                        // Null values become empty strings, including null values in columns that
                        // have a format.
                        values[i] = raw?.ToString() ?? string.Empty;
                    }
                }
                else
                {
                    values[i] = string.Empty;
                }
            }
            return values;
        }).ToList();

        // Holds one entry per row, in the same order as summaryData, with null where the comment
        // is blank or whitespace.
        var comments = rows.Select(r =>
        {
            var d = r.Data.SystemComment;
            return string.IsNullOrWhiteSpace(d) ? null : d;
        }).ToList();

        var printableData = new Boost.App.Core.Services.PrintableData(columns, summaryData, comments);
        // A new print service and settings manager are created for each print.
        var service = new Boost.App.Core.Services.DataGridPrintService(new Boost.App.Core.Services.UserSettingsManager());
        service.PrintData(printableData, "Stocktake Variance Resolutions", Window.GetWindow(this));
    }
}
