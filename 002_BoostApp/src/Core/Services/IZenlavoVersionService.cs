using System.Net.Http;

namespace Boost.App.Core.Services;

/// <summary>
/// Result of the version check; Undetermined does not block the feature, and failures surface later
/// at runtime instead.
/// </summary>
public enum ZenlavoCompatibility
{
    Compatible,    // version still serviced — enable the feature
    TooOld,        // version reported but no longer in zenlavo3_versions
    Undetermined   // could not determine (table/settings/connection) — defer to runtime errors
}

/// <summary>
/// The check runs once per process and its result is cached, so later calls do not query the server
/// again.
/// </summary>
public interface IZenlavoVersionService
{
    /// <summary>
    /// Reads the local DB version and checks zenlavo3_versions on the central SQL
    /// once per process (result cached). Designed to run quietly in the background
    /// at app load; UI binds to the cached result.
    /// </summary>
    Task<ZenlavoCompatibilityResult> CheckAsync();
}
