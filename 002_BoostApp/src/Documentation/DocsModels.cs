/*
 * Stores documentation check reasons, refresh outcomes, and a cancellable fetch of optional bundle
 * info.
 */
namespace Boost.App.Documentation;

public enum DocsCheckReason
{
    SignIn,
    WindowOpened,
    WindowActivated,
    UserRetry,
    BundleRecovery
}

public enum DocsRefreshResult
{
    UpToDate,
    Updated,
    Unavailable
}

public interface IDocsApiClient
{
    Task<DocsBundleInfo?> GetLatestAsync(CancellationToken ct);
}
