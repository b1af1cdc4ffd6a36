using Boost.Deployment;

namespace Boost.Tests.Deployment;

public class TransientRetryTests
{
    [Fact]
    public void Run_RetriesIoFailures_WithLinearWaits_UntilSuccess()
    {
        var waits = new List<TimeSpan>();
        var calls = 0;
        TransientRetry.Run(() =>
        {
            calls++;
            // IOException and UnauthorizedAccessException both count as transient.
            if (calls == 1) throw new IOException();
            if (calls == 2) throw new UnauthorizedAccessException();
        }, sleep: waits.Add);

        Assert.Equal(3, calls);
        // Waits grow by 100 ms per failure: 100 before the second call, 200 before the third.
        Assert.Equal([TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200)], waits);
    }

    [Fact]
    public void Run_GivesUpAfterTheAttempts()
    {
        var calls = 0;
        var waits = new List<TimeSpan>();
        Assert.Throws<IOException>(() => TransientRetry.Run(() => { calls++; throw new IOException(); }, attempts: 4, sleep: waits.Add));
        Assert.Equal(4, calls);
        // Sleeps fall only between attempts, so four attempts give three waits.
        Assert.Equal(3, waits.Count);
    }

    [Fact]
    public void Run_OtherExceptionsAndGiveUp_SurfaceAtOnce()
    {
        var calls = 0;
        // Other exceptions are rethrown on the first call, with no retry.
        Assert.Throws<InvalidOperationException>(() => TransientRetry.Run(() => { calls++; throw new InvalidOperationException(); }, sleep: _ => { }));
        Assert.Equal(1, calls);

        calls = 0;
        // When giveUp returns true, the first IOException is rethrown without a wait.
        Assert.Throws<IOException>(() => TransientRetry.Run(() => { calls++; throw new IOException(); }, giveUp: () => true, sleep: _ => { }));
        Assert.Equal(1, calls);
    }
}
