using System.IO;
using Microsoft.Extensions.Configuration;

namespace Boost.App.Core.Services;

/// <summary>
/// The name of this deployment (<c>BoostConfig:DeploymentName</c> in the shared AppSettings.json, as
/// the installer wrote it: letters, digits and underscores). The single-instance lock and per-
/// deployment storage are named after it.
/// </summary>
public static class DeploymentIdentity
{
    public static string Name { get; private set; } = string.Empty;

    /// <summary>Reads the name; returns the message to show when it is missing or malformed, else null.</summary>
    public static string? Initialize()
    {
        string? name;
        try
        {
            name = new ConfigurationBuilder()
                .SetBasePath(SharedDirectoryProvider.GetSharedPath())
                .AddJsonFile("AppSettings.json", optional: true)
                .Build()["BoostConfig:DeploymentName"]?.Trim();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException)
        {
            return $"AppSettings.json could not be read: {ex.Message}";
        }

        if (string.IsNullOrEmpty(name))
            return "The deployment name (BoostConfig:DeploymentName) is missing from AppSettings.json. Run the Boost installer or contact IT.";
        if (!name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            return $"The deployment name \"{name}\" may hold only letters, digits and underscores.";

        Name = name;
        return null;
    }
}
