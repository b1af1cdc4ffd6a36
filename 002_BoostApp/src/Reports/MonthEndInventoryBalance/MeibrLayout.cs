/*
 * MeibrLayout holds the fixed layout of the Month End Inventory Balance report: section titles,
 * tab labels, per-section column definitions for the Boost and ZENLAVO versions, formula footnotes
 * and summary headers. Both sets of column definitions are built once, when the type is
 * initialised, by BuildSections through the V, T and H helpers. Each helper goes through Def,
 * which picks a default format from the name sets below and derives the numeric and centred flags.
 * Columns serves either version, adding Corrected for Boost, while TotaledColumns always reads the
 * Boost definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Boost.App.Reports.MonthEndInventoryBalance
{
    /// <summary>
    /// The report's column layout and footnote text per section and version.
    /// </summary>
    public static class MeibrLayout
    {
        /// <summary>
        /// Display text for the summary's last header, "Adjusted Costed Inventory"; nothing here
        /// computes the formula, so it must be kept in line with whatever code does.
        /// </summary>
        public const string SummaryFootnote =
            "** Adjusted Costed Inventory = Inventory Value + Cut & Delivered - Uncosted Inventory - Percent Partial Billed Material";

        /// <summary>
        /// Fixed texts for total rows and for a run that returns no stock. They sit beside the
        /// layout so every consumer uses the same wording.
        /// </summary>
        public const string StoreTotalsLabel = "Store Totals:";
        public const string GrandTotalsLabel = "Grand Totals:";
        public const string FilteredTotalLabel = "Filtered Total:";
        public const string NoStockMessage = "No stock for the selected stores at this month end.";

        /// <summary>
        /// Used for CurrLength in the Boost roll sections and for ItemPhyAvail in both versions. In
        /// ZENLAVO, RollInventory shows "Current Length" while ItemInventory still shows this
        /// header.
        /// </summary>
        private const string OnHandAsOfDateHeader = "Phy. Avail as of Date";

        /// <summary>
        /// These sets must stay declared above BoostSections and ZenlavoSections, because static
        /// initialisers run in textual order and Def reads them while those dictionaries are built.
        /// Moved below, they would still be null then and the type initialiser would throw. Names
        /// here default to Number2, but CurrencyColumns is checked first in Def, so a name in both
        /// sets would get Currency2.
        /// </summary>
        private static readonly HashSet<string> QuantityColumns = new()
        {
            "AmtAvail", "BegLength", "CurrLength", "Width", "QtyRcvd", "Used", "QtyAvail", "QtyResv", "ItemPhyAvail",
        };

        /// <summary>
        /// Only applies when no format is passed. Most GrsCost definitions pass Currency3, but
        /// PartialBilled's T("GrsCost", "Unit Cost") passes none and so resolves to Currency2.
        /// </summary>
        private static readonly HashSet<string> CurrencyColumns = new() { "GrsCost", "GrsValue", "LineTotal" };
        /// <summary>
        /// Date-formatted columns resolve to MeibrFormat.Date, which Def does not count as numeric.
        /// </summary>
        private static readonly HashSet<string> DateColumns = new() { "InvoiceDate", "DateReceived" };

        /// <summary>
        /// Columns that are centred.
        /// </summary>
        private static readonly HashSet<string> CenteredColumns = new() { "Store", "InvoiceDate", "ProductCode", "DateReceived" };

        /// <summary>
        /// The section title. Same in Boost and ZENLAVO versions.
        /// </summary>
        public static string Title(MeibrSection section) => section switch
        {
            MeibrSection.RollInventory => "Roll Inventory Value",
            MeibrSection.ItemInventory => "Item Inventory Value",
            MeibrSection.CutDelivered => "Cut & Delivered Value from Lines",
            MeibrSection.RollUncosted => "Uncosted Roll Inventory",
            MeibrSection.ItemUncosted => "Uncosted Item Inventory",
            MeibrSection.PartialBilled => "Percent Partial Billed Material Value",
            _ => throw new ArgumentOutOfRangeException(nameof(section)),
        };

        /// <summary>
        /// A short label for the UI tab. The export keeps the fuller Title above.
        /// </summary>
        public static string TabTitle(MeibrSection section) => section switch
        {
            MeibrSection.RollInventory => "Roll Inventory Value",
            MeibrSection.ItemInventory => "Item Inventory Value",
            MeibrSection.CutDelivered => "Cut & Delivered",
            MeibrSection.RollUncosted => "Uncosted Roll Inventory",
            MeibrSection.ItemUncosted => "Uncosted Item Inventory",
            MeibrSection.PartialBilled => "Partial Billed Material",
            _ => throw new ArgumentOutOfRangeException(nameof(section)),
        };

        /// <summary>
        /// The Boost version adds the Corrected column at the end of the section's columns;
        /// the ZENLAVO version uses its own definitions as they stand.
        /// </summary>
        public static IReadOnlyList<MeibrColumnDef> Columns(MeibrSection section, MeibrVersion version)
        {
            // The lookup runs for both versions, so a section missing from the Boost definitions
            // throws KeyNotFoundException even when the ZENLAVO version is requested.
            var boost = BoostSections[section];

            // The Boost branch spreads the cached list into a new array with Corrected last, so
            // every call allocates and the cached list is never changed. ZENLAVO returns the
            // cached list itself. For RollInventory, Boost gives 20 columns against ZENLAVO's 18.
            return version == MeibrVersion.Boost
                ? [.. boost, CorrectedColumn]
                : ZenlavoSections[section];
        }

        /// <summary>
        /// The formula footnotes shown under each section. The Boost version also explains
        /// its as-of-date quantities.
        /// </summary>
        public static IReadOnlyList<string> Footnotes(MeibrSection section, MeibrVersion version)
        {
            // CutDelivered and PartialBilled ignore this flag and give the same footnotes in both
            // versions.
            var boost = version == MeibrVersion.Boost;

            // PartialBilled yields an empty list rather than null, so callers can loop over the
            // result without a check.
            return section switch
            {
                MeibrSection.RollInventory => boost
                    ? ["** Phy. Avail as of Date = Beg Length - Used",
                       "** Avail Length = Phy. Avail as of Date - Rsvd Length",
                       "** Grs. Value = Phy. Avail as of Date * Grs. Cost"]
                    : ["** Avail Length = Current Length",
                       "** Grs. Value = Current Length * Grs. Cost"],
                MeibrSection.ItemInventory => boost
                    ? ["** Phy. Avail as of Date = Qty. Rcvd - Used",
                       "** Amt. Avail = Phy. Avail as of Date - Amt. Resv",
                       "** Grs. Value = Unit Cost * Phy. Avail as of Date"]
                    : ["** Grs. Value = Unit Cost * Phy. Avail as of Date"],
                MeibrSection.CutDelivered => ["** Grs. Value = Quantity * Grs. Cost"],
                MeibrSection.RollUncosted => boost
                    ? ["** Phy. Avail as of Date = Beg Length - Used",
                       "** Avail Length = Phy. Avail as of Date - Rsvd Length",
                       "** Grs. Value = Beg Length * Grs. Cost"]
                    : ["** Grs. Value = Beg Length * Grs. Cost"],
                MeibrSection.ItemUncosted => boost
                    ? ["** Phy. Avail as of Date = Qty. Rcvd - Used",
                       "** Qty. Avail = Phy. Avail as of Date - Qty. Resv",
                       "** Grs. Value = Qty. Rcvd * Grs. Cost"]
                    : ["** Grs. Value = Qty. Rcvd * Grs. Cost"],
                MeibrSection.PartialBilled => [],
                _ => throw new ArgumentOutOfRangeException(nameof(section)),
            };
        }

        /// <summary>
        /// The columns the total row sums, read off the Boost definitions so the list can't drift
        /// from the columns that actually carry Totaled.
        /// </summary>
        internal static IReadOnlyList<string> TotaledColumns(MeibrSection section) =>
            BoostSections[section].Where(c => c.Totaled).Select(c => c.Column).ToArray();

        /// <summary>
        /// The column names are the same across sections where they overlap, which
        /// lets the UI bind the same way regardless of section.
        /// </summary>
        private static readonly IReadOnlyDictionary<MeibrSection, IReadOnlyList<MeibrColumnDef>> BoostSections = BuildSections(boost: true);
        /// <summary>
        /// Built from the same BuildSections as the Boost table, so column names, order and formats
        /// stay shared except where the boost flag branches.
        /// </summary>
        private static readonly IReadOnlyDictionary<MeibrSection, IReadOnlyList<MeibrColumnDef>> ZenlavoSections = BuildSections(boost: false);

        /// <summary>
        /// Returns a new dictionary on each call; the two calls above are the only ones. The boost
        /// flag inserts Used after BegLength or QtyRcvd, and in RollUncosted also Rsvd Length and
        /// Avail Length, growing that section from 14 to 17 columns before Corrected. It also swaps
        /// the CurrLength header in the roll sections.
        /// </summary>
        private static Dictionary<MeibrSection, IReadOnlyList<MeibrColumnDef>> BuildSections(bool boost) => new()
        {
            [MeibrSection.RollInventory] = [
                V("Store", "Store"),
                V("Supplier", "Supplier"),
                V("InvoiceNum", "Invoice #"),
                V("InvoiceDate", "Inv. Date"),
                V("ProductCode", "PC"),
                V("StyleItem", "Style"),
                V("ColorDesc", "Color"),
                V("RollItemNum", "Roll Number"),
                V("DateReceived", "Date Rcvd"),
                V("Width", "Width"),
                T("BegLength", "Beg Length"),
                .. (boost ? [T("Used", "Used")] : Array.Empty<MeibrColumnDef>()),
                T("QtyResv", "Rsvd Length"),
                T("AmtAvail", "Avail Length"),
                T("CurrLength", boost ? OnHandAsOfDateHeader : "Current Length"),
                V("GrsCost", "Grs. Cost", MeibrFormat.Currency3),
                T("GrsValue", "Grs. Value"),
                H("PONumber", "PO #"),
                H("Location", "Location"),
            ],

            [MeibrSection.ItemInventory] = [
                V("Store", "Store"),
                V("Supplier", "Supplier"),
                V("InvoiceNum", "Invoice #"),
                V("InvoiceDate", "Inv. Date"),
                V("ProductCode", "PC"),
                V("StyleItem", "Name"),
                V("ColorDesc", "Color"),
                V("RollItemNum", "Item #"),
                T("QtyRcvd", "Qty. Rcvd"),
                .. (boost ? [T("Used", "Used")] : Array.Empty<MeibrColumnDef>()),
                T("QtyResv", "Amt. Resv"),
                T("QtyAvail", "Amt. Avail"),
                T("ItemPhyAvail", OnHandAsOfDateHeader),
                V("GrsCost", "Unit Cost", MeibrFormat.Currency3),
                T("GrsValue", "Grs. Value"),
                H("ItemSeqNum", "Seq #"),
                H("PONumber", "PO #"),
                H("Location", "Location"),
            ],

            [MeibrSection.RollUncosted] = [
                V("Store", "Store"),
                V("Supplier", "Supplier"),
                V("ProductCode", "PC"),
                V("StyleItem", "Style"),
                V("ColorDesc", "Color"),
                V("RollItemNum", "Roll Number"),
                V("DateReceived", "Date Rcvd"),
                V("Width", "Width"),
                T("BegLength", "Beg Length"),
                .. (boost ? [T("Used", "Used")] : Array.Empty<MeibrColumnDef>()),
                .. (boost ? [T("QtyResv", "Rsvd Length"), T("AmtAvail", "Avail Length")] : Array.Empty<MeibrColumnDef>()),
                T("CurrLength", boost ? OnHandAsOfDateHeader : "Current Length"),
                V("GrsCost", "Grs. Cost", MeibrFormat.Currency3),
                T("GrsValue", "Grs. Value"),
                H("PONumber", "PO #"),
                H("Location", "Location"),
            ],

            [MeibrSection.ItemUncosted] = [
                V("Store", "Store"),
                V("Supplier", "Supplier"),
                V("ProductCode", "PC"),
                V("StyleItem", "Name"),
                V("ColorDesc", "Description"),
                V("RollItemNum", "Item #"),
                V("DateReceived", "Date Rcvd"),
                T("QtyRcvd", "Qty. Rcvd"),
                .. (boost ? [T("Used", "Used")] : Array.Empty<MeibrColumnDef>()),
                T("QtyResv", "Qty. Resv"),
                T("QtyAvail", "Qty. Avail"),
                T("ItemPhyAvail", OnHandAsOfDateHeader),
                V("GrsCost", "Grs. Cost", MeibrFormat.Currency3),
                T("GrsValue", "Grs. Value"),
                H("InvoiceNum", "Invoice #"),
                H("ItemSeqNum", "Seq #"),
                H("PONumber", "PO #"),
                H("Location", "Location"),
            ],

            [MeibrSection.CutDelivered] = [
                V("Store", "Store"),
                V("InvoiceNum", "Invoice #"),
                V("LineNum", "Line #", MeibrFormat.LineNumber4),
                V("ProductCode", "PC"),
                V("StyleItem", "Style / Name"),
                V("ColorDesc", "Color / Description"),
                V("RollItemNum", "Roll / Item #"),
                V("Supplier", "Supplier"),
                T("AmtAvail", "Quantity"),
                T("GrsCost", "Grs. Cost", MeibrFormat.Currency3),
                T("GrsValue", "Grs. Value"),
                H("Width", "Width"),
                H("CurrLength", "Length (LM)"),
            ],

            [MeibrSection.PartialBilled] = [
                V("Store", "Store"),
                V("InvoiceNum", "Invoice #"),
                V("LineNum", "Line", MeibrFormat.Text),
                V("ProductCode", "Pr Code"),
                V("StyleItem", "Style / Item"),
                T("AmtAvail", "Quantity"),
                T("GrsCost", "Unit Cost"),
                T("GrsValue", "Total Cost"),
                T("LineTotal", "Line Total"),
                H("ColorDesc", "Color / Desc"),
            ],
        };

        /// <summary>
        /// Built directly rather than through Def: Text format, visible, not totaled, not numeric
        /// and not centred, the same flags Def would give a Text column whose name is in no set.
        /// Declared below the dictionaries, which is fine because only Columns reads it, after
        /// initialisation.
        /// </summary>
        private static readonly MeibrColumnDef CorrectedColumn = new("Corrected", "Corrected", MeibrFormat.Text, true, false, false, false);

        // Format and Totaled are specified independently of one another: the format
        // also decides whether the column is treated as numeric.
        private static MeibrColumnDef V(string column, string header, MeibrFormat? format = null) => Def(column, header, format, visible: true, totaled: false);
        /// <summary>
        /// TotaledColumns collects exactly the columns made with this helper. In CutDelivered and
        /// PartialBilled GrsCost is made with T, so the cost column is summed as well as the value.
        /// </summary>
        private static MeibrColumnDef T(string column, string header, MeibrFormat? format = null) => Def(column, header, format, visible: true, totaled: true);
        /// <summary>
        /// Hidden columns still get a resolved format, so CutDelivered's hidden Width is Number2
        /// and its hidden CurrLength is Number2 too.
        /// </summary>
        private static MeibrColumnDef H(string column, string header, MeibrFormat? format = null) => Def(column, header, format, visible: false, totaled: false);

        /// <summary>
        /// Every column built by V, T and H passes through here, so all share one rule for format,
        /// numeric flag and centring.
        /// </summary>
        private static MeibrColumnDef Def(string column, string header, MeibrFormat? format, bool visible, bool totaled)
        {
            // Resolution order is explicit format, then currency, quantity and date sets, else
            // Text. For example, "LineNum" in CutDelivered keeps LineNumber4, "Supplier" falls
            // through to Text, and "Width" becomes Number2.
            var resolved = format ?? (
                CurrencyColumns.Contains(column) ? MeibrFormat.Currency2 :
                QuantityColumns.Contains(column) ? MeibrFormat.Number2 :
                DateColumns.Contains(column) ? MeibrFormat.Date : MeibrFormat.Text);

            // Numeric comes only from the resolved format, so LineNum with LineNumber4, dates and
            // Text are never numeric. Centring comes only from the name set, whatever the format.
            return new(column, header, resolved,
                visible,
                totaled,
                resolved is MeibrFormat.Number2 or MeibrFormat.Currency2 or MeibrFormat.Currency3,
                CenteredColumns.Contains(column));
        }

        /// <summary>
        /// Store, then one header per section in the same order as Title's switch, then the
        /// adjusted figure described by SummaryFootnote: eight headers in all. The wording differs
        /// from Title, for example "Cut &amp; Delivered Lines Value".
        /// </summary>
        public static IReadOnlyList<string> SummaryHeaders { get; } =
        [
            "Store", "Roll Inventory Value", "Item Inventory Value", "Cut & Delivered Lines Value",
            "Roll Inventory Value Uncosted", "Item Inventory Value Uncosted",
            "Percent Partial Billed Material", "Adjusted Costed Inventory",
        ];
    }
}
