using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Boost.App.Reports.MonthEndInventoryBalance;

/// <summary>
/// One store's row count and totals within a section.
/// </summary>
public sealed record MeibrStoreTotals(int StoreAtD, string StoreLabel, int RowCount, MeibrTotals Totals);

/// <summary>
/// The detail rows the procedure returned for one section, with their store labels,
/// the count of corrected rows and the section's totals.
/// </summary>
public sealed class MeibrSectionData
{
    /// <summary>
    /// The caller keeps the same table that the section, its totals and its store totals were
    /// computed from. Changing its rows afterwards makes those counts stale.
    /// </summary>
    internal MeibrSectionData(
        MeibrSection section,
        DataTable rows,
        int correctedCount,
        MeibrTotals grandTotals,
        IReadOnlyList<MeibrStoreTotals> storeTotals)
    {
        Section = section;
        Rows = rows;
        CorrectedCount = correctedCount;
        GrandTotals = grandTotals;
        StoreTotals = storeTotals;
    }

    public MeibrSection Section { get; }

    /// <summary>
    /// The procedure's detail rows, in its own order, with the columns the export uses:
    /// one per <see cref="MeibrColumns.Detail"/> name, plus <c>StoreGroup</c>, plus
    /// (Boost only) <c>Corrected</c>.
    /// </summary>
    public DataTable Rows { get; }

    /// <summary>
    /// Detail rows with at least one correction. Always zero for Current.
    /// </summary>
    public int CorrectedCount { get; }

    public MeibrTotals GrandTotals { get; }

    /// <summary>One entry per store, in the order the stores first appear in the rows.</summary>
    public IReadOnlyList<MeibrStoreTotals> StoreTotals { get; }
}

/// <summary>
/// Each section's detail rows in display order: by their sort key, or by a column sort
/// given for that section.
/// </summary>
public sealed class MeibrCombinedOrder
{
    private readonly Dictionary<MeibrSection, IReadOnlyList<DataRow>> _rows;

    public MeibrCombinedOrder(
        MeibrDataset dataset,
        IReadOnlyDictionary<MeibrSection, string>? columnSorts = null) =>
        _rows = dataset.Sections.ToDictionary(
            s => s.Section,
            s => Sorted(s.Rows, columnSorts?.GetValueOrDefault(s.Section)));

    public IReadOnlyList<DataRow> RowsOf(MeibrSection section) => _rows[section];

    private static IReadOnlyList<DataRow> Sorted(DataTable rows, string? columnSort)
    {
        // With no column sort the rows follow their SortKey; otherwise the given sort applies.
        using var view = new DataView(rows)
        {
            Sort = string.IsNullOrEmpty(columnSort) ? "SortKey" : columnSort
        };
        // The rows are copied into a list before the view is disposed. The list holds the table's
        // own DataRow objects, not copies.
        return view.Cast<DataRowView>().Select(r => r.Row).ToList();
    }
}

/// <summary>
/// One store's value-summary totals, for either version and either run. The six
/// section value columns are nullable because a store the section returns no rows
/// for has no value to report.
/// </summary>
public sealed record MeibrSummaryLine(
    string StoreLabel,
    int? StoreAtD,
    double? RollValue,
    double? ItemValue,
    double? CutDeliveredValue,
    double? RollUncostedValue,
    double? ItemUncostedValue,
    double? PartialBilledValue,
    double AdjustedCostedInventory);

/// <summary>
/// One run's result sets, interpreted for the UI and the exporter.
/// </summary>
public sealed class MeibrDataset
{
    // The label of the cross-store total line.
    public const string TotalSummaryLabel = "Total";

    private readonly IReadOnlyList<MeibrSectionData> _sections;

    private MeibrDataset(
        MeibrRunParameters parameters,
        IReadOnlyList<MeibrSectionData> sections,
        IReadOnlyList<MeibrSummaryLine> summary,
        MeibrSummaryLine? summaryTotal,
        IReadOnlyList<string> messages)
    {
        Parameters = parameters;
        _sections = sections;
        Summary = summary;
        SummaryTotal = summaryTotal;
        Messages = messages;
    }

    public MeibrRunParameters Parameters { get; }

    /// <summary>Six sections, one per tab, in <see cref="MeibrSection"/> order.</summary>
    public IReadOnlyList<MeibrSectionData> Sections => _sections;

    /// <summary>The value summary: one line per store, in the procedure's store order.</summary>
    public IReadOnlyList<MeibrSummaryLine> Summary { get; }

    /// <summary>
    /// The cross-store Total line, kept apart from the per-store lines. Null when the
    /// summary has fewer than two lines.
    /// </summary>
    public MeibrSummaryLine? SummaryTotal { get; }

    /// <summary>
    /// The procedure's PRINT output.
    /// </summary>
    public IReadOnlyList<string> Messages { get; }

    /// <summary>
    /// The dataset counts as empty only when all six sections have no rows. The summary set is not
    /// checked.
    /// </summary>
    public bool IsEmpty => _sections.All(s => s.Rows.Rows.Count == 0);

    /// <summary>
    /// Relies on the MeibrSection values running 1 to 6 with no gaps, so that value minus one
    /// indexes the list. Build fills the list with the same mapping.
    /// </summary>
    public MeibrSectionData Section(MeibrSection section) => _sections[(int)section - 1];

    /// <summary>Interprets the procedure's seven result sets in their fixed presentation order.</summary>
    public static MeibrDataset Build(
        IReadOnlyList<DataTable> resultSets,
        MeibrRunParameters parameters,
        IReadOnlyDictionary<int, string> storeNames,
        IReadOnlyList<string> messages)
    {
        // Both versions present the same seven result sets in the same fixed order:
        // six detail sections, then the value summary.
        if (resultSets.Count != 7)
            throw new InvalidOperationException(
                $"MEIBR_Execute returned {resultSets.Count} result sets; expected 7.");

        // Only the Boost version adds the Corrected column and counts corrections. For any other
        // version, CorrectedCount stays zero.
        var boost = parameters.Version == MeibrVersion.Boost;

        var sections = new List<MeibrSectionData>();
        // Enum.GetValues returns the sections in ascending value order, so section N reads result
        // set N-1. Index 6, the seventh set, is left for the value summary.
        foreach (var section in Enum.GetValues<MeibrSection>())
            sections.Add(BuildSection(section, resultSets[(int)section - 1], boost, storeNames));

        var summary = BuildSummary(resultSets[6], storeNames, sections);
        return new MeibrDataset(parameters, sections, summary, SummaryTotalOf(summary), messages);
    }

    private static MeibrSectionData BuildSection(
        MeibrSection section,
        DataTable source,
        bool boost,
        IReadOnlyDictionary<int, string> storeNames)
    {
        // The copy holds only the MeibrColumns.Detail columns. StoreGroup and Corrected are added
        // afterwards, so they never need to exist in the procedure's result set.
        var rows = RenameColumns(section, source);
        rows.Columns.Add("StoreGroup", typeof(string));
        if (boost)
            rows.Columns.Add("Corrected", typeof(string));

        var correctedCount = 0;
        foreach (DataRow row in rows.Rows)
        {
            row["StoreGroup"] = StoreLabel(row, storeNames);

            // Boost marks each row with the short labels of its fix reasons.
            if (boost)
            {
                // This reads FixReason, so for Boost runs that name must be one of the Detail
                // columns. The `as string` cast turns DBNull into null.
                var redactions = MeibrFixReasons.Parse(row["FixReason"] as string);
                row["Corrected"] = string.Join("; ", redactions.Select(MeibrFixReasons.ShortLabel));
                // A row counts once, however many fix reasons it carries.
                if (redactions.Count > 0)
                    correctedCount++;
            }
        }

        var rowsList = rows.Rows.Cast<DataRow>().ToList();

        // The totals are grouped by the store recorded on each row.
        var storeTotals = rowsList
            .GroupBy(r => r.Field<int>("StoreAtD"))
            .Select(g => new MeibrStoreTotals(
                g.Key,
                (string)g.First()["StoreGroup"],
                g.Count(),
                MeibrTotals.Sum(section, g)))
            .ToList();

        return new MeibrSectionData(section, rows, correctedCount, MeibrTotals.Sum(section, rowsList), storeTotals);
    }

    /// <summary>
    /// Copies the procedure's detail result set into a table with the report's column
    /// names, keeping the procedure's own column types. A missing column fails the run.
    /// </summary>
    private static DataTable RenameColumns(MeibrSection section, DataTable source)
    {
        var table = new DataTable($"Meibr{section}");
        foreach (var (name, printed) in MeibrColumns.Detail)
        {
            if (!source.Columns.Contains(printed))
                throw new InvalidOperationException(
                    $"MEIBR_Execute result set for {MeibrLayout.Title(section)} has no \"{printed}\" column.");

            // The column keeps the procedure's type. Field<int>("StoreAtD") later only works if
            // the procedure returns that column as int.
            table.Columns.Add(name, source.Columns[printed]!.DataType);
        }

        foreach (DataRow row in source.Rows)
        {
            var copy = table.NewRow();
            foreach (var (name, printed) in MeibrColumns.Detail)
                copy[name] = row[printed];
            table.Rows.Add(copy);
        }

        return table;
    }

    /// <summary>
    /// The row's store label: the store column joined with the store's name on file.
    /// </summary>
    private static string StoreLabel(DataRow row, IReadOnlyDictionary<int, string> storeNames)
        => LabelFor(Convert.ToString(row["Store"]) ?? "", row.Field<int>("StoreAtD"), storeNames);

    /// <summary>
    /// "store - name" when the store has a name on file; the store text alone otherwise.
    /// </summary>
    private static string LabelFor(string store, int storeAtD, IReadOnlyDictionary<int, string> storeNames)
        => storeNames.TryGetValue(storeAtD, out var name) && !string.IsNullOrWhiteSpace(name)
            ? store + " - " + name
            : store;

    /// <summary>
    /// The columns the value summary must carry.
    /// </summary>
    private static readonly string[] SummaryColumns =
    {
        "Store", "StoreAtD", "RollValue", "ItemValue", "CutDeliveredValue",
        "RollUncostedValue", "ItemUncostedValue", "PartialBilledValue", "AdjustedCostedInventory"
    };

    private static IReadOnlyList<MeibrSummaryLine> BuildSummary(
        DataTable source,
        IReadOnlyDictionary<int, string> storeNames,
        List<MeibrSectionData> sections)
    {
        // All summary columns are checked before any row is read, so a missing column fails the
        // run before any lines are built.
        foreach (var column in SummaryColumns)
            if (!source.Columns.Contains(column))
                throw new InvalidOperationException($"MEIBR_Execute store values summary has no \"{column}\" column.");

        // A section's value is null for a store that section returned no rows for.
        var storesWithRows = sections.ToDictionary(
            s => s.Section,
            s => s.Rows.Rows.Cast<DataRow>().Select(r => r.Field<int>("StoreAtD")).ToHashSet());
        var lines = new List<MeibrSummaryLine>();
        foreach (DataRow row in source.Rows)
        {
            var stored = row.Field<int>("StoreAtD");
            double? Value(MeibrSection section, string column)
                => storesWithRows[section].Contains(stored) ? Convert.ToDouble(row[column]) : null;

            var label = LabelFor(Convert.ToString(row["Store"]) ?? "", stored, storeNames);
            lines.Add(new MeibrSummaryLine(
                label,
                stored,
                Value(MeibrSection.RollInventory, "RollValue"),
                Value(MeibrSection.ItemInventory, "ItemValue"),
                Value(MeibrSection.CutDelivered, "CutDeliveredValue"),
                Value(MeibrSection.RollUncosted, "RollUncostedValue"),
                Value(MeibrSection.ItemUncosted, "ItemUncostedValue"),
                Value(MeibrSection.PartialBilled, "PartialBilledValue"),
                Convert.ToDouble(row["AdjustedCostedInventory"])));
        }
        return lines;
    }

    private static MeibrSummaryLine? SummaryTotalOf(IReadOnlyList<MeibrSummaryLine> lines)
    {
        // Missing stores are skipped rather than counted as zero. The total is null only when
        // every store is null. For example, 120.5, null and 80 give 200.5, while null, null and
        // null give null.
        double? SumOrNull(IEnumerable<double?> values)
        {
            var present = values.Where(v => v is not null).Select(v => v!.Value).ToList();
            return present.Count == 0 ? null : present.Sum();
        }

        // With a single store, its own line already is the total, so no Total line is built. An
        // empty summary also gives null.
        return lines.Count < 2
            ? null
            : new MeibrSummaryLine(
            TotalSummaryLabel,
            StoreAtD: null,
            RollValue: SumOrNull(lines.Select(l => l.RollValue)),
            ItemValue: SumOrNull(lines.Select(l => l.ItemValue)),
            CutDeliveredValue: SumOrNull(lines.Select(l => l.CutDeliveredValue)),
            RollUncostedValue: SumOrNull(lines.Select(l => l.RollUncostedValue)),
            ItemUncostedValue: SumOrNull(lines.Select(l => l.ItemUncostedValue)),
            PartialBilledValue: SumOrNull(lines.Select(l => l.PartialBilledValue)),
            AdjustedCostedInventory: lines.Sum(l => l.AdjustedCostedInventory));
    }
}
