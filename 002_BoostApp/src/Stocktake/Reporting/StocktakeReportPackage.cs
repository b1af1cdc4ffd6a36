namespace Boost.App.Stocktake.Reporting
{
    /// <summary>
    /// Result of a report generation attempt. Carries a friendly <see cref="ErrorMessage"/> for the UI and, on success, the
    /// folder the generated files were written to.
    /// </summary>
    public sealed record ReportPackageResult(bool Success, string OutputFolder, string ErrorMessage);

    /// <summary>
    /// Outcome of a background report generation attempt. A non-null <see cref="Warning"/> carries
    /// a notice (such as <see cref="StocktakeEvidenceSheet.PhotosNotLoadedText"/>) when the core
    /// package was built but some photos didn't come through, so the UI can confirm the saved
    /// files with a secondary line instead of a failure. Success with a null
    /// <see cref="Warning"/> is the complete package.
    /// </summary>
    public sealed record ReportPackageGenerationResult(
        bool Success,
        string FolderPath,
        string? ErrorMessage,
        string? Warning = null);
}
