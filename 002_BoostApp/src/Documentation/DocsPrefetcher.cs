/*
 * Runs one sign-in documentation check when the user is signed in and logs the result. Any
 * exception is logged by its type name only and does not escape.
 */
using Boost.App.Core.Logging;

namespace Boost.App.Documentation;

/// <summary>Fetches a newer documentation bundle in the background after sign-in, so help opens without waiting.</summary>
public sealed class DocsPrefetcher
{
    private readonly DocsSessionCheck _sessionCheck;
    private readonly Func<bool> _isAuthenticated;

    public DocsPrefetcher(DocsSessionCheck sessionCheck, Func<bool> isAuthenticated)
    {
        _sessionCheck = sessionCheck;
        _isAuthenticated = isAuthenticated;
    }

    public async Task RunAsync()
    {
        if (!_isAuthenticated()) return;
        try
        {
            // SignIn counts once per session, so a repeat run in the same session reports
            // UpToDate, unless the earlier check was Unavailable.
            var result = await _sessionCheck.CheckAsync(DocsCheckReason.SignIn);
            AppLog.Info($"Documentation prefetch: {result}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Documentation prefetch failed: {ex.GetType().Name}");
        }
    }
}
