using System.IO.Compression;
using System.Text.Json.Nodes;
using Boost.App.Core.Services;
using Boost.Installer.Models;
using Boost.Installer.Services;

namespace Boost.Tests.Installer;

public class InstallerTests
{
    private static InstallerConfig Config(string dir) => new()
    {
        InstallDirectory = dir,
        DeploymentName = "West",
        CompanyName = "Acme Ltd",
        SqlServerName = "SQL01",
        ZenlavoDbName = "ZENLAVO",
        BoostDbSuffix = "Prod",
        BoostLoginPassword = "S3cret|pw",
    };

    private static string TemplatePath => Path.Combine(AppContext.BaseDirectory, "AppSettings.json");

    [Fact]
    public void Install_ExtractsPayload_WritesSettingsKeyAndCredentials_AndAReinstallOverwrites()
    {
        using var shared = new SharedRoot();
        var payload = new MemoryStream();
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Create, leaveOpen: true))
        {
            zip.CreateEntryFromFile(TemplatePath, "AppSettings.json");
            using var writer = new StreamWriter(zip.CreateEntry("Boost.exe").Open());
            writer.Write("exe");
        }

        var orchestrator = new InstallOrchestrator(Config(shared.Path), new InstallLogger());
        payload.Position = 0;
        orchestrator.ExtractPayload(payload, shared.Path);
        orchestrator.WriteConfiguration(shared.Path);

        Assert.True(File.Exists(Path.Combine(shared.Path, "Boost.exe")));
        Assert.Equal(32, File.ReadAllBytes(Path.Combine(shared.Path, "boost.key")).Length);
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(shared.Path, "AppSettings.json")))!;
        Assert.Equal("Boost_Prod", (string?)settings["BoostConfig"]!["BoostDb"]);
        var credentials = SqlCredentialManager.GetCredentials();
        Assert.Equal(("BOOST_West", "S3cret|pw"), (credentials.Username, credentials.Password));

        foreach (var file in new[] { "boost.key", "sqlauth.enc" })
            File.SetAttributes(Path.Combine(shared.Path, file), FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
        var again = Config(shared.Path);
        again.BoostLoginPassword = "new";
        new InstallOrchestrator(again, new InstallLogger()).WriteConfiguration(shared.Path);
        Assert.Equal("new", SqlCredentialManager.GetCredentials().Password);
    }

    [Fact]
    public void ConfigWriter_ChangesOnlyTheFiveBoostConfigKeys()
    {
        using var temp = new TempDir();
        var file = Path.Combine(temp.Path, "AppSettings.json");
        File.WriteAllText(file, """{"BoostConfig":{"ServerName":"old","Extra":"keep","CompanyName":""},"AuthSettings":{"ApiBaseUrl":"x"}}""");

        ConfigWriter.WriteConfig(temp.Path, Config(temp.Path), new InstallLogger());

        var json = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal("SQL01", (string?)json["BoostConfig"]!["ServerName"]);
        Assert.Equal("Acme Ltd", (string?)json["BoostConfig"]!["CompanyName"]);
        Assert.Equal("keep", (string?)json["BoostConfig"]!["Extra"]);
        Assert.Null(json["BoostConfig"]!["BoostDb"]);
        Assert.Equal("x", (string?)json["AuthSettings"]!["ApiBaseUrl"]);

        File.WriteAllText(file, """{"Other":{}}""");
        Assert.Throws<KeyNotFoundException>(() => ConfigWriter.WriteConfig(temp.Path, Config(temp.Path), new InstallLogger()));
        File.Delete(file);
        Assert.Throws<FileNotFoundException>(() => ConfigWriter.WriteConfig(temp.Path, Config(temp.Path), new InstallLogger()));
    }

    [Fact]
    public void Schema_CreatesEveryTableTheApplicationMaps()
    {
        var batches = InstallOrchestrator.SchemaBatches();
        string[] tables = ["BoostOptions", "StocktakeMasterLocations", "EM_UserDirectory", "MR_ClassificationRule",
            "MR_StoreName", "MR_ExcludedFeeItem", "MR_ExcludedCustomer"];
        Assert.Equal(tables.Length, batches.Count);
        Assert.All(tables.Zip(batches), pair => Assert.Contains($"CREATE TABLE [dbo].[{pair.First}]", pair.Second));
    }
}
