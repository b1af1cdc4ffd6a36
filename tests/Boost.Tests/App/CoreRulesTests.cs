/*
 * Each test pins down one small rule of the core library by calling static helpers with literal
 * input: CSV line splitting, log redaction, print column sizing, feature-code resolution, trial
 * notices and recognising a version-store folder. No state is shared between tests, and no call
 * order matters.
 */
using Boost.App.Core;
using Boost.App.Core.Logging;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.Tests.App;

public class CoreRulesTests
{
    [Fact]
    public void CsvLineParser_HandlesQuotesCommasAndEmptyFields()
    {
        // There are four fields: a plain one, a quoted one holding a comma, a quoted one whose
        // doubled quotes collapse to single quotes, and an empty field after the trailing comma,
        // which must still be returned.
        Assert.Equal(["a", "b,c", "say \"hi\"", ""], CsvLineParser.Parse("a,\"b,c\",\"say \"\"hi\"\"\","));
    }

    [Fact]
    public void LogRedactor_MasksSecretsInJsonPairsHeadersAndTokens()
    {
        // One string mixes a JSON pair, a connection-string pair, an Authorization header and a
        // three-part dotted token. Only the secret values may vanish; the user name and the Server
        // pair must survive.
        var text = LogRedactor.Redact("""{"password":"p1","userName":"bob"} Password=p2;Server=x Authorization: Bearer abc.def eyJa.eyJb.sig""");
        Assert.DoesNotContain("p1", text);
        Assert.DoesNotContain("p2", text);
        Assert.DoesNotContain("abc.def", text);
        Assert.DoesNotContain("eyJa", text);
        Assert.Contains("bob", text);
        Assert.Contains("Server=x", text);
        // A body of only whitespace becomes a placeholder, and a 5000-character body is cut with a
        // suffix giving its full length.
        Assert.Equal("(empty)", LogRedactor.RedactBody(" "));
        Assert.EndsWith("[truncated, 5000 chars total]", LogRedactor.RedactBody(new string('x', 5000)));
    }

    [Fact]
    public void PrintColumnSizer_ShrinksTheFontThenSharesTheRest()
    {
        var columns = new[] { new PrintColumnMetrics(2, 10), new PrintColumnMetrics(3, 3) };
        // At 1000 everything fits at font 10. The widths match each column's second metric times
        // the font plus 4: 10×10+4 = 104 and 3×10+4 = 34.
        var wide = PrintColumnSizer.Calculate(columns, 1000, 10, 7, 4);
        Assert.Equal((10, true), (wide.FontSize, wide.FitsWithoutBreaking));
        Assert.Equal([104.0, 34.0], wide.Widths);

        // The preferred total of 138 exceeds 100, so the widths must sum to exactly 100 while each
        // keeps its first metric times 10 plus 4, which is 24 and 34.
        var shared = PrintColumnSizer.Calculate(columns, 100, 10, 7, 4);
        Assert.Equal(100, shared.Widths.Sum(), 3);
        Assert.True(shared.Widths[0] >= 24 && shared.Widths[1] >= 34);

        // Even at the smallest font the minimums, 2×7+4 plus 3×7+4 = 43, exceed 20. The font
        // therefore stops at 7, and the result reports that text must break.
        var tooNarrow = PrintColumnSizer.Calculate(columns, 20, 10, 7, 4);
        Assert.Equal(7, tooNarrow.FontSize);
        Assert.False(tooNarrow.FitsWithoutBreaking);
    }

    [Fact]
    public void BoostFeatures_ResolvesModulesAndSubFeatures()
    {
        // Only exact upper-case codes resolve. A module maps to itself with no sub-feature, and
        // one extra segment maps to the module plus itself; a deeper code, a lower-case code or
        // blank text gives null.
        Assert.Equal(("BOOST.REPORTS", (string?)null), BoostFeatures.ResolveAccessEntry("BOOST.REPORTS"));
        Assert.Equal(("BOOST.REPORTS", (string?)"BOOST.REPORTS.QC"), BoostFeatures.ResolveAccessEntry("BOOST.REPORTS.QC"));
        Assert.Null(BoostFeatures.ResolveAccessEntry("BOOST.REPORTS.QC.X"));
        Assert.Null(BoostFeatures.ResolveAccessEntry("boost.reports"));
        Assert.Null(BoostFeatures.ResolveAccessEntry(" "));
    }

    [Fact]
    public void TrialNotices_NameTheSoonestTrialOfTheCodeOrItsModule()
    {
        var module = new TrialEntitlementInfo { Code = "BOOST.REPORTS", Name = "Reports", ExpiresAt = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc) };
        var report = new TrialEntitlementInfo { Code = "BOOST.REPORTS.QC", ExpiresAt = new DateTime(2027, 2, 1, 12, 0, 0, DateTimeKind.Utc) };

        // The sub-feature trial ends earlier, so it comes first and is named in the text, even
        // though it was passed second. Its code is shown because that trial has no Name set.
        var trials = TrialNotices.For("BOOST.REPORTS.QC", [module], [report]);
        Assert.Equal([report, module], trials);
        Assert.Equal("The first of your 2 trials, BOOST.REPORTS.QC, ends on 1 Feb 2027. Contact support to continue using it after that date.", TrialNotices.Text(trials));
        Assert.Empty(TrialNotices.For("BOOST.TOOLS", [module], [report]));
        Assert.Null(TrialNotices.Summary([], []));
    }

    [Fact]
    public void ResolveVersionStoreRoot_OnlyForAppVersionFolders()
    {
        // A trailing separator is tolerated. A v-prefixed folder name or a parent other than app
        // gives null.
        var root = Path.Combine(Path.GetTempPath(), "store");
        Assert.Equal(root, SharedDirectoryProvider.ResolveVersionStoreRoot(Path.Combine(root, "app", "2.0.3") + Path.DirectorySeparatorChar));
        Assert.Null(SharedDirectoryProvider.ResolveVersionStoreRoot(Path.Combine(root, "app", "v2.0.3")));
        Assert.Null(SharedDirectoryProvider.ResolveVersionStoreRoot(Path.Combine(root, "bin", "2.0.3")));
    }
}
