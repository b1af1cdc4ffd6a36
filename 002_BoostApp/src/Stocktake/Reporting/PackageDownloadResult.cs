namespace Boost.App.Stocktake.Reporting;

/// <summary>
/// The outcome of a single package download.
///
/// Three cases: <see cref="Success"/> means a valid package is on disk at
/// <see cref="FolderPath"/>; <see cref="NotFound"/> means the run has no
/// package; neither flag means a genuine failure, with <see cref="UserMessage"/>
/// carrying the plain-language reason.
/// </summary>
public sealed record PackageDownloadResult(bool Success, bool NotFound, string FolderPath, string UserMessage);
