/*
 * Tests two services. InstallationBindingService works over an in-memory BoostOptions table.
 * NavigationService sits on an AuthenticationService whose HTTP requests a FakeHttpHandler
 * answers, so login, entitlements and session checks need no server.
 */
using System.Net;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.Installer.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Boost.Tests.App;

public class BindingAndNavigationTests
{
    /// <summary>The BoostOptions table in memory, reached through the interface the application registers.</summary>
    private sealed class OptionsDb(string name) : DbContext(new DbContextOptionsBuilder().UseInMemoryDatabase(name).Options), IBoostDbContext
    {
        public DbSet<BoostOption>? BoostOptions { get; set; }

        /// <summary>
        /// The in-memory model needs a key, and BoostOption gets SeqNum.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<BoostOption>().HasKey(o => o.SeqNum);
    }

    [Fact]
    public async Task Binding_UnboundBoundTamperedAndOtherOrganisation()
    {
        using var shared = new SharedRoot();
        // The binding services below take only a database, so this test relies on them finding the
        // installer key written into the shared root.
        InstallerEncryption.GenerateAndSaveKey(shared.Path, new InstallLogger());
        // Every OptionsDb made with this fresh name shares one in-memory store. That is how the
        // reopened service sees the rows ProvisionAsync wrote, while other tests stay apart.
        var name = Guid.NewGuid().ToString();

        var binding = new InstallationBindingService(new OptionsDb(name));
        // An unbound install validates as true yet is not provisioned.
        Assert.True(await binding.ValidateBindingAsync());
        Assert.False(binding.IsProvisioned);

        await binding.ProvisionAsync(9, "Acme");
        var reopened = new InstallationBindingService(new OptionsDb(name));
        Assert.True(await reopened.ValidateBindingAsync());
        Assert.Equal((9L, "Acme"), (reopened.BoundOrgId, reopened.BoundOrgName));
        Assert.True(reopened.IsOrgMatch(9));
        Assert.False(reopened.IsOrgMatch(10));
        // Once bound, provisioning for another organisation must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reopened.ProvisionAsync(10, "Other"));

        using (var db = new OptionsDb(name))
        {
            // Only the stored org id is edited, bypassing the service. Validation must then fail
            // and leave the install unprovisioned.
            db.BoostOptions!.Single(o => o.Parameter == "BindingOrgId").Value = "10";
            await db.SaveChangesAsync();
        }
        var tampered = new InstallationBindingService(new OptionsDb(name));
        Assert.False(await tampered.ValidateBindingAsync());
        Assert.False(tampered.IsProvisioned);
    }

    /// <summary>
    /// The fake server answers any body containing "login" with 200, a token and the given
    /// features. Every other request gets sessionStatus and a success flag taken from sessionValid.
    /// The $$$ string interpolates with triple braces, so features "\"A\",\"B\"" becomes
    /// "features":["A","B"].
    /// </summary>
    private static async Task<(NavigationService Navigation, AuthenticationService Auth, FakeHttpHandler Api)> SignedIn(string features, bool sessionValid = true, HttpStatusCode sessionStatus = HttpStatusCode.OK)
    {
        using var temp = new TempDir();
        var api = new FakeHttpHandler((request, body) => new HttpResponseMessage(body!.Contains("\"login\"") ? HttpStatusCode.OK : sessionStatus)
        {
            Content = new StringContent(body!.Contains("\"login\"")
                ? $$$"""{"success":true,"token":"t","sessionId":1,"features":[{{{features}}}],"user":{"id":1},"organization":{"id":2}}"""
                : $$$"""{"success":{{{(sessionValid ? "true" : "false")}}}}"""),
        });
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AuthSettings:ApiBaseUrl"] = "http://localhost/api" }).Build();
        var auth = new AuthenticationService(new HttpClient(api), configuration, Path.Combine(temp.Path, "s.json"));
        var navigation = new NavigationService(new UserSettingsManager(), new AccessControlService(auth), auth);
        await auth.LoginAsync("a@example.com", "pw");
        return (navigation, auth, api);
    }

    /// <summary>
    /// Flattens the tree depth-first, each item ahead of its children.
    /// </summary>
    private static IEnumerable<NavigationItem> All(IEnumerable<NavigationItem> items) => items.SelectMany(i => All(i.Children).Prepend(i));

    [Fact]
    public async Task Navigation_HasEveryTargetTheMainWindowShows_GatedByTheEntitlements()
    {
        var (navigation, _, _) = await SignedIn("\"BOOST.STOCKTAKE.ADMIN\",\"BOOST.REPORTS.QC\"");
        // ToDictionary throws on a repeated target, so the test also proves each target appears
        // only once.
        var items = All(navigation.NavigationStructure).Where(i => i.TargetContent != null).ToDictionary(i => i.TargetContent);

        string[] targets = ["RescheduledJobs", "GPcomparison", "QuoteConversion", "SuppliersReport", "HRdeductions", "EnterpriseManager",
            "MarginReview", "MonthEndInventoryBalance", "Stocktake", "AdjustmentsReport", "CwFpPurchases", "CwFpPurchasesPriv", "UpdateCosts",
            "InventoryMaintenance", "AutoAp", "Samples", "EomReports", "Documentation", "AiAssistant",
            "ResetDataGrids", "RegionalSettings", "ChangePassword", "Logout"];
        // The set of targets must match exactly; order is ignored.
        Assert.Equal(targets.Order(), items.Keys.Order());
        Assert.All(new[] { "ResetDataGrids", "RegionalSettings", "ChangePassword", "Logout" },
            t => Assert.Equal(("Administration", NavigationItemType.Action), (items[t].Parent.Name, items[t].Type)));

        // Only the stocktake-admin and QC-report entitlements are granted here. Items outside
        // them, such as GPcomparison, must be disabled with a reason, and so must the Tools group.
        Assert.True(items["Stocktake"].IsEnabled);
        Assert.True(items["QuoteConversion"].IsEnabled);
        Assert.False(items["GPcomparison"].IsEnabled);
        Assert.NotNull(items["GPcomparison"].DisabledReason);
        Assert.True(items["Documentation"].IsEnabled);
        Assert.False(navigation.NavigationStructure.Single(i => i.Name == "Tools").IsEnabled);
        Assert.True(navigation.NavigationStructure.Single(i => i.Name == "Reports").IsEnabled);
    }

    [Fact]
    public async Task Navigation_ChecksTheSessionAndTheMainWindowBeforeMoving()
    {
        var (navigation, _, _) = await SignedIn("\"BOOST.STOCKTAKE.ADMIN\"");
        var stocktake = All(navigation.NavigationStructure).Single(i => i.TargetContent == "Stocktake");
        var moves = new List<NavigationItem?>();
        navigation.OnNavigationChanged += (_, e) => moves.Add(e.NavigationItem);

        // A main window that refuses the move stops navigation before any event is raised.
        navigation.CanNavigateTo = _ => false;
        await navigation.NavigateToAsync(stocktake);
        Assert.Empty(moves);

        navigation.CanNavigateTo = _ => true;
        await navigation.NavigateToAsync(stocktake);
        Assert.Equal(("BOOST.STOCKTAKE.ADMIN", true), (navigation.CurrentFeatureCode, stocktake.IsSelected));
        // Going home raises the event with a null item and clears the current feature code.
        navigation.NavigateHome();
        Assert.Equal([stocktake, null], moves);
        Assert.Null(navigation.CurrentFeatureCode);

        // Pinning toggles: the first call adds the item, and the second removes it.
        navigation.TogglePin(stocktake);
        Assert.Equal([stocktake], navigation.PinnedItems);
        navigation.TogglePin(stocktake);
        Assert.Empty(navigation.PinnedItems);

        // A session the server has ended is reported once; the caller's logout clears it.
        var (ended, endedAuth, _) = await SignedIn("\"BOOST.STOCKTAKE.ADMIN\"", sessionValid: false);
        SessionValidationResult? failed = null, terminated = null;
        ended.SessionValidationFailed += (_, r) => failed = r;
        endedAuth.SessionTerminated += (_, r) => terminated = r;
        await ended.NavigateToAsync(All(ended.NavigationStructure).Single(i => i.TargetContent == "Stocktake"));
        Assert.Equal((SessionValidationStatus.SessionTerminated, false), (failed!.Status, failed.IsValid));
        // The navigation event carries the failure, but AuthenticationService raises no
        // SessionTerminated of its own and stays signed in.
        Assert.Null(terminated);
        Assert.True(endedAuth.IsAuthenticated);

        // A server fault is no answer about the session.
        var (unreachable, unreachableAuth, _) = await SignedIn("\"BOOST.STOCKTAKE.ADMIN\"", sessionStatus: HttpStatusCode.ServiceUnavailable);
        // A 503 reply maps to NetworkUnavailable and leaves the user signed in.
        Assert.Equal(SessionValidationStatus.NetworkUnavailable, (await unreachableAuth.ValidateSessionAsync()).Status);
        Assert.True(unreachableAuth.IsAuthenticated);
    }
}
