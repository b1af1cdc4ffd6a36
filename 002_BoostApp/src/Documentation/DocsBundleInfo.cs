namespace Boost.App.Documentation;

/// <summary>
/// The latest documentation bundle the cloud API offers: its version, where to download the zip,
/// and the zip's SHA-256, which the cache checks before unpacking it.
/// </summary>
public sealed record DocsBundleInfo(string Version, string DownloadUrl, string Sha256);
