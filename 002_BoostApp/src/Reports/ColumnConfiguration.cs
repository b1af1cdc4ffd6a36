using System.Collections.Generic;
using ClosedXML.Excel;

namespace Boost.App.Reports;

/// <summary>
/// Column definition helper for consistent Excel export formatting
/// </summary>
public class ColumnConfiguration
{
    /// <summary>
    /// Keys are property names compared with the default ordinal, case-sensitive string comparer,
    /// so lookups must match the exported property name exactly.
    /// </summary>
    private readonly Dictionary<string, ColumnConfig> _columns = new();

    /// <summary>
    /// Registers a column with explicit width and alignment settings
    /// </summary>
    /// <param name="propertyName">Property name to be formatted</param>
    /// <param name="width">Pixel width</param>
    /// <param name="alignment">Horizontal alignment</param>
    /// <param name="formatType">Number format identifier for currency/decimal columns</param>
    public void AddColumn(string propertyName, double width, XLAlignmentHorizontalValues alignment, ColumnFormatType formatType)
    {
        // Indexer assignment replaces an earlier entry for the same property name instead of
        // throwing, so the last registration wins.
        _columns[propertyName] = new ColumnConfig(width, alignment, formatType);
    }
    
    /// <summary>
    /// Retrieves the formatting metadata for the given property name when it exists.
    /// </summary>
    /// <param name="propertyName">Property name being exported</param>
    /// <returns>Column configuration or null if not registered</returns>
    public ColumnConfig GetColumn(string propertyName) => _columns.GetValueOrDefault(propertyName);

    /// <summary>
    /// Holds width, alignment, and number-format metadata consumed by export helpers.
    /// </summary>
    public class ColumnConfig
    {
        /// <summary>
        /// Creates a configuration entry with explicit formatting metadata.
        /// </summary>
        /// <param name="width">Pixel width to use in Excel</param>
        /// <param name="alignment">Horizontal alignment for the column body</param>
        /// <param name="formatType">Number format hint applied after export</param>
        public ColumnConfig(double width, XLAlignmentHorizontalValues alignment, ColumnFormatType formatType)
        {
            // Values are set once here and exposed through get-only properties, so an entry cannot
            // change after registration.
            Width = width;
            Alignment = alignment;
            FormatType = formatType;
        }

        /// <summary>
        /// Desired pixel width for the column in Excel.
        /// </summary>
        public double Width { get; }

        /// <summary>
        /// Explicit horizontal alignment to reapply after export.
        /// </summary>
        public XLAlignmentHorizontalValues Alignment { get; }

        /// <summary>
        /// Number format hint used when formatting numeric columns.
        /// </summary>
        public ColumnFormatType FormatType { get; }
    }
}
