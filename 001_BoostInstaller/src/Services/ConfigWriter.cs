/*
 * Rewrites the BoostConfig section of the extracted AppSettings.json with the deployment, server,
 * database and company values from InstallerConfig, keeping every other top-level section. The
 * JSON is parsed twice: as a JsonDocument to walk BoostConfig, and as a dictionary that is
 * reserialized with indentation over the same file.
 */
using System.IO;
using System.Text.Json;
using Boost.Installer.Models;

namespace Boost.Installer.Services;

public static class ConfigWriter
{
    public static void WriteConfig(string targetDirectory, InstallerConfig config, InstallLogger logger)
    {
        logger.Info("Writing AppSettings.json...");

        var configPath = Path.Combine(targetDirectory, "AppSettings.json");
        // A missing file throws instead of creating one, since only existing settings are patched.
        if (!File.Exists(configPath))
            throw new FileNotFoundException("AppSettings.json not found in extracted files.", configPath);

        var json = File.ReadAllText(configPath);
        using var doc = JsonDocument.Parse(json);
        var root = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
                   ?? throw new InvalidOperationException("Failed to parse AppSettings.json.");

        // Update BoostConfig section
        var boostConfig = doc.RootElement.GetProperty("BoostConfig");
        var updatedConfig = new Dictionary<string, object?>();

        // Only keys already present are updated, so a key absent from the file is never added, and
        // any unlisted key keeps its existing value.
        foreach (var prop in boostConfig.EnumerateObject())
        {
            updatedConfig[prop.Name] = prop.Name switch
            {
                "DeploymentName" => config.DeploymentName,
                "ServerName" => config.SqlServerName,
                "BoostDb" => config.BoostDbName,
                "ZenlavoDb" => config.ZenlavoDbName,
                "CompanyName" => config.CompanyName,
                _ => prop.Value.Clone()
            };
        }

        root["BoostConfig"] = JsonSerializer.SerializeToElement(updatedConfig);

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(configPath, JsonSerializer.Serialize(root, options));

        logger.Success("Configuration saved.");
    }
}
