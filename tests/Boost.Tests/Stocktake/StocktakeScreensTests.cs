/*
 * Tests the stocktake screen view models and helpers without loading WPF. The tests work through
 * stage rails, setup summaries, validation, draft saving, starting, resolution rows, background
 * status changes, item filtering, completion progress, session cards and data checks. Services and
 * dialogs come from Fake<T>.Create, which returns the interface and a fake. The fake records each
 * called method name in Calls and answers through replies registered with On by method name. The
 * local Navigator records each screen it is asked to show and reports whether the screen may be
 * interrupted. Tests then assert on view model state and on the order of recorded calls.
 */
using System.Net;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Components;
using Boost.App.Stocktake.Data;
using Boost.App.Stocktake.Screens.Counting;
using Boost.App.Stocktake.Screens.Resolution;
using Boost.App.Stocktake.Screens.Setup;
using Boost.App.Stocktake.Shell;
using Boost.App.UI.Controls;

namespace Boost.Tests.Stocktake;

/// <summary>
/// Each test builds its own fakes and view models, so no state is shared between tests.
/// </summary>
public class StocktakeScreensTests
{
    [Fact]
    public void StageRail_AdminCountAndSummary()
    {
        // With location enforcement on, the rail has four stages, and a lowercase "reviewing"
        // status marks the first stage done and the second current.
        Assert.Equal([StageState.Done, StageState.Current, StageState.Future, StageState.Future],
            StageRailState.From("reviewing", locationEnforcement: true).Select(s => s.State));
        // An aborted session at "Completed" adds a fifth stage carrying the aborted-completed
        // label, and that stage is the current one.
        var aborted = StageRailState.From("Completed", locationEnforcement: false, aborted: true);
        Assert.Equal((5, StageRailState.AbortedCompletedLabel, StageState.Current), (aborted.Count, aborted[^1].Label, aborted[^1].State));
        // A null status leaves every stage in the future.
        Assert.All(StageRailState.From(null, false), s => Assert.Equal(StageState.Future, s.State));

        // The Items view shows Admin Count through the view model's stage-open flag and the
        // converter's item check (neither loads here without WPF).
        Assert.True(AdminCountEligibility.IsStageOpen(locationEnforcement: false, "Reviewing"));
        // The same Reviewing stage is closed to Admin Count once location enforcement is on.
        Assert.False(AdminCountEligibility.IsStageOpen(locationEnforcement: true, "Reviewing"));
        // Item eligibility is decided from the item status, with "Variance" eligible and "counted"
        // not.
        Assert.True(AdminCountEligibility.IsItemEligible("Variance"));
        Assert.False(AdminCountEligibility.IsItemEligible("counted"));

        // With enforcement and assignment on, the builder adds a location line and a separate
        // assignment line after the opening sentence.
        var lines = SetupSummaryBuilder.Build(new SetupSummaryInput
        {
            SessionName = "March", IncludedItemCount = 1, StoresAreSeparatePremises = true, SelectedStoreCount = 2, LocationEnforcement = true,
            SelectedLocationCount = 3, AssignLocations = true,
        });
        // A count of 1 gives the singular "item", and 2 stores give the plural "stores".
        Assert.Equal("March will count 1 item across 2 stores.", lines[0]);
        // The second line leads with the selected location count when counting is by location.
        Assert.StartsWith("Counting is by location across 3 ZENLAVO locations", lines[1]);
        Assert.Contains("Locations will be assigned to specific counters.", lines);
    }

    [Fact]
    public void ScopeAndRules_ValidateNamesFiltersAndOptions()
    {
        // Loads one product type and one store, with stores treated as separate premises so that a
        // store must be chosen.
        var scope = new ScopeStepViewModel();
        scope.Load(new StocktakeFilterOptions
        {
            ProductCodes = [new SelectableFilterItem { Value = "05", DisplayText = "Tiles" }],
            Stores = [new SelectableFilterItem { Value = "1", DisplayText = "Main" }],
        }, storesAreSeparatePremises: true);
        // A name of only whitespace is treated as missing.
        scope.SessionName = " ";
        // Clearing every selection lets the name check and the filter check fail in the same
        // Validate call.
        foreach (var item in scope.ProductCodes.Concat(scope.Stores)) item.IsSelected = false;
        Assert.False(scope.Validate());
        // The filter message reports only the first failing filter, product types, before stores.
        Assert.Equal(("Give this stocktake a name before continuing.", "Select at least one product type to count."), (scope.ValidationMessage, scope.FiltersValidationMessage));
        scope.SessionName = "March";
        scope.ProductCodes[0].IsSelected = true;
        // With a product type now selected, the same message moves on to the store check.
        Assert.False(scope.Validate());
        Assert.Equal("Select at least one store to count.", scope.FiltersValidationMessage);

        var rules = new RulesStepViewModel();
        // One master location exists, but the selected location count passed to Validate is zero.
        rules.SetMasterLocations(["A1"]);
        rules.LocationEnforcement = true;
        Assert.False(rules.Validate(["A1"], hasLocationsFilter: false, hasProductTypesFilter: false, selectedLocationCount: 0));
        Assert.Equal("Select at least one location to count when using Count by Location.", rules.LocationsValidationMessage);
        // After this failed validation, the built options carry no scope locations.
        Assert.Null(rules.BuildOptions().ScopeLocations);
    }

    /// <summary>
    /// Busy drives CanInterruptForBackgroundTransition, so a test can make the current screen
    /// refuse background navigation; every Show method only appends the screen name to Shown.
    /// </summary>
    private sealed class Navigator : IStocktakeNavigator
    {
        public bool Busy { get; set; }
        public List<string> Shown { get; } = new();
        public bool CanInterruptForBackgroundTransition => !Busy;
        /// <summary>
        /// The navigator never holds a pending transition itself, and its navigation completes at
        /// once.
        /// </summary>
        public bool HasPendingBackgroundTransition => false;
        public Task NavigationCompletion => Task.CompletedTask;
        public void ShowHome() => Shown.Add("Home");
        public void ShowSetup(CloudStocktakeSession? draftOrTemplate, bool copy) => Shown.Add("Setup");
        public void ShowCounting() => Shown.Add("Counting");
        public void ShowResolution(bool reviewJustCompleted = false) => Shown.Add("Resolution");
        public void ShowCompleted(Boost.App.Stocktake.Services.CompletionPipelineResult result, CloudStocktakeSession session) => Shown.Add("Completed");
        public void ShowSettings() => Shown.Add("Settings");
    }

    [Fact]
    public async Task Setup_OffersRetryWhenTheReadinessCheckFails()
    {
        var (service, fake) = Fake<IStocktakeService>.Create();
        // The readiness check faults, as it would with the database unreachable.
        fake.On(nameof(IStocktakeService.GetStartReadinessAsync), _ => Task.FromException<StocktakeStartReadiness>(new InvalidOperationException("database offline")));
        // The two null arguments and the no-op callback are dependencies this load path does not
        // reach.
        var setup = new SetupScreenViewModel(service, null, null, new Navigator(), _ => Task.CompletedTask);

        await setup.LoadAsync(null, false);

        // A failed readiness check blocks the screen and offers a retry rather than letting the
        // exception escape from LoadAsync.
        Assert.Equal((true, true), (setup.IsBlocked, setup.CanRetry));
        Assert.StartsWith("Couldn't read the local stocktake configuration.", setup.BlockedMessage);
    }

    /// <summary>
    /// Builds one preview row as a column-to-value map: the roll item number is "R" plus the
    /// sequence, and the store is given both as a name and as the numeric code 3.
    /// </summary>
    private static Dictionary<string, object?> PreviewRow(string code, int seq) => new()
    {
        ["Prod_Code"] = code, ["SeqNum"] = seq, ["Location"] = "A1", ["Roll_Item_Num"] = "R" + seq, ["Store"] = "Main", ["StoreCode"] = 3,
    };

    [Fact]
    public async Task StartStep_UploadsRecordsSkippedItemsAndOpensTheSession()
    {
        var (service, fake) = Fake<IStocktakeService>.Create();
        List<SkippedItemDto>? skipped = null;
        // Each StartCommand run takes the next result, so the first attempt is rejected for two
        // items with no location and the second succeeds.
        var uploads = new Queue<StocktakeUploadResult>(
        [
            StocktakeUploadResult.Rejected("refused", new LocationEnforcementFailure { ItemsWithNoLocation = 2 }),
            StocktakeUploadResult.Ok(),
        ]);
        // The second argument of RecordSkippedItemsAsync is the skipped list, captured so the test
        // can inspect it.
        fake.On(nameof(IStocktakeService.UploadStocktakeItemsAsync), _ => uploads.Dequeue())
            .On(nameof(IStocktakeService.RecordSkippedItemsAsync), args => { skipped = (List<SkippedItemDto>)args[1]!; return true; })
            .On(nameof(IStocktakeService.GetUncostedInventoryPreviewAsync), _ => new List<object> { PreviewRow("05", 9) })
            .On(nameof(IStocktakeService.GetFilteredInventoryPreviewAsync), _ => new List<object> { PreviewRow("05", 1), PreviewRow("05", 2) });
        // Only the Uncosted and Review cards are run, so the two null dependencies are not
        // reached.
        var checks = new DataChecksStepViewModel(service, null!, null!);
        await checks.Uncosted.RunAsync(null);
        await checks.Review.RunAsync(null);

        var start = new StartStepViewModel(service);
        var uploaded = 0;
        CloudStocktakeSession? opened = null;
        start.UploadSucceeded += () => uploaded++;
        start.StartCompleted += session => { opened = session; return Task.CompletedTask; };
        var draft = new CloudStocktakeSession { SessionId = "s1", Name = "March" };
        // Prepare hands the start step the draft, options, summary input and the settled data
        // checks, and this must happen before StartCommand runs.
        start.Prepare(draft, new StocktakeSessionOptions(), new SetupSummaryInput { SessionName = "March", IncludedItemCount = 2 }, checks);

        // The rejected upload offers a route to the invalid locations and raises neither
        // UploadSucceeded nor StartCompleted.
        await start.StartCommand.ExecuteAsync(null);
        Assert.True(start.CanGoToInvalidLocations);
        Assert.StartsWith("This stocktake uses Count by Location", start.ErrorText);
        Assert.Equal((0, (CloudStocktakeSession?)null), (uploaded, opened));

        // The retry uploads successfully, raises UploadSucceeded once and hands the same draft
        // session to StartCompleted.
        await start.StartCommand.ExecuteAsync(null);
        Assert.Equal((1, "s1"), (uploaded, opened!.SessionId));
        // A skipped item names its store by code, as the master list does.
        Assert.Equal(("R9", "No cost", "3"), (Assert.Single(skipped!).RollItemNum, skipped![0].SkipReason, skipped[0].Store));
        // Skipped items are recorded once, after the successful upload and not after the rejected
        // one.
        Assert.Equal(["UploadStocktakeItemsAsync", "UploadStocktakeItemsAsync", "RecordSkippedItemsAsync"],
            fake.Calls.Where(c => c is "UploadStocktakeItemsAsync" or "RecordSkippedItemsAsync"));
    }

    /// <summary>
    /// Builds a row for a variance type and default resolution, and attaches a resolution config
    /// only when an adjustment is given.
    /// </summary>
    private static ResolutionRowViewModel Row(string variance, string selected, AdjustmentConfig? adjustment = null) =>
        new(new ResolutionData
        {
            Id = "r", ItemId = "i", VarianceType = variance, DefaultResolution = selected,
            ResolutionConfig = adjustment is null ? null : new ResolutionConfig { Adjustment = adjustment },
        });

    [Fact]
    public void ResolutionRows_OptionsAndReadiness()
    {
        // A NOT-FOUND row offers write-off and miscellaneous adjustment, while a MOVE-DEST row
        // offers only handled-on-primary.
        Assert.Equal([ResolutionData.ResWriteOff, ResolutionData.ResMiscAdjust], Row("NOT-FOUND", ResolutionData.ResWriteOff).AvailableResolutions.Select(o => o.Value));
        Assert.Equal([ResolutionData.ResHandledOnPrimary], Row("MOVE-DEST", ResolutionData.ResHandledOnPrimary).AvailableResolutions.Select(o => o.Value));

        // A quantity adjustment is not ready until its adjustment config holds an amount, such as
        // 2.
        Assert.False(Row("QTY", ResolutionData.ResQtyAdjustment).IsReady);
        Assert.True(Row("QTY", ResolutionData.ResQtyAdjustment, new AdjustmentConfig { Amount = 2m }).IsReady);
        // A found roll whose count recorded neither roll nor cut is received as a roll.
        Assert.True(new Boost.App.Stocktake.Dialogs.ReceiveFormViewModel(new ResolutionData { Id = "r", ItemId = "i" }, new ZenlavoProductRecord { ProductType = "Roll" }, null).RollCutIsRoll);
        // A miscellaneous adjustment on a QTY row needs manual review, so the row is not ready and
        // its status label asks for review.
        var manual = Row("QTY", ResolutionData.ResMiscAdjust);
        Assert.Equal((true, false, "NOT READY - Review"), (manual.NeedsManualReview, manual.IsReady, manual.StatusLabel));
        // The alias "other-adj" normalises to the miscellaneous adjustment value.
        Assert.Equal(ResolutionData.ResMiscAdjust, ResolutionRowViewModel.NormalizeResolution("other-adj"));
        // A default in another letter case still needs its data block or its review.
        var writeOff = Row("NOT-FOUND", "write-off");
        // The lowercase "write-off" default still counts as configurable, yet the row stays not
        // ready without its data block.
        Assert.Equal((false, true), (writeOff.IsReady, writeOff.IsConfigurable));
        // A "manual" default also sends the row to manual review.
        Assert.True(Row("QTY", "manual").NeedsManualReview);
    }

    [Fact]
    public async Task Coordinator_RoutesStatusChanges_AndDefersThemWhileTheScreenIsBusy()
    {
        var (service, _) = Fake<IStocktakeService>.Create();
        var (polling, pollingFake) = Fake<IStocktakePollingClient>.Create();
        var (cloud, _) = Fake<IStocktakeCloudApiClient>.Create();
        // A busy navigator refuses to be interrupted, so status changes must wait.
        var navigator = new Navigator { Busy = true };
        // The coordinator is disposed at the end of the test, and the null argument is a
        // dependency these transitions do not reach.
        using var coordinator = new SessionCoordinator(service, cloud, polling, null!, navigator);
        coordinator.CurrentSession = new CloudStocktakeSession { SessionId = "s1", Status = "Reviewing" };

        // The change to Resolving is held as pending instead of navigating while the screen is
        // busy.
        await coordinator.HandleSessionStatusChangedAsync("Resolving");
        Assert.True(coordinator.HasPendingBackgroundTransition);
        Assert.Empty(navigator.Shown);

        navigator.Busy = false;
        // Once the screen is free, replaying the held change shows Resolution and clears the
        // pending flag.
        await coordinator.ReplayPendingBackgroundTransitionAsync();
        Assert.Equal(["Resolution"], navigator.Shown);
        Assert.False(coordinator.HasPendingBackgroundTransition);

        // A Cancelled status navigates home even from Resolution, drops the current session and
        // stops polling.
        await coordinator.HandleSessionStatusChangedAsync("Cancelled");
        Assert.Equal(["Resolution", "Home"], navigator.Shown);
        Assert.Null(coordinator.CurrentSession);
        Assert.Contains("StopPollingAsync", pollingFake.Calls);
    }

    [Fact]
    public void ItemsFilter_FocusChipsStatusesAndSearch()
    {
        // Builds a row whose roll item number is "R" plus its id, with every row on the same
        // product code and location.
        static StocktakeItemRow Item(string id, string? variance, string status) =>
            new() { ItemId = id, ItemCode = id, ProdCode = "05", RollItemNum = "R" + id, Location = "A1", VarianceType = variance, Status = status };
        StocktakeItemRow[] rows = [Item("1", "SHORT", "variance"), Item("2", null, "counted"), Item("3", null, "pending")];
        // The Variances chip keeps only rows that have a variance type.
        var filter = new ItemsFilterState { Chip = ItemsChipFilter.Variances };
        Assert.Equal(["1"], rows.Where(filter.Matches).Select(r => r.ItemId));

        filter.Chip = ItemsChipFilter.All;
        // The status filter takes values mapped from API status strings, here matching only the
        // counted row.
        filter.StatusFilter.Add(CountStatusMapper.FromApiString("counted"));
        Assert.Equal(["2"], rows.Where(filter.Matches).Select(r => r.ItemId));

        filter.StatusFilter.Clear();
        // The lowercase search "r3" matches roll item number "R3", so the search ignores letter
        // case.
        filter.SearchText = "r3";
        Assert.Equal(["3"], rows.Where(filter.Matches).Select(r => r.ItemId));

        // Focusing on ids 1 and 2 wins over the search text "r3", which is still set, and the
        // focused rows show in their original order.
        filter.Focus(["1", "2"]);
        Assert.Equal(["1", "2"], rows.Where(filter.Matches).Select(r => r.ItemId));
    }

    [Fact]
    public void Completed_ProgressMarksEarlierStagesDone()
    {
        var (dialogs, _) = Fake<IStocktakeDialogs>.Create();
        // The screen takes the session, the test Navigator and the faked dialogs; the null
        // argument and the two lambdas stand in for dependencies this test leaves unused.
        var completed = new Boost.App.Stocktake.Screens.Completed.CompletedScreenViewModel(
            new CloudStocktakeSession { SessionId = "s1" }, null!, new Navigator(), _ => null, _ => { }, dialogs);
        // Before any progress arrives, every pipeline stage is pending.
        Assert.All(completed.Stages, s => Assert.Equal(Boost.App.Stocktake.Screens.Completed.PipelineStageState.Pending, s.State));

        // A "generate" progress report marks the two earlier stages done, sets the third running
        // and leaves the fourth pending.
        completed.ApplyProgress(new Boost.App.Stocktake.Services.CompletionPipelineProgress { Stage = "generate", Detail = "Inventory workbook" });
        Assert.Equal(["Done", "Done", "Running", "Pending"], completed.Stages.Select(s => s.State.ToString()));
        // The progress detail lands on the running stage.
        Assert.Equal("Inventory workbook", completed.Stages[2].Detail);

        var aborted = new Boost.App.Stocktake.Screens.Completed.CompletedScreenViewModel(
            new CloudStocktakeSession { SessionId = "s2", AbortedAt = DateTime.UtcNow }, null!, new Navigator(), _ => null, _ => { }, dialogs);
        // An aborted session marks the first two stages skipped from the start.
        Assert.Equal(["Skipped", "Skipped", "Pending", "Pending"], aborted.Stages.Select(s => s.State.ToString()));
    }

    [Fact]
    public async Task Setup_CreatesTheDraft_UpdatesIt_AndReplacesItOnARename()
    {
        var (service, fake) = Fake<IStocktakeService>.Create();
        // Each CreateSessionAsync call takes the next id, so the first draft is s1 and the second
        // is s2.
        var created = new Queue<string>(["s1", "s2"]);
        var cancelled = new List<string>();
        // Readiness, master locations, org settings and one preselected product type let LoadAsync
        // finish without blocking.
        fake.On(nameof(IStocktakeService.GetStartReadinessAsync), _ => new StocktakeStartReadiness { ServiceCodeConfigured = true })
            .On(nameof(IStocktakeService.GetAllMasterLocationsAsync), _ => new List<StocktakeMasterLocations>())
            .On(nameof(IStocktakeService.GetOrgSettingsAsync), _ => new StocktakeOrgSettingsData())
            .On(nameof(IStocktakeService.GetAvailableFilterOptionsAsync), _ => new StocktakeFilterOptions
            {
                ProductCodes = [new SelectableFilterItem { Value = "05", DisplayText = "Tiles", IsSelected = true }],
            })
            .On(nameof(IStocktakeService.CreateSessionAsync), args =>
                new CloudStocktakeSession { SessionId = created.Dequeue(), Name = ((StocktakeSessionRequest)args[0]!).Name })
            .On(nameof(IStocktakeService.UpdateSessionConfigAsync), args => new CloudStocktakeSession { SessionId = (string)args[0]!, Name = "March" })
            .On(nameof(IStocktakeService.CancelDraftSessionAsync), args => { cancelled.Add((string)args[0]!); return true; });
        // The two null arguments and the no-op callback are dependencies this path does not reach.
        var setup = new SetupScreenViewModel(service, null, null, new Navigator(), _ => Task.CompletedTask);
        await setup.LoadAsync(null, false);
        Assert.False(setup.IsBlocked, setup.BlockedMessage);

        setup.Scope.SessionName = "March";
        // The first Next creates draft s1, and going back and pressing Next again with the same
        // name updates s1.
        await setup.NextCommand.ExecuteAsync(null);
        setup.BackCommand.Execute(null);
        await setup.NextCommand.ExecuteAsync(null);
        setup.BackCommand.Execute(null);
        // After a rename, the next Next creates a new draft, s2, and then cancels the old s1, as
        // the asserted call order shows.
        setup.Scope.SessionName = "April";
        await setup.NextCommand.ExecuteAsync(null);

        Assert.Equal(["CreateSessionAsync", "UpdateSessionConfigAsync", "CreateSessionAsync", "CancelDraftSessionAsync"],
            fake.Calls.Where(c => c is "CreateSessionAsync" or "UpdateSessionConfigAsync" or "CancelDraftSessionAsync"));
        Assert.Equal(["s1"], cancelled);
        // No save error is left behind after the replacement.
        Assert.Null(setup.SaveError);

        // Once the stocktake has started, a rename on the way back saves nothing.
        fake.On(nameof(IStocktakeService.UploadStocktakeItemsAsync), _ => StocktakeUploadResult.Ok())
            .On(nameof(IStocktakeService.RecordSkippedItemsAsync), _ => true);
        // Prepares the start step with the replacement draft s2 and the setup's own data checks,
        // then starts it.
        setup.Start.Prepare(new CloudStocktakeSession { SessionId = "s2", Name = "April" }, new StocktakeSessionOptions(), new SetupSummaryInput { SessionName = "April" }, setup.DataChecks);
        await setup.Start.StartCommand.ExecuteAsync(null);
        setup.BackCommand.Execute(null);
        setup.Scope.SessionName = "May";
        // After the start, the rename to May neither cancels a draft nor creates one, so the
        // create count stays at 2.
        await setup.NextCommand.ExecuteAsync(null);
        Assert.Equal(["s1"], cancelled);
        Assert.Equal(2, fake.Calls.Count(c => c == "CreateSessionAsync"));
    }

    [Fact]
    public async Task SessionHeader_CancelsNothingWhenTheSessionIsReplacedDuringTheConfirmation()
    {
        var (service, fake) = Fake<IStocktakeService>.Create();
        var (polling, _) = Fake<IStocktakePollingClient>.Create();
        var (cloud, _) = Fake<IStocktakeCloudApiClient>.Create();
        using var coordinator = new SessionCoordinator(service, cloud, polling, null!, new Navigator());
        coordinator.CurrentSession = new CloudStocktakeSession { SessionId = "s1", Name = "March", Status = "active" };
        var (dialogs, dialogsFake) = Fake<IStocktakeDialogs>.Create();
        // While the confirmation is open, the coordinator's session is replaced by s2 and the user
        // then confirms.
        dialogsFake.On(nameof(IStocktakeDialogs.ConfirmCancelStocktake), _ =>
        {
            coordinator.CurrentSession = new CloudStocktakeSession { SessionId = "s2", Name = "April", Status = "active" };
            return true;
        });
        var header = new SessionHeaderViewModel(coordinator, new Navigator(), service, dialogs);

        await header.CancelStocktakeCommand.ExecuteAsync(null);

        // Because the session changed during the confirmation, no cancel call is sent for either
        // session.
        Assert.DoesNotContain(nameof(IStocktakeService.CancelSessionAsync), fake.Calls);
    }

    /// <summary>
    /// Reports a fixed UTC time, so the session card's time-based attachment state can be checked
    /// deterministically.
    /// </summary>
    private sealed class FixedClock(DateTime utc) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => new(utc, TimeSpan.Zero);
    }

    [Fact]
    public void SessionCard_ProgressAndAttachmentPosting()
    {
        // The empty dictionary gives the card no lookup entries.
        var counting = new Boost.App.Stocktake.Screens.Home.SessionCardViewModel(
            new CloudStocktakeSession { Status = "active", TotalItems = 8, CountedItems = 3 }, new Dictionary<int, string>());
        // Progress for 3 of 8 items is 37.5 percent, shown as 37, so the percentage drops its
        // fraction.
        Assert.Equal(("Counting", true, 37, "3 of 8 items counted"), (counting.StatusChipText, counting.HasProgress, counting.ProgressPercent, counting.ProgressText));

        var completedAt = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        var session = new CloudStocktakeSession
        {
            Status = "Completed", CompletedAt = completedAt,
            ZenlavoAttachments = new ZenlavoAttachmentSummary { Planned = true, Total = 4, Posted = 1, Failed = 1 },
        };
        // One hour after completion, the posted and failed attachments together make 2 of 4, a
        // progress value of 0.5, and no failure is reported while posting continues.
        var posting = new Boost.App.Stocktake.Screens.Home.SessionCardViewModel(session, new Dictionary<int, string>(), new FixedClock(completedAt.AddHours(1)));
        Assert.Equal((true, "Posting attachments to ZENLAVO - 2 of 4", 0.5, false), (posting.IsPostingAttachments, posting.AttachmentProgressText, posting.AttachmentProgressValue, posting.HasAttachmentFailures));

        // Two days after completion, the same summary is no longer treated as posting, and the
        // single failure is reported.
        var later = new Boost.App.Stocktake.Screens.Home.SessionCardViewModel(session, new Dictionary<int, string>(), new FixedClock(completedAt.AddDays(2)));
        Assert.Equal((false, true, "1 attachment failed"), (later.IsPostingAttachments, later.HasAttachmentFailures, later.AttachmentFailedText));
    }

    [Fact]
    public async Task DataChecks_ContinueOnceEveryCardIsSettled_AndCountWhatIsLeftOut()
    {
        var (service, fake) = Fake<IStocktakeService>.Create();
        // The uncosted preview returns row 9, and the filtered preview returns rows 1, 2 and 9.
        fake.On(nameof(IStocktakeService.GetUncostedInventoryPreviewAsync), _ => new List<object> { PreviewRow("05", 9) })
            .On(nameof(IStocktakeService.GetFilteredInventoryPreviewAsync), _ => new List<object> { PreviewRow("05", 1), PreviewRow("05", 2), PreviewRow("05", 9) });
        var checks = new DataChecksStepViewModel(service, null!, null!);

        // With enforcement off, the invalid-locations card does not apply, and unaccepted cards
        // stop the step from continuing.
        await checks.RunAsync(new StocktakeFilterCriteria(), enforcementOn: false);
        Assert.False(checks.InvalidLocations.Applicable);
        Assert.False(checks.CanContinue);

        // Accepting the Uncosted card and the Review card, after excluding the first review row,
        // settles every applicable card.
        checks.Uncosted.AcceptCommand.Execute(null);
        checks.Review.AllRows[0].IsExcluded = true;
        checks.Review.AcceptCommand.Execute(null);
        Assert.True(checks.CanContinue);
        // The uncosted item and the excluded review row bring the excluded total to 2, which the
        // summary repeats.
        Assert.Equal(2, checks.TotalExcludedCount);
        Assert.Equal("Will be excluded: 2 items", checks.ExcludedSummary);
    }
}
