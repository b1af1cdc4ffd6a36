using System.Text.Json;

namespace Boost.Deployment;

/// <summary>
/// The <c>.complete</c> marker of a version directory: present only once every file of the version is
/// in place. It records the runtime version the version was promoted with.
/// </summary>
public sealed class CompleteMarker
{
    public const string FileName = ".complete";

    public string RuntimeVersion { get; set; } = string.Empty;

    /// <summary>The marker of <paramref name="versionDir"/>, or null when it is absent or unreadable.</summary>
    public static CompleteMarker? TryRead(string versionDir)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(versionDir, FileName)), DeploymentJsonContext.Default.CompleteMarker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Write(string versionDir) =>
        File.WriteAllText(Path.Combine(versionDir, FileName), JsonSerializer.Serialize(this, DeploymentJsonContext.Default.CompleteMarker));
}
