/*
 * Tests the inventory-maintenance runner, its text and export helpers, and the cost-update CSV
 * rules, all without a real service or UI. The runner gets fakes that record each service call and
 * each shown dialog into lists, so tests can assert the exact order of steps. Its cloud client is
 * served one fake HTTP reply listing in-progress stocktakes, which decides whether a run is
 * blocked. The other tests call static helpers directly, using records built by the Run and Roll
 * helpers.
 */
using System.Net;
using System.Text;
using Boost.App.Core.Services;
using Boost.App.Stocktake;
using Boost.App.Tools;
using Boost.App.Tools.InventoryMaintenance;

namespace Boost.Tests.Tools;

public class ToolsTests
{
    /// <summary>
    /// Defaults to an Applied run with no error code, for which HistoryError returns null; the
    /// domain-qualified user, the end time and the "boom" message are what the text and export
    /// assertions look for.
    /// </summary>
    private static MaintenanceRunInfo Run(MaintenanceRunStatus status = MaintenanceRunStatus.Applied, int? error = null) =>
        new(7, new DateTime(2026, 12, 1, 9, 30, 0), new DateTime(2026, 12, 1, 9, 31, 0), @"SHOP\jsmith", "Jo", "ZEN", status, error, "boom", 2, 1, 1, 0);

    /// <summary>
    /// Only the rule and outcome vary; every numeric field is the same, so tests that use it depend
    /// only on how rolls are grouped by rule and outcome.
    /// </summary>
    private static RollChange Roll(string rule, string? outcome) => new("R1", rule, "why", outcome, 10, 1, 2, 0, 0, 9, 8, null, null);

    private sealed class FakeService : IInventoryMaintenanceService
    {
        /// <summary>
        /// Each GetPermissionsAsync call dequeues one entry, so a test must enqueue one per
        /// expected permission check, and an unexpected check throws on the empty queue.
        /// </summary>
        public Queue<MaintenancePermissions> Permissions { get; } = new();
        public MaintenanceRunResult Result { get; set; } = new(7, MaintenanceRunStatus.Applied, null, null);
        /// <summary>
        /// Order matters: the granted case expects two permission checks, then the run, then the
        /// detail fetch.
        /// </summary>
        public List<string> Calls { get; } = new();

        public Task<MaintenancePermissions> GetPermissionsAsync() { Calls.Add("permissions"); return Task.FromResult(Permissions.Dequeue()); }
        public Task<OtherSessionsResult> GetOtherSessionsAsync() => Task.FromResult(new OtherSessionsResult(true, []));
        public Task<MaintenanceRunResult> RunAsync(string windowsUser, string boostUser) { Calls.Add("run:" + boostUser); return Task.FromResult(Result); }
        public Task<MaintenanceRunInfo?> GetLastAppliedRunAsync() => Task.FromResult<MaintenanceRunInfo?>(null);
        public Task<IReadOnlyList<MaintenanceRunInfo>> GetRunHistoryAsync() => Task.FromResult<IReadOnlyList<MaintenanceRunInfo>>([]);
        /// <summary>
        /// The detail returned ignores the run id and always holds one Applied History roll, which
        /// is enough for the runner to show its summary.
        /// </summary>
        public Task<MaintenanceRunDetail> GetRunDetailAsync(int runId) { Calls.Add("detail"); return Task.FromResult(new MaintenanceRunDetail(Run(), [Roll("History", "Applied")], [])); }
        public Task<GrantResult> GrantAsync(AdminCredentials credentials) => Task.FromResult(new GrantResult(true, true, null));
    }

    private sealed class FakeDialogs : IInventoryMaintenanceDialogs
    {
        /// <summary>
        /// Left null, RequestGrantAsync returns null and the runner stops after the grant dialog;
        /// set, the runner re-checks permissions.
        /// </summary>
        public GrantResult? Grant { get; set; }
        public List<string> Shown { get; } = new();

        public void ShowBlocked(string reason) => Shown.Add("blocked: " + reason);
        public Task<GrantResult?> RequestGrantAsync(MaintenancePermissions current) { Shown.Add("grant"); return Task.FromResult(Grant); }
        public Task<bool> ConfirmOtherSessionsAsync(OtherSessionsResult sessions, Func<Task<OtherSessionsResult>> recheck) => Task.FromResult(true);
        public bool ConfirmRun() => true;
        /// <summary>
        /// Runs the work inline with no progress UI, so the work's result or exception passes
        /// straight back to the runner.
        /// </summary>
        public Task<T> RunWithProgressAsync<T>(string message, Func<Task<T>> work) => work();
        public void ShowFailure(string message) => Shown.Add("failure: " + message);
        public void ShowSummary(MaintenanceRunDetail detail) => Shown.Add("summary");
        public string? PickExportPath(string defaultFileName) => null;
        public void ShowExportError(string message) => Shown.Add("export: " + message);
    }

    /// <summary>
    /// The $$ raw string makes single braces literal JSON, with {{inProgress}} spliced into the
    /// data array; an empty string gives an empty array, meaning no stocktake is running.
    /// </summary>
    private static async Task<InventoryMaintenanceRunner> Runner(FakeService service, string inProgress) =>
        new(service, await SignedInCloud.ClientAsync(new FakeHttpHandler(HttpStatusCode.OK, $$"""{"success":true,"data":[{{inProgress}}]}""")),
            boostUser: () => "Jo");

    /// <summary>
    /// The two values differ only in the first flag, which the denied case uses to force the grant
    /// request.
    /// </summary>
    private static readonly MaintenancePermissions Allowed = new(true, true, true), Denied = new(false, true, true);

    [Fact]
    public async Task Runner_BlockedDeniedGrantedFailedAndUnknown()
    {
        var blocked = new FakeService();
        var dialogs = new FakeDialogs();
        // An active session stops the run before any service call, including the permission check,
        // and the blocked message names that session.
        Assert.Null(await (await Runner(blocked, """{"sessionId":"s1","name":"Main count","status":"active","stores":[]}""")).RunAsync(dialogs));
        Assert.Contains("blocked: Inventory maintenance can't run while a stocktake is in progress (Main count). Wait until it is completed or canceled.", dialogs.Shown);
        Assert.Empty(blocked.Calls);

        var denied = new FakeService();
        denied.Permissions.Enqueue(Denied);
        dialogs = new FakeDialogs();
        // Denied with no grant given: one permission check, the grant dialog, then a null result.
        Assert.Null(await (await Runner(denied, "")).RunAsync(dialogs));
        Assert.Equal(["grant"], dialogs.Shown);
        Assert.Equal(["permissions"], denied.Calls);

        // A granted request is followed by a second permission check, which must succeed before
        // the run goes ahead.
        var granted = new FakeService();
        granted.Permissions.Enqueue(Denied);
        granted.Permissions.Enqueue(Allowed);
        dialogs = new FakeDialogs { Grant = new GrantResult(true, true, null) };
        Assert.Equal(MaintenanceRunStatus.Applied, (await (await Runner(granted, "")).RunAsync(dialogs))!.Status);
        Assert.Equal(["permissions", "permissions", "run:Jo", "detail"], granted.Calls);
        Assert.Equal(["grant", "summary"], dialogs.Shown);

        // A failure with a busy error code shows the fixed busy message rather than the message
        // returned by the run.
        var busy = new FakeService { Result = new MaintenanceRunResult(8, MaintenanceRunStatus.Failed, 1205, "deadlock") };
        busy.Permissions.Enqueue(Allowed);
        dialogs = new FakeDialogs();
        await (await Runner(busy, "")).RunAsync(dialogs);
        Assert.Equal(["failure: ZENLAVO is busy updating inventory. Try again in a few minutes."], dialogs.Shown);

        // An Unknown status returns the result but fetches no detail, and only the lost-contact
        // failure is shown.
        var unknown = new FakeService { Result = new MaintenanceRunResult(9, MaintenanceRunStatus.Unknown, null, null) };
        unknown.Permissions.Enqueue(Allowed);
        dialogs = new FakeDialogs();
        Assert.Equal(MaintenanceRunStatus.Unknown, (await (await Runner(unknown, "")).RunAsync(dialogs))!.Status);
        Assert.DoesNotContain("detail", unknown.Calls);
        Assert.StartsWith("failure: Boost lost contact", Assert.Single(dialogs.Shown));
    }

    [Fact]
    public void Text_LabelsBreakdownsAndBusyCodes()
    {
        Assert.Equal("In progress", InventoryMaintenanceText.StatusLabel(MaintenanceRunStatus.InProgress));
        Assert.Equal("jsmith", InventoryMaintenanceText.UserDisplayName(@"SHOP\jsmith"));
        // With nothing after the backslash, the whole value is kept as the display name.
        Assert.Equal(@"SHOP\", InventoryMaintenanceText.UserDisplayName(@"SHOP\"));
        Assert.Equal(InventoryMaintenanceText.ZenlavoBusy, InventoryMaintenanceText.HistoryError(Run(MaintenanceRunStatus.Failed, 1222)));
        // Error codes the helper does not treat as busy fall back to the run's own message.
        Assert.Equal("boom", InventoryMaintenanceText.HistoryError(Run(MaintenanceRunStatus.Failed, 50000)));
        Assert.Null(InventoryMaintenanceText.HistoryError(Run()));
        Assert.True(MaintenanceErrors.IsZenlavoBusy(1205));
        Assert.False(MaintenanceErrors.IsZenlavoBusy(null));
        // The time shown is the run's end time, not its start time.
        Assert.Equal("Last run 1 Dec 2026, 9:31 AM by jsmith", InventoryMaintenanceText.LastRun(Run()));

        var summary = InventoryMaintenanceText.Summary(new MaintenanceRunDetail(Run(),
            [Roll("Zeta", "Applied"), Roll("Residue", "Applied"), Roll("History", "Applied"), Roll("History", "Applied"), Roll("Consumed", "Review")], []));
        // The totals come from the run's counts (2, 1, 1), while the breakdown counts Applied
        // rolls per rule from the roll list: History 2 comes first, then Residue 1 and Zeta 1 by
        // name although Zeta was listed first, and the Review roll is left out.
        Assert.StartsWith("Rolls Corrected: 2 (History 2, Residue 1, Zeta 1).\nItems Corrected: 1.\nLeft for Review: 1.", summary);
    }

    [Fact]
    public void Exporter_SheetsByOutcome()
    {
        var detail = new MaintenanceRunDetail(Run(), [Roll("History", "Applied"), Roll("Consumed", "Review")],
            [new ItemChange(5, "I1", "EA", "Residue", "why", "Skipped", 3, null, 1, null, 0, null, 2, null)]);
        using var workbook = InventoryMaintenanceExporter.Build(detail);
        // One roll of each outcome and one Skipped item give every sheet, in this fixed order.
        Assert.Equal(["Summary", "Rolls Changed", "Items Changed", "For Review", "Skipped"], workbook.Worksheets.Select(w => w.Name));
        Assert.Contains(workbook.Worksheet("Summary").CellsUsed(), c => c.GetString() == "Jo");

        // With no changes at all, the Skipped sheet is left out.
        using var clean = InventoryMaintenanceExporter.Build(new MaintenanceRunDetail(Run(), [], []));
        Assert.DoesNotContain("Skipped", clean.Worksheets.Select(w => w.Name));
        Assert.Equal("Inventory Maintenance 2026-03-05 1430.xlsx", InventoryMaintenanceExporter.DefaultFileName(new DateTime(2026, 3, 5, 14, 30, 0)));
    }

    [Fact]
    public void UpdateCosts_MultipliesRoundsSkipsZerosAndKeepsQuotes()
    {
        string[] lines =
        [
            "Item,\"Roll_Item_ServiceCost\",CutCost(R),Note",
            "A,1.23456,8.00,\"x, y\"",
            "B,\"10\",0,plain",
            "C,abc,",
            "D",
        ];
        var header = UpdateCostsByPercentRules.ParseCsvLine(lines[0]);
        var roll = UpdateCostsByPercentRules.FindColumnIndex(header, "roll_item_servicecost");
        var cut = UpdateCostsByPercentRules.FindColumnIndex(header, "CutCost(R)");
        // The match ignores case and the quotes around a header, and a column that is not found
        // gives -1.
        Assert.Equal((1, 2, -1), (roll, cut, UpdateCostsByPercentRules.FindColumnIndex(header, "Missing")));

        // Roll costs rise by 10% and cut costs fall by 25%.
        var (updated, rolls, cuts) = UpdateCostsByPercentRules.ProcessCsv(lines, roll, cut, 10m, -25m);
        Assert.Equal(lines[0], updated[0]);
        // The expected strings pin the decimal scale: 8.00 × 0.75 gives 6.0000, 10 × 1.1 gives
        // 11.0, and 1.23456 × 1.1 = 1.358016 comes back rounded to 1.35802.
        Assert.Equal("A,1.35802,6.0000,\"x, y\"", updated[1]);
        Assert.Equal("B,\"11.0\",0,plain", updated[2]);
        // A non-numeric or empty value and a row too short to reach the columns pass through
        // unchanged, and the zero cut in row B is neither changed nor counted, so the counts are
        // (2, 1).
        Assert.Equal(["C,abc,", "D"], updated[3..]);
        Assert.Equal((2, 1), (rolls, cuts));

        // As the control does: the file is read and written back in its own encoding, so a legacy
        // ANSI price list keeps its accented letters and a UTF-8 one its byte order mark.
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "prices.csv");
        var text = "Item,Roll,Cut,Note\nA,10,8,Caf";
        // One input has no byte order mark and ends in a byte outside ASCII, and the other has a
        // UTF-8 preamble, so the detected encoding must differ between them.
        foreach (byte[] original in new byte[][] { [.. Encoding.ASCII.GetBytes(text), 0xE9], [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes(text + "é")] })
        {
            File.WriteAllBytes(path, original);
            var encoding = UpdateCostsByPercentRules.FileEncoding(File.ReadAllBytes(path));
            // Both percentages are zero, so no value changes and any difference in the bytes could
            // only come from the encoding.
            File.WriteAllLines(path, UpdateCostsByPercentRules.ProcessCsv(File.ReadAllLines(path, encoding), 1, 2, 0m, 0m).Lines, encoding);
            // The extra newline is the line ending that WriteAllLines adds after the last line.
            Assert.Equal([.. original, (byte)'\n'], File.ReadAllBytes(path));
        }
    }
}
