/*
 * Checks the stocktake rules: package and piece arithmetic, adjustment dates and defaults, and how
 * resolution configs derive amount and direction. It also covers which org settings get sent,
 * session option validation, master location CSV parsing and API error texts. The last tests chain
 * the ending inventory projection into the comparison and the report workbook. Row and Resolved
 * build minimal inventory lines and submitted resolutions, so each case states only the fields it
 * varies.
 */
using System.Text.Json;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Reporting;

namespace Boost.Tests.Stocktake;

public class StocktakeRulesTests
{
    [Fact]
    public void PackagePieces_AndUnitPackageMath()
    {
        Assert.Equal(8, PackagePieceCalculator.Calculate("50", "50", "m2", "05", 2m).Pieces);              // 2 m2 of 0.25 m2 tiles
        // With an SQM unit, the dimensions are read as metres: 0.5 × 0.5 = 0.25 m2, again 8
        // pieces. The check flags the metre reading.
        var meters = PackagePieceCalculator.Calculate("0.5", "0.5", "SQM", "05", 2m);
        Assert.Equal((8, PackagePieceCalculator.Meters), (meters.Pieces, meters.Check));
        // 60 × 60 is 0.36 m2, and 2 / 0.36 ≈ 5.56 is not a whole piece count.
        Assert.Equal(PackagePieceCalculator.NotWhole, PackagePieceCalculator.Calculate("60", "60", "m2", "05", 2m).Check);
        Assert.Equal(PackagePieceCalculator.MissingDimensions, PackagePieceCalculator.Calculate("", "60", "m2", "05", 2m).Check);
        // Product code 01 returns the shared None instance, not a new empty result.
        Assert.Same(PackagePieceResult.None, PackagePieceCalculator.Calculate("50", "50", "m2", "01", 2m));

        // Code 02 has no package quantity, and neither does code 05 with one unit per package.
        Assert.False(UnitPackageMath.HasPackageQuantity("02", 3m));
        Assert.False(UnitPackageMath.HasPackageQuantity("05", 1m));
        // 1 / 3 is rounded to four decimal places.
        Assert.Equal(0.3333m, UnitPackageMath.UnitsToPackages(1m, 3m));
        // 2 packages × 2 units plus 2 / 4 of a 2-unit package gives 4 + 1 = 5.
        Assert.Equal(5m, UnitPackageMath.PiecesToUnits(2m, 2, 2m, 4));                                      // 2 packs and 2 of 4 pieces
        // Zero pieces per package is rejected rather than divided by.
        Assert.Throws<ArgumentOutOfRangeException>(() => UnitPackageMath.PiecesToUnits(1m, 0, 2m, 0));
    }

    [Fact]
    public void AdjustmentDates_ClosedPeriodsAndDefaults()
    {
        var closed = new DateOnly(2026, 3, 31);
        // A null date gives the missing message, and the 1970 date is rejected as invalid.
        Assert.Equal(AdjustmentDateRules.MissingDateMessage, AdjustmentDateRules.Validate(null, closed));
        Assert.Equal(AdjustmentDateRules.InvalidDateMessage, AdjustmentDateRules.Validate(new DateTime(1970, 1, 1), closed));
        // The closed-through day itself is refused, and the next day passes.
        Assert.Equal("The ZENLAVO journal is closed through 31 Mar 2026. Choose a later date.", AdjustmentDateRules.Validate(new DateTime(2026, 3, 31), closed));
        Assert.Null(AdjustmentDateRules.Validate(new DateTime(2026, 4, 1), closed));
        // Unlike Validate, the inline check stays silent on a null date.
        Assert.Null(AdjustmentDateRules.InlineMessage(null, closed));

        // End of previous month, taken from a mid-March time, gives the last day of February at
        // midnight.
        Assert.Equal(new DateTime(2026, 2, 28), ResolutionDefaults.ResolveDate(AdjustmentDateRule.EndOfPreviousMonth, new DateTime(2026, 3, 15, 10, 0, 0)));
        // An unknown rule name falls back to CurrentDate. Parsing ignores case, and formatting
        // returns the canonical name.
        Assert.Equal(AdjustmentDateRule.CurrentDate, ResolutionDefaults.ParseDateRule("something new"));
        Assert.Equal("EndOfPreviousMonth", ResolutionDefaults.FormatDateRule(ResolutionDefaults.ParseDateRule("endofpreviousmonth")));
    }

    [Fact]
    public void ResolutionConfig_AdjustmentDirectionAndModes()
    {
        // Variance -2.5 is a shortfall of 2.5. Write-off expects the whole 12.5 expected quantity
        // as a decrease and ignores the 4. Standard mode uses the size of the variance, 2.5. A
        // standard amount of -3 is taken by its size, 3, and is still a decrease.
        var variance = new ResolutionData { ExpectedQty = 12.5m, CountedQty = 10m, VarianceQty = -2.5m };
        Assert.Equal((12.5m, false), ResolutionConfigBuilders.DeriveAdjustment(variance, ResolutionConfigBuilders.ModeWriteOff, 4m));
        Assert.Equal((2.5m, false), ResolutionConfigBuilders.DeriveAdjustment(variance, ResolutionConfigBuilders.ModeStandard));
        Assert.Equal((3m, false), ResolutionConfigBuilders.DeriveAdjustment(variance, ResolutionConfigBuilders.ModeStandard, -3m));

        // Write-off turns -4 into 4 and a decrease even though the third argument is true. The
        // date is written as yyyy-MM-dd.
        var config = ResolutionConfigBuilders.BuildAdjustmentConfig(ResolutionConfigBuilders.ModeWriteOff, -4m, true, 9, new DateTime(2026, 5, 1));
        Assert.Equal((4m, false, 9, "2026-05-01"), (config.Amount, config.IsIncrease, config.AdjustmentTypeSeqNum, config.AdjustmentDate));
        Assert.Equal(ResolutionConfigBuilders.ModeWriteOff, ResolutionConfigBuilders.ModeForResolution("write-off"));
        Assert.True(ResolutionConfigBuilders.IsAutoDefaultable(ResolutionData.ResMoveQtyAdjustment));
        Assert.False(ResolutionConfigBuilders.IsAutoDefaultable(ResolutionData.ResMiscAdjust));
    }

    [Fact]
    public void OrgSettings_SendOnlyWhatChanged()
    {
        var tracker = new OrgSettingsTracker();
        // A blank tier-1 label falls back to Aisle. The roll tolerance is 0.1 when none is loaded.
        tracker.Load(new StocktakeOrgSettingsData { LocationTier1Label = " ", LocationTier2Label = "Shelf", StoresAreSeparatePremises = true });
        Assert.Equal(("Aisle", "Shelf", 0.1m), (tracker.Tier1Label, tracker.Tier2Label, tracker.RollTolerance));

        // The negative tolerance is sent as 0, a change from 0.1. The untouched premises flag and
        // resolution defaults are sent as null.
        tracker.RollTolerance = -1m;
        var unchanged = tracker.BuildRequest();
        Assert.Equal((0m, (bool?)null), (unchanged.DefaultRollTolerance, unchanged.StoresAreSeparatePremises));
        Assert.Null(unchanged.ResolutionDefaults);

        // Changed values are sent. AcceptSaved then makes the current values the baseline, so the
        // premises flag goes back to null.
        tracker.SetStoresAreSeparatePremises(false);
        tracker.SetResolutionDefaults(new ResolutionDefaultsData { WriteOffAdjTypeSeqNum = 4 });
        var changed = tracker.BuildRequest();
        Assert.Equal((false, 4), (changed.StoresAreSeparatePremises, changed.ResolutionDefaults!.WriteOffAdjTypeSeqNum));
        tracker.AcceptSaved();
        Assert.Null(tracker.BuildRequest().StoresAreSeparatePremises);
    }

    [Fact]
    public void SessionOptions_AndMasterLocationCsv()
    {
        // The messages come in a fixed order. Count by Location is not set in these options, which
        // is why the second and third messages appear. A1 matches the master a1 regardless of
        // case, so only Z9 is listed.
        var problems = StocktakeSessionOptionsValidator.Validate(
            new StocktakeSessionOptions { RollTolerance = -1m, VerifyEmptyLocations = true, ScopeLocations = ["A1", "Z9"] },
            hasLocationsFilter: true, hasProductTypesFilter: true, masterListLocations: ["a1"]);
        Assert.Equal(
        [
            "Roll tolerance must be zero or greater.",
            "A location filter requires Count by Location to be selected.",
            "Empty location verification requires Count by Location to be selected.",
            "Empty location verification cannot be combined with a product code filter.",
            "These verification scope locations are not on the master location list: Z9",
        ], problems);
        Assert.False(StocktakeSessionOptionsValidator.DescribeRestrictions(false, false, false).EnforcementAvailable);

        // Row numbers count the header as row 1 and include the blank line, which is skipped
        // silently. B2 clashes with the existing locations passed second, and a1 clashes with the
        // earlier A1 regardless of case. Fourteen characters exceed the 13 allowed. An empty Tier2
        // becomes null, and a quoted field keeps its comma.
        var outcome = MasterLocationCsvParser.Parse(
            ["Location,Tier1,Tier2", "A1,Aisle 1,", "", ",x", "B2", "a1,again", new string('L', 14), "C3,\"Back, left\",Bay 2"], ["B2"]);
        Assert.Equal([("A1", "Aisle 1", (string?)null), ("C3", "Back, left", "Bay 2")], outcome.Rows.Select(r => (r.Location, r.Tier1, r.Tier2)));
        Assert.Equal(
        [
            "Row 4: Location is required, skipped.",
            "Row 5: Duplicate location 'B2', skipped.",
            "Row 6: Duplicate location 'a1', skipped.",
            "Row 7: Location exceeds 13 characters, skipped.",
        ], outcome.Errors);
    }

    [Fact]
    public void ApiErrors_Texts()
    {
        // A busy-store code passes the server message through. A lock code with no message gets
        // fixed text. RESOLUTION_NOT_CONFIGURED replaces "raw" with its own text.
        Assert.Equal("Store 4 is busy.", StocktakeApiErrors.Describe("ACTIVE_SESSION_EXISTS", "Store 4 is busy.", null));
        Assert.StartsWith("The stocktake lock is no longer held by this workstation.", StocktakeApiErrors.Describe("LOCK_NOT_HELD", null, null));
        Assert.Equal("This resolution has not been configured yet.", StocktakeApiErrors.Describe("RESOLUTION_NOT_CONFIGURED", "raw", null));
        // A contested store of -1 with no message gives the organization-wide wording.
        var orgWide = JsonDocument.Parse("""{"contestedStores":[-1]}""").RootElement;
        Assert.Equal("An active stocktake already exists for this organization.", StocktakeApiErrors.Describe("ACTIVE_SESSION_EXISTS", null, orgWide));
    }

    /// <summary>
    /// An inventory line with available equal to on hand, value equal to on hand × cost, and
    /// Reserved -1.
    /// </summary>
    private static InventoryRow Row(string id, decimal onHand, string location = "A1", decimal cost = 2m) => new()
    {
        ItemId = id, Location = location, Store = "1", ProdCode = "05", RollItemNum = "R" + id, StyleDesc = "", Color = "", Supplier = "",
        Manufacturer = "", Unit = "EA", Sidemark = "", PoNum = "", RunLot = "", Comments = "", OnHand = onHand, Available = onHand,
        Reserved = -1m, Received = 0, Used = 0, UnitConversion = 1, GrossCost = cost, GrossValue = onHand * cost, InventorySeqNum = 1, IsFoundLine = false,
    };

    private static CommittedResolution Resolved(string id, string resolution, decimal counted, decimal? variance = null, string? destination = null) => new()
    {
        ItemId = id, AcceptedResolution = resolution, CountedQty = counted, VarianceQty = variance, DestinationLocation = destination, SuccessfulSubmit = true,
    };

    [Fact]
    public void EndingProjection_AndComparison()
    {
        InventoryRow[] starting = [Row("1", 10m), Row("2", 5m), Row("3", 4m), Row("4", 1m)];
        InventoryRow[] found = [Row("9", 0m, "B7"), Row("8", 0m)];
        CommittedResolution[] resolutions =
        [
            Resolved("1", "qty-adj", 7m, variance: -2m), Resolved("2", "WRITE-OFF", 0m), Resolved("3", "MOVE", 4m, destination: "C3"),
            Resolved("9", "FOUND-ADD-NEW-RECORD", 3m), Resolved("8", "HANDLED-ON-PRIMARY", 2m),
        ];
        // Item 1 ends at 10 + (-2) = 8, using the variance rather than the counted 7. Item 2 is
        // written off to 0, item 3 moves to C3, and item 4 has no resolution. Found item 9 is
        // added with 3 at B7, while item 8, handled on the primary, is left out. Resolution codes
        // match regardless of case.
        var ending = StocktakeEndingProjection.Project(starting, found, resolutions);

        Assert.Equal([("1", 8m, "A1"), ("2", 0m, "A1"), ("3", 4m, "C3"), ("4", 1m, "A1"), ("9", 3m, "B7")], ending.Select(r => (r.ItemId, r.OnHand, r.Location)));
        // Item 1's value is 8 × 2 = 16, and its available 7 plus reserved 1 make up the 8 on hand.
        Assert.Equal((7m, 1m, 16m), (ending[0].Available, ending[0].Reserved, ending[0].GrossValue));
        Assert.True(ending[4].IsFoundLine);
        // Resolutions of one item in two letter cases: the later one decides.
        Assert.Equal(3m, StocktakeEndingProjection.Project([Row("a", 1m)], [], [Resolved("a", "QTY-ADJ", 2m), Resolved("A", "QTY-ADJ", 3m)])[0].OnHand);

        var comparison = StocktakeComparisonBuilder.Build(starting, ending, resolutions);
        // Item 4 is unchanged and left out. On hand goes from 10 + 5 + 4 + 1 = 20 to 8 + 0 + 4 + 1
        // + 3 = 16, and lines go from 4 to 5. Each kind of change counts one item: 1 changed, 9
        // added, 2 written off, 3 moved.
        Assert.Equal(["1", "2", "3", "9"], comparison.Changes.Select(c => c.Key));
        Assert.True(comparison.Changes[2].LocationChanged);
        Assert.True(comparison.Changes[3].IsAdded);
        Assert.Equal((20m, 16m, -4m, 1), (comparison.Totals.StartOnHand, comparison.Totals.EndOnHand, comparison.Totals.OnHandDelta, comparison.Totals.LineCountDelta));
        Assert.Equal((1, 1, 1, 1), (comparison.Totals.ItemsChanged, comparison.Totals.ItemsAdded, comparison.Totals.ItemsWrittenOff, comparison.Totals.ItemsMoved));
        // Two starting lines of one item, told apart by sequence number, compare against the first.
        Assert.Empty(StocktakeComparisonBuilder.Build([Row("5", 1m), Row("5", 2m) with { InventorySeqNum = 2 }], [Row("5", 1m)], []).Changes);
    }

    [Fact]
    public void ReportPackage_InventoryWorkbookSheets()
    {
        using var temp = new TempDir();
        var path = System.IO.Path.Combine(temp.Path, "inventory.xlsx");
        InventoryRow[] starting = [Row("1", 10m)];
        InventoryRow[] ending = [Row("1", 8m)];
        // Writes a real file and reopens it, checking the sheet order and that Ending holds the
        // roll number R1 built by Row.
        StocktakeReportPackageService.WriteInventoryWorkbook(path, "March", new DateTime(2026, 3, 31), starting, ending, [],
            StocktakeComparisonBuilder.Build(starting, ending, []), []);

        using var workbook = new ClosedXML.Excel.XLWorkbook(path);
        Assert.Equal(["Starting", "Skipped", "Ending", "Comparison-Changes", "Package Check", "Comparison-Totals"], workbook.Worksheets.Select(w => w.Name));
        Assert.Contains(workbook.Worksheet("Ending").CellsUsed(), c => c.GetString() == "R1");
    }
}
