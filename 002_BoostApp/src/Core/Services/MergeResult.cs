namespace Boost.App.Core.Services;

/// <summary>
/// Outcome of <see cref="AppSettingsTemplateMerger.MergeIfNeeded"/>. The caller uses
/// <see cref="KeysAdded"/> and <see cref="BackupPath"/> to decide whether a notification
/// should be shown. Counts are returned rather than raised as events — the caller decides
/// what's worth telling the user.
/// </summary>
/// <param name="KeysAdded">Keys present in the embedded template but absent from the shared file.</param>
/// <param name="KeysOverwritten">
/// Keys whose template value differed from the shared value and were overwritten because
/// they are outside the denylisted roots AND either of these conditions holds: the JSON
/// value kinds disagree (template type ≠ shared type, contributing also to
/// <see cref="TypeConflicts"/>), OR the JSON node kinds agree but their canonical serialized
/// representations differ (same-kind overwrite — e.g. number 10 → 24, or an absolute path
/// redirect).
/// </param>
/// <param name="TypeConflicts">
/// Subset of <see cref="KeysOverwritten"/> where the template value had a different JSON
/// kind than the shared value (e.g. template says array, shared has a string).
/// </param>
/// <param name="BackupPath">
/// Path of the freshly-taken backup of the pre-merge shared file, or <c>null</c> if no
/// backup was taken (no changes were found, or the backup failed and nothing was written).
/// The backup lands in the shared parent directory if the <c>Backups\</c> subdirectory
/// could not be created.
/// </param>
/// <param name="Duration">Wall-clock time spent inside <see cref="AppSettingsTemplateMerger.MergeIfNeeded"/>.</param>
public sealed record MergeResult(
    int KeysAdded,
    int KeysOverwritten,
    int TypeConflicts,
    string? BackupPath,
    TimeSpan Duration);
