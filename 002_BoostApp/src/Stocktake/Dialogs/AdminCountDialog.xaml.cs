/*
 * Lets an admin enter a final count for a stocktake discrepancy, with location, expected quantity
 * and earlier counts shown for reference. When the product has a package quantity, the unit
 * quantity box is kept in step with a package box and, for multi-piece packages, a loose-pieces
 * box, and an edit on either side rewrites the other. The _updating flag stops the TextChanged
 * events caused by those rewrites from feeding back. All parsing and formatting of entered values
 * uses the invariant culture, and the caller reads AdminQty after ShowDialog returns true.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Boost.App.Stocktake.Dialogs;

public partial class AdminCountDialog
{
  /// <summary>
  /// Allows digits with at most one '.' and up to four decimals; empty text and "." also match, so
  /// partial input can be typed, while "12.34567" is blocked.
  /// </summary>
  private static readonly Regex NumericRegex = new(@"^[0-9]*\.?[0-9]{0,4}$");
  private static readonly Regex WholeNumberRegex = new(@"^[0-9]*$");

  private readonly DiscrepancyData _item;
  private readonly bool _hasPackageQty;
  private bool _updating;
  /// <summary>
  /// Loose pieces apply only when a package holds more than one piece; a null or 1 leaves the loose
  /// panel hidden.
  /// </summary>
  private bool HasLoosePieces => _hasPackageQty && _item.PiecesPerPackage is > 1;

  public AdminCountDialog(DiscrepancyData item, bool isReviewingMode = false)
  {
    InitializeComponent();
    _item = item;
    _hasPackageQty = UnitPackageMath.HasPackageQuantity(item.ProdCode, item.UnitConversion);

    // Populate reference information
    LocationText.Text = item.Location;
    RollItemText.Text = item.RollItemNum;
    ExpectedText.Text = item.Expected?.ToString("#,##0.00##") ?? "N/A";

    if (item.Count1Qty.HasValue)
    {
      Count1Label.Visibility = Visibility.Visible;
      Count1Text.Visibility = Visibility.Visible;
      Count1Text.Text = item.Count1Qty.Value.ToString("#,##0.00##");
    }

    if (item.Count2Qty.HasValue)
    {
      Count2Label.Visibility = Visibility.Visible;
      Count2Text.Visibility = Visibility.Visible;
      Count2Text.Text = item.Count2Qty.Value.ToString("#,##0.00##");
    }

    // In reviewing mode count 3 is the value being edited, so it is not repeated as a reference
    // line.
    if (item.Count3Qty.HasValue && !isReviewingMode)
    {
      Count3Label.Visibility = Visibility.Visible;
      Count3Text.Visibility = Visibility.Visible;
      Count3Text.Text = item.Count3Qty.Value.ToString("#,##0.00##");
    }

    // Reviewing mode prefills the box with count 3, otherwise with count 4.
    var countToShow = (isReviewingMode ? item.Count3Qty : item.Count4Qty);

    if (countToShow.HasValue)
    {
      // Invariant: saved counts use '.' as decimal separator; localized formatting would be misparsed on save.
      QtyTextBox.Text = countToShow.Value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
    }

    UomLabel.Text = item.Unit;

    if (_hasPackageQty)
    {
      PackagePanel.Visibility = Visibility.Visible;
      PackageInfoLabel.Visibility = Visibility.Visible;
      PackageInfoLabel.Text = $"Package Size: {item.UnitConversion:#,##0.00##} {item.Unit}";

      if (HasLoosePieces)
      {
        LoosePanel.Visibility = Visibility.Visible;
        PackagesLabel.Text = "Full Pkgs";
        PackageInfoLabel.Text =
          $"Package Size: {item.UnitConversion:#,##0.00##} {item.Unit} - {item.PiecesPerPackage} pieces";
      }
    }

    Loaded += (_, _) =>
    {
      QtyTextBox.Focus();
      QtyTextBox.SelectAll();
    };
  }

  /// <summary>The admin's final count, read after a successful ShowDialog.</summary>
  public decimal AdminQty { get; private set; }

  private void QtyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
  {
    var box = sender as TextBox;
    if (box == null)
    {
      return;
    }

    // Builds the text as it would read after the keystroke, replacing any selection, so the regex
    // checks the whole result rather than the single typed character.
    string newText = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);
    e.Handled = !NumericRegex.IsMatch(newText);
  }

  private void QtyTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    // Runs before the _updating check, so Submit also tracks values written by the package boxes;
    // enabled only for a parsable non-negative number.
    SubmitButton.IsEnabled = decimal.TryParse(QtyTextBox.Text,
                               System.Globalization.NumberStyles.Number,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out decimal val) &&
                             val >= 0;

    if (_updating || !_hasPackageQty)
    {
      return;
    }

    if (decimal.TryParse(QtyTextBox.Text,
          System.Globalization.NumberStyles.Number,
          System.Globalization.CultureInfo.InvariantCulture,
          out decimal qty))
    {
      // Writing the package box also clears the loose box, so a typed unit quantity is shown as a
      // possibly fractional package count, formatted to at most four decimals.
      SetPackageBoxes(
        UnitPackageMath.UnitsToPackages(qty, _item.UnitConversion!.Value)
          .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
      );
    }
    else if (string.IsNullOrEmpty(QtyTextBox.Text))
    {
      // Unparsable non-empty text leaves the package boxes unchanged; only empty text clears them.
      SetPackageBoxes("");
    }
  }

  private void SetPackageBoxes(string? packages)
  {
    // Makes PackageParts_TextChanged return early, so filling these boxes does not recompute
    // QtyTextBox.
    _updating = true;
    try
    {
      PkgQtyTextBox.Text = packages;
      LooseTextBox.Text = "";
    }
    finally
    {
      _updating = false;
    }
  }

  private void LooseTextBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    UpdateLooseWarning();
    PackageParts_TextChanged(sender, e);
  }

  private void UpdateLooseWarning()
  {
    // Warns when the loose count reaches a full package, for example 6 loose with 6 pieces per
    // package; NumberStyles.None rejects signs and separators.
    bool warn = HasLoosePieces &&
                int.TryParse(LooseTextBox.Text, System.Globalization.NumberStyles.None,
                  System.Globalization.CultureInfo.InvariantCulture, out int loose) &&
                loose >= _item.PiecesPerPackage!.Value;
    LooseWarningText.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
  }

  private void LooseTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
  {
    var box = sender as TextBox;
    if (box == null)
    {
      return;
    }

    string newText = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);
    e.Handled = !WholeNumberRegex.IsMatch(newText);
  }

  private void PackageParts_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_updating || !_hasPackageQty)
    {
      return;
    }

    bool pkgParsed = decimal.TryParse(PkgQtyTextBox.Text, System.Globalization.NumberStyles.Number,
      System.Globalization.CultureInfo.InvariantCulture, out decimal pkg);
    bool hasLoose = HasLoosePieces && int.TryParse(LooseTextBox.Text, System.Globalization.NumberStyles.None,
      System.Globalization.CultureInfo.InvariantCulture, out _);
    // Parses again only after TryParse succeeded, so this call cannot throw.
    int loose = hasLoose ? int.Parse(LooseTextBox.Text, System.Globalization.CultureInfo.InvariantCulture) : 0;

    // Stops QtyTextBox_TextChanged from rewriting the package boxes and clearing the loose box
    // while the user is typing in it.
    _updating = true;
    try
    {
      // Both parts missing clears the quantity; loose pieces without a package count use 0
      // packages; without loose pieces only the package count is converted.
      QtyTextBox.Text = !pkgParsed && !hasLoose
        ? ""
        : (hasLoose
            ? UnitPackageMath.PiecesToUnits(pkgParsed ? pkg : 0, loose, _item.UnitConversion!.Value,
              _item.PiecesPerPackage!.Value)
            : UnitPackageMath.PackagesToUnits(pkg, _item.UnitConversion!.Value))
          .ToString("G", System.Globalization.CultureInfo.InvariantCulture);
    }
    finally
    {
      _updating = false;
    }
  }

  // Parses + stores the final form count, returning false for a non-numeric or negative value (no dialog close).
  internal bool TryCommitQuantity()
  {
    // Repeats the check made for the Submit button so a direct call cannot store an invalid value.
    if (!decimal.TryParse(QtyTextBox.Text, System.Globalization.NumberStyles.Number,
          System.Globalization.CultureInfo.InvariantCulture, out decimal value) || value < 0)
    {
      return false;
    }

    AdminQty = value;
    return true;
  }

  private void SubmitButton_Click(object sender, RoutedEventArgs e)
  {
    if (TryCommitQuantity())
    {
      DialogResult = true;
    }
  }
}
