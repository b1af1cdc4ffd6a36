namespace Boost.Deployment;

/// <summary>
/// A small, testable retry wrapper for *transient* deploy-time failures — chiefly the
/// IO window of the staging-to-version directory rename.
/// <para>
/// This is <b>deliberately not a global filesystem abstraction</b>; it exists in exactly
/// one deploy path. Wrap an idiomatic .NET file call (e.g. <c>Directory.Move</c>) site by
/// site in a lambda; there is no fs interface.
/// </para>
/// <para>
/// Only <see cref="IOException"/> and <see cref="UnauthorizedAccessException"/> are retried; every
/// other exception, and a give-up <paramref name="giveUp"/> predicate returning <c>true</c>, surfaces
/// immediately so the caller's recovery scan sees the original failure. The delay between attempts is
/// a linear backoff; <paramref name="sleep"/> is injected only for tests.
/// </para>
/// </summary>
public static class TransientRetry
{
    public const int DefaultAttempts = 5;
    private static readonly TimeSpan BaseDelay = TimeSpan.FromMilliseconds(100);

    /// <param name="operation">The file operation to attempt (e.g. a lambda around <c>Directory.Move</c>).</param>
    /// <param name="giveUp">Optional: when it returns <c>true</c> the loop stops retrying and rethrows.</param>
    /// <param name="attempts">Total attempts (first try + retries). Defaults to <see cref="DefaultAttempts"/>.</param>
    /// <param name="sleep">The delay function — defaults to <see cref="Thread.Sleep(TimeSpan)"/>; override in tests.</param>
    public static void Run(
        Action operation,
        Func<bool>? giveUp = null,
        int attempts = DefaultAttempts,
        Action<TimeSpan>? sleep = null)
    {
        // A null sleep falls back to a real blocking wait, so production callers never pass one.
        sleep ??= Thread.Sleep;
        // No upper bound in the loop header; the filter below ends it by letting the exception
        // escape on the last attempt.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       && attempt < attempts
                                       && giveUp?.Invoke() != true)
            {
                // Linear backoff: with the 100 ms base and five attempts the waits are 100, 200,
                // 300 and 400 ms, about one second in total.
                sleep(BaseDelay * attempt);
            }
        }
    }
}
