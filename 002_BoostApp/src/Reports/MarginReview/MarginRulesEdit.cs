/*
 * Turns loaded margin rule data into mutable, all-string edit rows and into a comparable JSON
 * string. From sorts each of the four lists and writes decimals as invariant text, scaling
 * gross-profit fractions into percents, so the rows can be bound to free-text inputs. Each bound
 * carries an inclusive flag, and the operator properties let a UI read and write that flag as
 * ">=", ">", "<=" or "<" text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boost.App.Reports.MarginReview;

/// <summary>
/// One rule as editable text, where an empty bound string stands for a missing bound because Text
/// writes null as "".
/// </summary>
public sealed class MarginRuleEditItem
{
    /// <summary>
    /// The choices offered for lower and upper bounds, matching exactly what the operator getters
    /// return.
    /// </summary>
    public static readonly string[] FromOperators = [">=", ">"];
    public static readonly string[] ToOperators = ["<=", "<"];

    public string RuleOrder { get; set; } = "";
    public string Classification { get; set; } = "";
    public string ReviewPriority { get; set; } = "Standard";
    public string SalesMin { get; set; } = "";
    /// <summary>
    /// New rows default to half-open ranges, with lower bounds inclusive and upper bounds
    /// exclusive, e.g. Sales &gt;= 100 and &lt; 200.
    /// </summary>
    public bool SalesMinInclusive { get; set; } = true;
    public string SalesMax { get; set; } = "";
    public bool SalesMaxInclusive { get; set; }
    public string CostMin { get; set; } = "";
    public bool CostMinInclusive { get; set; } = true;
    public string CostMax { get; set; } = "";
    public bool CostMaxInclusive { get; set; }
    public string GPPercentMin { get; set; } = "";
    public bool GPPercentMinInclusive { get; set; } = true;
    public string GPPercentMax { get; set; } = "";
    public bool GPPercentMaxInclusive { get; set; }
    public string LineStyleItem { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Notes { get; set; } = "";

    private static string FromOperator(bool inclusive) => inclusive ? ">=" : ">";
    private static string ToOperator(bool inclusive) => inclusive ? "<=" : "<";

    /// <summary>
    /// Only a trailing '=' decides the flag, so "&gt;=" sets it true and "&gt;" sets it false.
    /// JsonIgnore keeps these derived strings out of Snapshot, so each bound's flag is serialized
    /// once.
    /// </summary>
    [JsonIgnore]
    public string SalesMinOperator
    {
        get => FromOperator(SalesMinInclusive);
        set => SalesMinInclusive = value.EndsWith('=');
    }

    [JsonIgnore]
    public string SalesMaxOperator
    {
        get => ToOperator(SalesMaxInclusive);
        set => SalesMaxInclusive = value.EndsWith('=');
    }

    [JsonIgnore]
    public string CostMinOperator
    {
        get => FromOperator(CostMinInclusive);
        set => CostMinInclusive = value.EndsWith('=');
    }

    [JsonIgnore]
    public string CostMaxOperator
    {
        get => ToOperator(CostMaxInclusive);
        set => CostMaxInclusive = value.EndsWith('=');
    }

    [JsonIgnore]
    public string GPPercentMinOperator
    {
        get => FromOperator(GPPercentMinInclusive);
        set => GPPercentMinInclusive = value.EndsWith('=');
    }

    [JsonIgnore]
    public string GPPercentMaxOperator
    {
        get => ToOperator(GPPercentMaxInclusive);
        set => GPPercentMaxInclusive = value.EndsWith('=');
    }
}

public sealed class MarginStoreNameEditItem
{
    public string Store { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class MarginTextEditItem
{
    public string Value { get; set; } = "";
}

/// <summary>
/// Editable copy of all four rule tables; the lists are init-only, but their contents can be
/// changed in place.
/// </summary>
public sealed class MarginRulesEdit
{
    public List<MarginRuleEditItem> Rules { get; init; } = [];
    public List<MarginStoreNameEditItem> StoreNames { get; init; } = [];
    public List<MarginTextEditItem> FeeItems { get; init; } = [];
    public List<MarginTextEditItem> Customers { get; init; } = [];

    /// <summary>
    /// Sorts by rule order, store, style item and name text, so equal data gives the same row
    /// order. GP values are multiplied by 100 for display, so a stored 0.25 shows as "25", and null
    /// stays "" because null times 100 is null. Missing line style and notes become "".
    /// </summary>
    public static MarginRulesEdit From(MarginRulesData data) => new()
    {
        Rules = data.Rules
            .OrderBy(r => r.RuleOrder)
            .Select(r => new MarginRuleEditItem
            {
                RuleOrder = r.RuleOrder.ToString(CultureInfo.InvariantCulture),
                Classification = r.Classification,
                ReviewPriority = r.ReviewPriority,
                SalesMin = Text(r.SalesMin),
                SalesMinInclusive = r.SalesMinInclusive,
                SalesMax = Text(r.SalesMax),
                SalesMaxInclusive = r.SalesMaxInclusive,
                CostMin = Text(r.CostMin),
                CostMinInclusive = r.CostMinInclusive,
                CostMax = Text(r.CostMax),
                CostMaxInclusive = r.CostMaxInclusive,
                GPPercentMin = Text(r.GPPercentMin * 100),
                GPPercentMinInclusive = r.GPPercentMinInclusive,
                GPPercentMax = Text(r.GPPercentMax * 100),
                GPPercentMaxInclusive = r.GPPercentMaxInclusive,
                LineStyleItem = r.LineStyleItem ?? "",
                Active = r.Active,
                Notes = r.Notes ?? ""
            })
            .ToList(),
        StoreNames = data.StoreNames
            .OrderBy(s => s.Store)
            .Select(s => new MarginStoreNameEditItem
            {
                Store = s.Store.ToString(CultureInfo.InvariantCulture),
                Name = s.Name
            })
            .ToList(),
        FeeItems = data.FeeItems
            .OrderBy(f => f.StyleItem)
            .Select(f => new MarginTextEditItem { Value = f.StyleItem })
            .ToList(),
        Customers = data.Customers
            .OrderBy(c => c.NameContains)
            .Select(c => new MarginTextEditItem { Value = c.NameContains })
            .ToList()
    };

    /// <summary>
    /// Serializes every list in order with each property, so two edits give equal strings only when
    /// their rows, order and values all match.
    /// </summary>
    public string Snapshot() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Drops trailing zeros, keeps at most four decimals and uses a dot separator: 12.50 gives
    /// "12.5" and 0.33333 gives "0.3333".
    /// </summary>
    private static string Text(decimal? value)
        => value?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
}
