/*
 * Declares a disposable client that polls one cloud session by id. It exposes its polling state,
 * connection status and last poll time, and raises events when data arrives, the connection status
 * changes or the session is lost.
 */
using System;
using System.Threading.Tasks;

namespace Boost.App.Stocktake
{
    public interface IStocktakePollingClient : IDisposable
    {
        bool IsPolling { get; }

        ConnectionStatus ConnectionStatus { get; }

        DateTime? LastPollTime { get; }

        event EventHandler<PollResponseEventArgs>? DataReceived;
        event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
        event EventHandler<SessionLostEventArgs>? SessionLost;

        Task StartPollingAsync(string cloudSessionId);

        Task StopPollingAsync();

        Task PollNowAsync();
    }
}
