/*
 * Pins down the behaviour under Boost's windows by calling each helper directly and checking its
 * result. The helpers cover portal web messages, the auth seeding script, month entry, deployment
 * naming, the feedback feature list, the deploy log and HTML clipboard repair. Two tests use
 * disposable folders that are removed at the end of the test. One is TempDir; the other is
 * SharedRoot, which holds the AppSettings.json that DeploymentIdentity.Initialize reads.
 */
using System.Text.Json;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;
using Boost.App.UI.Components;
using Boost.App.UI.Windows;

namespace Boost.Tests.UI;

/// <summary>The logic under Boost's windows; WPF itself does not run here.</summary>
public class UiLogicTests
{
    [Fact]
    public void PortalWebMessages_AcceptOnlyTheOriginAndWellFormedFeatureOpens()
    {
        // Origin matching ignores case, path and query; only scheme and host have to agree.
        Assert.True(PortalWebMessages.IsFromOrigin("HTTPS://Portal.example/embed/chat?x=1", "https://portal.example"));
        // A host that merely begins with the expected origin must still fail, so a prefix test
        // would not pass here.
        Assert.False(PortalWebMessages.IsFromOrigin("https://portal.example.evil/", "https://portal.example"));
        Assert.False(PortalWebMessages.IsFromOrigin("/relative", "https://portal.example"));

        // A null subFeatureCode is accepted and comes back as a null sub-feature.
        Assert.True(PortalWebMessages.TryParseFeatureOpen("""{"type":"feature_open","featureCode":"BOOST.AI","subFeatureCode":null}""", out var feature, out var sub));
        Assert.Equal(("BOOST.AI", (string?)null), (feature, sub));
        Assert.True(PortalWebMessages.TryParseFeatureOpen("""{"type":"feature_open","featureCode":"BOOST.AI","subFeatureCode":"BOOST.AI.CHAT"}""", out _, out sub));
        Assert.Equal("BOOST.AI.CHAT", sub);

        // Lowercase codes, codes with spaces and a type in the wrong case are each refused, so
        // matching is exact and case-sensitive.
        Assert.False(PortalWebMessages.TryParseFeatureOpen("""{"type":"feature_open","featureCode":"boost.ai"}""", out _, out _));
        Assert.False(PortalWebMessages.TryParseFeatureOpen("""{"type":"feature_open","featureCode":"BOOST.AI","subFeatureCode":"x y"}""", out _, out _));
        Assert.False(PortalWebMessages.TryParseFeatureOpen("""{"type":"Feature_Open","featureCode":"BOOST.AI"}""", out _, out _));
        // The auth-expired message is a different message type and must not read as a feature
        // open.
        Assert.False(PortalWebMessages.TryParseFeatureOpen(PortalWebMessages.AuthExpired, out _, out _));
        // The extra property nests 100 arrays deep, and the test expects such a message to be
        // refused even though its other fields are valid.
        var deep = "{\"type\":\"feature_open\",\"featureCode\":\"BOOST.AI\",\"x\":" + new string('[', 100) + new string(']', 100) + "}";
        Assert.False(PortalWebMessages.TryParseFeatureOpen(deep, out _, out _));
    }

    [Fact]
    public void AuthInjectionScript_EscapesEveryValue_AndGuardsTheOrigin()
    {
        // The name mixes an apostrophe, double quotes, a closing script tag and a newline, so each
        // kind of escaping gets exercised.
        var user = new UserInfo { Id = 7, FullName = "O'Brien \"</script>\"\n", Email = "a@example.com" };
        // The final argument is the session id, which the script stores as a string.
        var script = AuthInjectionScript.Seed("https://portal.example", "tok'en", user, ["BOOST.AI"], [], [], [], [], [], 42);

        Assert.StartsWith("if (location.origin === \"https://portal.example\") {", script);
        Assert.Contains("localStorage.setItem('authToken', \"tok\\u0027en\");", script);
        Assert.Contains("localStorage.setItem('sessionId', \"42\");", script);
        // The offset 16 is the length of "setItem('user', ", so the slice is just the literal
        // passed as the user value.
        var userLiteral = script[(script.IndexOf("setItem('user', ") + 16)..script.IndexOf(");localStorage.setItem('featureEnforcement'")];
        // The user is stored as a JSON string that itself holds JSON, so it is decoded twice.
        var stored = JsonDocument.Parse(JsonSerializer.Deserialize<string>(userLiteral)!).RootElement;
        Assert.Equal(user.FullName, stored.GetProperty("userName").GetString());
        Assert.Equal(["BOOST.AI"], stored.GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        // The newline in the name must stay escaped, which keeps the whole script on one line.
        Assert.DoesNotContain("\n", script);
        // With a null session id, any stored id is removed instead of set.
        Assert.Contains("localStorage.removeItem('sessionId');", AuthInjectionScript.Seed("https://portal.example", "t", user, [], [], [], [], [], [], null));
    }

    [Fact]
    public void MonthYearEntry_ReadsMmyy_AndRefusesFutureAndImpossibleMonths()
    {
        // The latest allowed month is December 2026, so "12/26" is valid and "0127" is in the
        // future.
        var max = new DateOnly(2026, 12, 14);
        Assert.Equal(MonthEntryStatus.Valid, MonthYearRange.Evaluate("0625", max, out var month));
        Assert.Equal(new DateOnly(2025, 6, 1), month);
        // Surrounding spaces and a single-digit month with a slash are accepted.
        Assert.Equal(MonthEntryStatus.Valid, MonthYearRange.Evaluate(" 6/25 ", max, out _));
        Assert.Equal(MonthEntryStatus.Valid, MonthYearRange.Evaluate("12/26", max, out _));
        Assert.Equal(MonthEntryStatus.Future, MonthYearRange.Evaluate("0127", max, out _));
        Assert.Equal(MonthEntryStatus.Invalid, MonthYearRange.Evaluate("1325", max, out _));
        // Four characters outside ASCII are refused even though each one is a digit.
        Assert.Equal(MonthEntryStatus.Invalid, MonthYearRange.Evaluate("\u0660\u0666\u0662\u0665", max, out _));
        Assert.Equal(MonthEntryStatus.Incomplete, MonthYearRange.Evaluate("06/", max, out _));
        Assert.Equal(MonthEntryStatus.Empty, MonthYearRange.Evaluate(null, max, out _));
        // After the month's two digits a slash is inserted, so "062" is shown as "06/2".
        Assert.Equal("06/2", MonthYearRange.FormatEntry("062"));
        // For February 2024, a leap year, the month end is the 29th.
        Assert.Equal(new DateOnly(2024, 2, 29), MonthYearRange.MonthEnd(new DateOnly(2024, 2, 1)));
    }

    [Fact]
    public void DeploymentIdentity_TakesTheInstallersNamingRule()
    {
        using var shared = new SharedRoot();
        var settings = Path.Combine(shared.Path, "AppSettings.json");

        // Padding around the name is trimmed, and success is reported as a null error.
        File.WriteAllText(settings, """{"BoostConfig":{"DeploymentName":" West_2 "}}""");
        Assert.Null(DeploymentIdentity.Initialize());
        Assert.Equal("West_2", DeploymentIdentity.Name);

        // A hyphen breaks the naming rule, and the returned message says so.
        File.WriteAllText(settings, """{"BoostConfig":{"DeploymentName":"West-2"}}""");
        Assert.Contains("letters, digits and underscores", DeploymentIdentity.Initialize());
        File.WriteAllText(settings, """{"BoostConfig":{}}""");
        Assert.Contains("missing", DeploymentIdentity.Initialize());
    }

    [Fact]
    public void FeedbackFeatureCatalog_ListsGeneralThenEachGatedMenuItem()
    {
        var reports = new NavigationItem { Name = "Reports", Type = NavigationItemType.Module };
        var qc = new NavigationItem { Name = "Quote Conversion", RequiredFeature = "BOOST.REPORTS.QC", Parent = reports };
        reports.Children.Add(qc);
        var stocktake = new NavigationItem { Name = "Stocktake", RequiredFeature = "BOOST.STOCKTAKE" };
        var docs = new NavigationItem { Name = "Documentation" };

        // Documentation has no required feature and is left out, and "Again" repeats
        // BOOST.STOCKTAKE and is dropped.
        var options = FeedbackFeatureCatalog.Build([reports, stocktake, docs, new NavigationItem { Name = "Again", RequiredFeature = "BOOST.STOCKTAKE" }]);

        // General comes first, and a child is labelled "Parent - Child" with the module's code and
        // its own as the sub-feature.
        Assert.Equal(
            [new FeatureOption("General", null!, null!), new FeatureOption("Reports - Quote Conversion", "BOOST.REPORTS", "BOOST.REPORTS.QC"), new FeatureOption("Stocktake", "BOOST.STOCKTAKE", null!)],
            options);
    }

    [Fact]
    public void FileDeployLog_AppendsLevelledLines_WhileAnotherWriterHoldsTheFile()
    {
        using var temp = new TempDir();
        // The logs folder does not exist yet, so the log has to create it.
        var path = Path.Combine(temp.Path, "logs", "boost-user.log");
        new FileDeployLog(path).Info("first");
        // A second handle with read-write sharing stays open while the next two lines are written,
        // and the log must still append.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            var log = new FileDeployLog(path);
            log.Warn("second");
            log.Error("third");
        }

        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        // Each line is a millisecond timestamp followed by the level padded to five characters,
        // giving two spaces after INFO and WARN.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} INFO  first$", lines[0]);
        Assert.EndsWith("WARN  second", lines[1]);
        Assert.EndsWith("ERROR third", lines[2]);
    }

    [Fact]
    public void HtmlClipboard_RepairRewritesTheOffsetsAroundTheFragment()
    {
        // A header whose offsets are wrong, as the grid writes it for text outside ASCII.
        var broken = "Version:1.0\r\nStartHTML:00000000\r\nEndHTML:00000001\r\nStartFragment:00000002\r\nEndFragment:00000003\r\n"
            + "<HTML><BODY><!--StartFragment--> <TABLE><TR><TD>Café</TD></TR></TABLE> <!--EndFragment--></BODY></HTML>";
        // In UTF-8 "é" takes two bytes, so offsets counted in characters would be off by one;
        // Repair must count bytes.
        var repaired = Boost.App.UI.Components.DataGridHtmlClipboard.Repair(broken)!;
        var bytes = System.Text.Encoding.UTF8.GetBytes(repaired);
        int Offset(string name) => int.Parse(System.Text.RegularExpressions.Regex.Match(repaired, name + @":(\d{8})").Groups[1].Value);

        // The fragment runs between the markers with the spaces beside them trimmed away.
        Assert.Equal("<TABLE><TR><TD>Café</TD></TR></TABLE>",
            System.Text.Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment")));
        Assert.StartsWith("<HTML>", System.Text.Encoding.UTF8.GetString(bytes, Offset("StartHTML"), 6));
        // EndHTML equals the full byte length of the repaired text.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        // Text without the clipboard header, and null, both give null.
        Assert.Null(Boost.App.UI.Components.DataGridHtmlClipboard.Repair("<TABLE></TABLE>"));
        Assert.Null(Boost.App.UI.Components.DataGridHtmlClipboard.Repair(null));
    }
}
