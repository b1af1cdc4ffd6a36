/*
 * Tests AppSettingsTemplateMerger against an AppSettings.json written into a SharedRoot folder.
 * The first test checks a full merge and that a second run finds nothing to do; the second checks
 * that a missing file throws.
 */
using System.Text.Json.Nodes;
using Boost.App.Core.Services;

namespace Boost.Tests.App;

public class AppSettingsTemplateMergerTests
{
    [Fact]
    public void Merge_AddsMissingKeys_KeepsProtectedValues_FixesKinds_AndBacksUp()
    {
        using var shared = new SharedRoot();
        var file = Path.Combine(shared.Path, "AppSettings.json");
        File.WriteAllText(file, """
            {
              "BoostConfig": { "ServerName": "SQL01", "BoostDb": "Boost_Prod" },
              "Stocktake": { "PollingIntervalMs": 5000 },
              "AuthSettings": { "ApiBaseUrl": "http://old.example/api" },
              "AiChat": "leftover text",
              "Custom": 1
            }
            """);

        // The merger receives no path, so the test relies on it finding the file under the
        // SharedRoot folder.
        var result = new AppSettingsTemplateMerger().MergeIfNeeded();

        var merged = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        Assert.Equal("SQL01", (string?)merged["BoostConfig"]!["ServerName"]);
        Assert.Equal("", (string?)merged["BoostConfig"]!["CompanyName"]);
        Assert.Equal(5000, (int)merged["Stocktake"]!["PollingIntervalMs"]!);
        Assert.Equal(3, (int)merged["Stocktake"]!["MaxRetryAttempts"]!);
        // ApiBaseUrl is replaced by the template's value, while BoostConfig.ServerName and the
        // polling interval keep the file's values.
        Assert.Equal("https://api.boost.example/api", (string?)merged["AuthSettings"]!["ApiBaseUrl"]);
        Assert.Equal("/embed/chat", (string?)merged["AiChat"]!["EmbedChatPath"]);
        Assert.Equal(1, (int)merged["Custom"]!);
        Assert.Contains("{SQL_USER}", (string?)merged["ConnectionStrings"]!["Boost_Entities"]);

        Assert.True(result.KeysAdded > 0);
        // AiChat is the one conflict: a string where the template has an object, so it becomes an
        // object and the old text survives only in the backup. Custom, which the template lacks,
        // stays.
        Assert.Equal(1, result.TypeConflicts);
        Assert.NotNull(result.BackupPath);
        Assert.Contains("leftover text", File.ReadAllText(result.BackupPath!));

        var again = new AppSettingsTemplateMerger().MergeIfNeeded();
        // A second run finds every key present, so it adds, overwrites and backs up nothing.
        Assert.Equal((0, 0, null), (again.KeysAdded, again.KeysOverwritten, again.BackupPath));
    }

    [Fact]
    public void Merge_MissingSettingsFile_Throws()
    {
        using var shared = new SharedRoot();
        Assert.Throws<FileNotFoundException>(() => new AppSettingsTemplateMerger().MergeIfNeeded());
    }
}
