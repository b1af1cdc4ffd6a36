/*
 * Polls the stocktake cloud API for one session on a timer and turns each result into events.
 * Every request passes the timestamp from the last data returned. StartPollingAsync creates the
 * timer and each tick runs ExecutePollAsync; StopPollingAsync or a session-not-found reply tears
 * the timer down. A semaphore allows at most one poll in flight, and a status change is only
 * raised when the status actually differs.
 */
using Microsoft.Extensions.Configuration;

namespace Boost.App.Stocktake;

public class StocktakePollingClient : IStocktakePollingClient, IDisposable
{
    private readonly IStocktakeCloudApiClient _cloudApiClient;
    private readonly int _pollingIntervalMs;
    private readonly int _maxRetryAttempts;
    private readonly System.Threading.SemaphoreSlim _pollLock = new(1, 1);

    private System.Threading.Timer? _pollingTimer;
    private string? _cloudSessionId;
    private DateTime? _lastPollTimestamp;
    /// <summary>
    /// Counts failed or throwing polls since the last success. It is reset on start and by every
    /// successful poll.
    /// </summary>
    private int _consecutiveFailures;
    private bool _disposed;

    public bool IsPolling { get; private set; }
    public ConnectionStatus ConnectionStatus { get; private set; }
    public DateTime? LastPollTime { get; private set; }

    public event EventHandler<PollResponseEventArgs>? DataReceived;
    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    public event EventHandler<SessionLostEventArgs>? SessionLost;

    public StocktakePollingClient(IStocktakeCloudApiClient cloudApiClient, IConfiguration configuration)
    {
        _cloudApiClient = cloudApiClient;

        // Missing or non-numeric settings fall back to a 30000 ms interval and 3 attempts.
        _pollingIntervalMs = int.TryParse(configuration["Stocktake:PollingIntervalMs"], out var interval)
            ? interval : 30000;
        _maxRetryAttempts = int.TryParse(configuration["Stocktake:MaxRetryAttempts"], out var attempts)
            ? attempts : 3;
    }

    public Task StartPollingAsync(string cloudSessionId)
    {
        // A second start while polling is ignored, so it neither switches the session id nor
        // creates a second timer.
        if (IsPolling)
            return Task.CompletedTask;

        _cloudSessionId = cloudSessionId;
        _consecutiveFailures = 0;
        // Cleared so the first poll after a start sends no since-timestamp.
        _lastPollTimestamp = null;
        IsPolling = true;

        UpdateConnectionStatus(ConnectionStatus.Polling, "Connecting...");

        // The callback discards the returned task, so exceptions are handled only inside
        // ExecutePollAsync. Ticks run on thread pool threads, so events can fire off the UI
        // thread.
        _pollingTimer = new System.Threading.Timer(
            _ => _ = ExecutePollAsync(),
            null,
            TimeSpan.FromSeconds(3), // extended to 3 seconds because on slower connections issues were appearing.
            TimeSpan.FromMilliseconds(_pollingIntervalMs));

        return Task.CompletedTask;
    }

    public Task StopPollingAsync()
    {
        if (!IsPolling)
            return Task.CompletedTask;

        // Disposing the timer stops new ticks, but a poll that is already running still finishes
        // and can still raise events.
        _pollingTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        _pollingTimer?.Dispose();
        _pollingTimer = null;
        IsPolling = false;

        UpdateConnectionStatus(ConnectionStatus.Disconnected, "Polling stopped");

        return Task.CompletedTask;
    }

    public async Task PollNowAsync()
    {
        // Nothing is polled if no session was ever started. Stopping keeps the id, so a call after
        // a stop still polls once.
        if (string.IsNullOrEmpty(_cloudSessionId))
            return;

        await ExecutePollAsync();
    }

    private async Task ExecutePollAsync()
    {
        // The zero timeout makes a tick or a PollNowAsync call return at once while another poll
        // holds the lock, instead of queueing overlapping requests.
        if (!await _pollLock.WaitAsync(0))
            return;

        try
        {
            UpdateConnectionStatus(ConnectionStatus.Polling, "Polling for updates...");

            var result = await _cloudApiClient.PollAsync(_cloudSessionId!, _lastPollTimestamp);

            // Stop retrying when the server has dropped the session.
            // Retrying with the same sessionId will never succeed and just masks the problem.
            if (result.IsSessionNotFound)
            {
                // The timer is torn down from inside its own callback. Setting IsPolling to false
                // makes a later StopPollingAsync a no-op, so the status stays at SessionNotFound.
                _pollingTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                _pollingTimer?.Dispose();
                _pollingTimer = null;
                IsPolling = false;

                UpdateConnectionStatus(ConnectionStatus.SessionNotFound, "Session no longer exists on the server");
                SessionLost?.Invoke(this, new SessionLostEventArgs
                {
                    SessionId = _cloudSessionId ?? string.Empty,
                    Message = result.ErrorMessage ?? "The stocktake session could not be found",
                });
                return;
            }

            if (!result.Success)
            {
                // With the default of 3 attempts, the first and second failures leave the status
                // at Polling; the third moves it to Error with "Poll failed 3 consecutive times".
                _consecutiveFailures++;
                if (_consecutiveFailures >= _maxRetryAttempts)
                    UpdateConnectionStatus(ConnectionStatus.Error, $"Poll failed {_consecutiveFailures} consecutive times");
                return;
            }

            // A success resets the count, so Error clears on the next good poll. Each poll first
            // sets Polling, so subscribers see Polling and then Connected on every successful
            // tick.
            _consecutiveFailures = 0;
            LastPollTime = DateTime.UtcNow;
            UpdateConnectionStatus(ConnectionStatus.Connected, "Connected");

            if (result.Data != null)
            {
                // The timestamp only advances when data comes back, so a reply without data sends
                // the same since-value on the next poll.
                _lastPollTimestamp = result.Data.Timestamp;
                DataReceived?.Invoke(this, new PollResponseEventArgs { PollResponse = result.Data });
            }
        }
        catch (Exception)
        {
            // A thrown exception is counted the same way as a failed result.
            _consecutiveFailures++;
            if (_consecutiveFailures >= _maxRetryAttempts)
                UpdateConnectionStatus(ConnectionStatus.Error, $"Poll failed {_consecutiveFailures} consecutive times");
        }
        finally
        {
            _pollLock.Release();
        }
    }

    private void UpdateConnectionStatus(ConnectionStatus status, string? message)
    {
        // Same-status updates are dropped, so a new message with an unchanged status raises
        // nothing.
        if (ConnectionStatus == status)
            return;

        ConnectionStatus = status;
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs
        {
            ConnectionStatus = status,
            Message = message
        });
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;

        _disposed = true;
        _pollingTimer?.Dispose();
        _pollLock.Dispose();
    }
}
