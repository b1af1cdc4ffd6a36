namespace Boost.Deployment;

/// <summary>
/// The one DI'd deploy logger. An adapter implements this over its own infra; tests use a recording
/// or no-op implementation with no infrastructure. Three methods, no category parameter — filter by
/// the structured source embedded in the message if needed.
/// </summary>
public interface IDeployLog
{
    /// <summary>Informational lifecycle/milestone message.</summary>
    void Info(string message);

    /// <summary>A recoverable anomaly (e.g. current version missing on a CheckIfUpdateExists event).</summary>
    void Warn(string message);

    /// <summary>A terminal failure of the launcher/client/channel.</summary>
    void Error(string message);
}
