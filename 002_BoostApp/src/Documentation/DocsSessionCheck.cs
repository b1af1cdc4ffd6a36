namespace Boost.App.Documentation;

/// <summary>
/// Asks the cache for a newer bundle at most once per reason in a sign-in session: the sign-in
/// prefetch, the first window opening and the first activation each check once, while a user's retry
/// and the recovery from a broken bundle always check. A reason already checked answers UpToDate,
/// so the caller still picks up a bundle an earlier check swapped in.
/// </summary>
public sealed class DocsSessionCheck
{
    private readonly object _gate = new();
    private readonly Dictionary<DocsCheckReason, Task<DocsRefreshResult>> _checks = new();

    public DocsSessionCheck(DocsCache cache) => Cache = cache;

    public DocsCache Cache { get; }

    /// <summary>Starts a new sign-in session: every reason may check again.</summary>
    public void BeginSession()
    {
        lock (_gate) _checks.Clear();
    }

    public async Task<DocsRefreshResult> CheckAsync(DocsCheckReason reason)
    {
        if (reason is DocsCheckReason.UserRetry or DocsCheckReason.BundleRecovery)
            return await Cache.RefreshAsync(CancellationToken.None);

        Task<DocsRefreshResult> check;
        bool first;
        lock (_gate)
        {
            first = !_checks.TryGetValue(reason, out check!);
            if (first)
            {
                check = Cache.RefreshAsync(CancellationToken.None);
                _checks[reason] = check;
            }
        }

        var result = await check;
        if (result == DocsRefreshResult.Unavailable)
        {
            // A check that could not complete does not use up the reason.
            lock (_gate)
            {
                if (_checks.TryGetValue(reason, out var stored) && stored == check) _checks.Remove(reason);
            }
        }
        return first ? result : DocsRefreshResult.UpToDate;
    }
}
