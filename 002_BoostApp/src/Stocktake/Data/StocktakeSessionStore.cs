using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Boost.App.Core.Services;
using Boost.App.Stocktake.Services;

namespace Boost.App.Stocktake.Data
{
    /// <summary>
    /// App-level live store for one counting session. Holds the live session
    /// state in memory: the loaded item list, the session locations, the live
    /// progress figures, and the session status.
    /// </summary>
    public sealed partial class StocktakeSessionStore : ObservableObject, IDisposable
    {
        /// <summary>
        /// The service, the polling client and the gate are fixed at construction. Every mutation
        /// of the collections, the lookups and the live properties happens under the gate on the UI
        /// thread.
        /// </summary>
        private readonly IStocktakeService _service;
        private readonly IStocktakePollingClient _pollingClient;
        private readonly object _gate = new();
        private readonly ObservableCollection<StocktakeItemRow> _items = new();
        private readonly ObservableCollection<LocationRow> _locations = new();
        /// <summary>
        /// Lookups by item id ignore case, so poll counts and discrepancies match rows whatever the
        /// server's casing. Rows with an empty id are kept out of this map and so never receive
        /// live updates.
        /// </summary>
        private readonly Dictionary<string, StocktakeItemRow> _itemsById = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LocationRow> _locationsByName = new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        /// <summary>
        /// Bumped on every (re)load. Each load captures its number and discards its
        /// result if a newer load has started since — so a slow stale response can
        /// never clobber live data.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Set once the first poll carrying progress has been applied. After that, a reload keeps
        /// the polled figures instead of reseeding them from the older session snapshot.
        /// </summary>
        private bool _progressReceived;

        // ── Live session fields ──────────────────────────────────────────────

        /// <summary>The immutable snapshot the session was opened from. Identity + enforcement flags only.</summary>
        public CloudStocktakeSession Session { get; }

        /// <summary>The loaded item list for this session.</summary>
        public ReadOnlyObservableCollection<StocktakeItemRow> Items { get; }

        /// <summary>
        /// Session locations. Populated on the initial load and upserted from
        /// every poll response.
        /// </summary>
        public ReadOnlyObservableCollection<LocationRow> Locations { get; }

        /// <summary>
        /// Current session status string. Initialized from the snapshot and
        /// updated when polling reports a lifecycle transition.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AdminCountSlot))]
        private string _sessionStatus = string.Empty;

        /// <summary>Raised when the session status transitions.</summary>
        public event EventHandler<string>? SessionStatusChanged;

        /// <summary>
        /// Raised when the polling client reports the session as lost, so the
        /// store's data can no longer be assumed in sync.
        /// </summary>
        public event EventHandler? SessionLost;

        /// <summary>Overall progress percent (0-100), updated by every poll response.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProgressPercentWhole))]
        private decimal _progressPercent;

        /// <summary>Items counted so far (live).</summary>
        [ObservableProperty]
        private int _itemsCounted;

        /// <summary>Total items in the session (live).</summary>
        [ObservableProperty]
        private int _itemsTotal;

        /// <summary>Number of active counters reported by the last poll response.</summary>
        [ObservableProperty]
        private int _activeCounters;

        /// <summary>
        /// The count slot admin entries go into: 3 while the session is
        /// reviewing without location enforcement, otherwise 4.
        /// </summary>
        public int AdminCountSlot =>
            LocationEnforcement || !string.Equals(SessionStatus, "Reviewing", StringComparison.OrdinalIgnoreCase)
                ? 4
                : 3;

        /// <summary>
        /// The number of loaded rows flagged NeedsAttention. It is recomputed after every load,
        /// poll and direct mutation rather than kept up incrementally.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NeedsAttentionLabel))]
        private int _needsAttentionCount;

        /// <inheritdoc cref="CloudStocktakeSession.LocationEnforcement"/>
        public bool LocationEnforcement => Session.LocationEnforcement;

        /// <inheritdoc cref="CloudStocktakeSession.AssignLocations"/>
        public bool AssignLocations => Session.AssignLocations;

        /// <summary>
        /// Connection state of the live polling channel.
        /// </summary>
        [ObservableProperty]
        private ConnectionStatus _connectionStatus;

        /// <summary>
        /// When the last poll response arrived (UTC).
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LastPollTimeLocal))]
        private DateTime? _lastPollTime;

        /// <summary>Progress percent rounded down to a whole number.</summary>
        public int ProgressPercentWhole => (int)Math.Floor(ProgressPercent);

        /// <summary>The last poll time converted to local time.</summary>
        public DateTime? LastPollTimeLocal => TimezoneService.ConvertUtcToLocal(LastPollTime);

        /// <summary>
        /// True when the session's last load failed. Transient poll errors never
        /// set this.
        /// </summary>
        [ObservableProperty]
        private bool _loadFailed;

        /// <summary>Human-readable reason the last load failed.</summary>
        [ObservableProperty]
        private string? _loadFailedMessage;

        /// <inheritdoc cref="NeedsAttentionCount"/>
        public string NeedsAttentionLabel =>
            $"{NeedsAttentionCount:N0} {Plural.Verb(NeedsAttentionCount, "needs", "need")} attention";

        /// <summary>
        /// Subscribes to the polling client straight away, so polls can arrive before
        /// InitializeAsync finishes. Such polls upsert rows that the first successful load then
        /// clears and rebuilds.
        /// </summary>
        public StocktakeSessionStore(
            CloudStocktakeSession session,
            IStocktakeService service,
            IStocktakePollingClient pollingClient)
        {
            Session = session;
            _service = service;
            _pollingClient = pollingClient;
            // Sets the backing field directly so that construction raises no change notification
            // for the initial status.
            _sessionStatus = session.Status;
            Items = new ReadOnlyObservableCollection<StocktakeItemRow>(_items);
            Locations = new ReadOnlyObservableCollection<LocationRow>(_locations);

            _pollingClient.DataReceived += OnDataReceived;
            _pollingClient.ConnectionStatusChanged += OnConnectionStatusChanged;
            _pollingClient.SessionLost += OnPollingSessionLost;
        }

        // ── Loading ──────────────────────────────────────────────────────────

        /// <summary>
        /// Loads the session's item list, locations and location assignments
        /// from the server. When every part succeeds the data is replaced under
        /// the gate; when any part fails nothing is replaced and the failure is
        /// recorded in LoadFailed/LoadFailedMessage.
        /// </summary>
        public Task InitializeAsync() => LoadAllAsync();

        /// <summary>
        /// Re-fetches the item list, locations and assignments from the server,
        /// e.g. after a failed load.
        /// </summary>
        public Task RefreshAsync() => LoadAllAsync();

        private async Task LoadAllAsync()
        {
            int generation;
            // The increment happens under the gate so that two overlapping loads get distinct
            // numbers and only the later one may swap in data.
            lock (_gate) generation = ++_loadGeneration;

            // All three requests start before any is awaited, so they run concurrently.
            // Assignments are only fetched when the session assigns locations, and otherwise count
            // as an empty success.
            var itemsTask = _service.LoadSessionItemsAsync(Session.SessionId);
            var locationsTask = _service.GetLocationStatusesAsync(Session.SessionId);
            var assignmentsTask = AssignLocations
                ? _service.GetLocationAssignmentsAsync(Session.SessionId)
                : Task.FromResult(SessionDataResult<LocationAssignmentEntry>.Ok(new List<LocationAssignmentEntry>()));

            var itemsResult = await itemsTask;
            var locationsResult = await locationsTask;
            var assignmentsResult = await assignmentsTask;

            // Any failure blocks the swap: a half-loaded session (items present,
            // locations missing or vice versa) is worse than loud + consistent.
            // The existing rows stay, and a failed load can be retried in place
            // via RefreshAsync.
            var failureMessage = !itemsResult.Success ? itemsResult.UserMessage
                : !locationsResult.Success ? locationsResult.UserMessage
                : !assignmentsResult.Success ? assignmentsResult.UserMessage
                : null;

            Dispatch(() =>
            {
                // Disposal can happen while the requests are in flight. A load that finishes after
                // disposal changes nothing.
                if (_disposed) return;
                lock (_gate)
                {
                    // A superseded load leaves LoadFailed untouched as well, so an older failure
                    // cannot mark a newer, successful load as failed.
                    if (generation != _loadGeneration) return; // a newer load superseded this one

                    if (failureMessage != null)
                    {
                        LoadFailed = true;
                        LoadFailedMessage = failureMessage;
                        return;
                    }

                    LoadFailed = false;
                    LoadFailedMessage = null;

                    // The rows are rebuilt from scratch, so any item added live by a poll before
                    // this point is dropped unless the load returned it too.
                    _items.Clear();
                    _itemsById.Clear();
                    foreach (var counts in itemsResult.Data)
                    {
                        var row = StocktakeItemRow.FromCounts(counts);
                        _items.Add(row);
                        if (!string.IsNullOrEmpty(row.ItemId)) _itemsById[row.ItemId] = row;
                    }

                    _locations.Clear();
                    _locationsByName.Clear();
                    foreach (var status in locationsResult.Data)
                    {
                        var row = new LocationRow { Location = status.LocationName };
                        row.Apply(status);
                        _locations.Add(row);
                        _locationsByName[row.Location] = row;
                    }

                    // Apply the location assignments to the rows just loaded.
                    foreach (var entry in assignmentsResult.Data)
                    {
                        // An assignment whose location is not in the loaded set is ignored.
                        if (_locationsByName.TryGetValue(entry.Location, out var location))
                            location.ApplyAssignment(entry.UserName, entry.UserId);
                    }

                    // Seed the progress figures from the session snapshot unless a
                    // poll response has already delivered fresher values. When the
                    // snapshot has no percent, compute it from the item figures.
                    if (!_progressReceived)
                    {
                        ItemsTotal = Session.TotalItems;
                        ItemsCounted = Session.CountedItems;
                        // For example, 45 counted out of 60 total with no snapshot percent gives
                        // 75. With a total of zero the percent is 0, which avoids a division by
                        // zero.
                        ProgressPercent = Session.PercentComplete ??
                            (ItemsTotal > 0 ? (decimal)ItemsCounted / ItemsTotal * 100m : 0m);
                    }
                    RecomputeNeedsAttention();
                }
            });
        }

        // ── Polling updates ──────────────────────────────────────────────────

        private void OnDataReceived(object? sender, PollResponseEventArgs e)
        {
            // The generation is read before dispatching, so it reflects the loads that existed
            // when the poll arrived. A load started afterwards makes the check below discard this
            // poll.
            int generation = _loadGeneration;
            try
            {
                Dispatch(() =>
                {
                    if (_disposed) return;
                    string? statusTransition = null;
                    lock (_gate)
                    {
                        // Discard an in-flight poll from before the last load: its
                        // snapshot of the item list may no longer match our rows,
                        // and statuses/progress would otherwise flicker back to stale values.
                        if (generation != _loadGeneration) return;
                        statusTransition = ApplyPoll(e.PollResponse);
                    }
                    // The event is raised outside the gate so that handlers can call back into the
                    // store without re-entering the lock.
                    if (statusTransition != null)
                        SessionStatusChanged?.Invoke(this, statusTransition);
                });
            }
            catch (Exception ex)
            {
                // An exception on the thread-pool poll callback would otherwise
                // tear down the whole process. Log and keep the previous state — the
                // next poll carries fresh data.
                System.Diagnostics.Trace.TraceError($"StocktakeSessionStore: failed to apply poll data: {ex}");
            }
        }

        /// <summary>
        /// Applies a poll response to the loaded rows. Returns the new session
        /// status when a transition is detected, else null.
        /// Caller must hold the gate.
        /// </summary>
        private string? ApplyPoll(PollResponse response)
        {
            // A response for a different session is stale leftover from another
            // session's poll loop and must not contaminate this store's rows.
            if (!string.IsNullOrEmpty(response.SessionId) &&
                !string.Equals(response.SessionId, Session.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Counts are only applied when the response flags new data. Discrepancies, locations
            // and progress are processed regardless.
            if (response.HasNewData)
            {
                foreach (var count in response.Counts)
                {
                    // Counts with no item id cannot be keyed, so they are skipped instead of
                    // creating rows that could never be updated.
                    if (string.IsNullOrEmpty(count.ItemId)) continue;
                    if (_itemsById.TryGetValue(count.ItemId, out var row))
                    {
                        row.ApplyPollCount(count);
                    }
                    else
                    {
                        // A counter scanned an item that wasn't in the original load.
                        var newRow = StocktakeItemRow.FromPollCount(count);
                        _items.Add(newRow);
                        _itemsById[count.ItemId] = newRow;
                    }
                }
            }

            // The discrepancies collection is authoritative: clear variance state
            // on items that are no longer listed (recovery), then (re)apply it.
            if (response.Discrepancies != null)
            {
                var hasVariance = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var disc in response.Discrepancies.Discrepancies)
                {
                    // The id is recorded even when there is no matching row, so the clear pass
                    // below only compares against ids the server still lists.
                    hasVariance.Add(disc.Id);
                    if (_itemsById.TryGetValue(disc.Id, out var row))
                        row.ApplyDiscrepancy(disc);
                }
                foreach (var row in _items)
                {
                    if (row.VarianceType != null && !hasVariance.Contains(row.ItemId))
                        row.ClearVariance();
                }
            }

            // Upsert session locations, creating rows for any not in the initial
            // load so new/renamed locations appear live. When the poll carried
            // locations, replace the set wholesale: upserts alone can never
            // remove a location that no longer exists.
            if (response.LocationStatuses.Count > 0)
            {
                var responseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var status in response.LocationStatuses)
                {
                    responseNames.Add(status.LocationName);
                    if (_locationsByName.TryGetValue(status.LocationName, out var row))
                    {
                        row.Apply(status);
                    }
                    else
                    {
                        var newRow = new LocationRow { Location = status.LocationName };
                        newRow.Apply(status);
                        _locations.Add(newRow);
                        _locationsByName[newRow.Location] = newRow;
                    }
                }
                // The loop walks backwards so that RemoveAt does not shift indexes that have not
                // been checked yet.
                for (int i = _locations.Count - 1; i >= 0; i--)
                {
                    if (!responseNames.Contains(_locations[i].Location))
                    {
                        _locationsByName.Remove(_locations[i].Location);
                        _locations.RemoveAt(i);
                    }
                }
            }

            ActiveCounters = response.ActiveUsers.Count;
            if (response.Progress != null)
            {
                ProgressPercent = response.Progress.PercentComplete;
                ItemsCounted = response.Progress.CountedItems;
                ItemsTotal = response.Progress.TotalItems;
                _progressReceived = true;
            }
            // A default timestamp means the response carried none, so the last known poll time is
            // kept.
            LastPollTime = response.Timestamp == default ? LastPollTime : response.Timestamp;
            RecomputeNeedsAttention();

            return TransitionTo(response.Status);
        }

        // ── Direct mutations ─────────────────────────────────────────────────

        /// <summary>
        /// Stamps an edited note onto the matching row locally. A null note means
        /// no change; the note list is replaced only when it has entries.
        /// </summary>
        public void ApplyNoteUpdate(string itemId, string? note, IReadOnlyList<ItemNoteData>? notes)
        {
            Dispatch(() =>
            {
                if (_disposed) return;
                lock (_gate)
                {
                    // Notes for an id that is not loaded are dropped silently.
                    if (!_itemsById.TryGetValue(itemId, out var row)) return;
                    // null = "no change".
                    if (note != null) row.Note = note;
                    // An empty list is treated like null, so a note list can never be cleared this
                    // way.
                    if (notes is { Count: > 0 }) row.Notes = notes;
                }
            });
        }

        /// <summary>
        /// Applies the server's answer to an admin count submit: stores the
        /// submitted quantity in the current admin slot with its submitter,
        /// updates the status flags and applies any session status transition.
        /// </summary>
        public void ApplyAdminCountResult(AdminCountResponse result, string? submittedBy = null)
        {
            Dispatch(() =>
            {
                if (_disposed) return;
                string? statusTransition = null;
                lock (_gate)
                {
                    // Stamp the submit time so the row's last-submitted value
                    // reflects this submit without waiting for a reload.
                    var now = DateTime.UtcNow;

                    foreach (var r in result.Results)
                    {
                        if (!_itemsById.TryGetValue(r.ItemId, out var row)) continue;
                        // The slot is read on every iteration, but nothing in the loop changes the
                        // status, so all results go to the same slot. The status transition is
                        // applied only after the loop, so the slot reflects the status from before
                        // this submit.
                        if (AdminCountSlot == 3)
                        {
                            row.Count3 = r.SubmittedQty;
                            if (!string.IsNullOrWhiteSpace(submittedBy)) row.Count3By = submittedBy;
                        }
                        else
                        {
                            row.Count4 = r.SubmittedQty;
                            if (!string.IsNullOrWhiteSpace(submittedBy)) row.Count4By = submittedBy;
                        }
                        row.LastSubmittedAt = now;
                        row.Status = r.CountStatus;
                        // The recount and needs-attention flags are derived from the returned
                        // status, so they can be cleared as well as set.
                        row.RecountRequired = string.Equals(r.CountStatus, "recount", StringComparison.OrdinalIgnoreCase);
                        row.NeedsAttention = row.RecountRequired
                            || string.Equals(r.CountStatus, "requires_admin", StringComparison.OrdinalIgnoreCase);
                    }
                    RecomputeNeedsAttention();
                    statusTransition = TransitionTo(result.SessionStatus);
                }
                if (statusTransition != null)
                    SessionStatusChanged?.Invoke(this, statusTransition);
            });
        }

        /// <summary>
        /// Marks the given items as requiring a recount so their row state and
        /// the needs-attention figure refresh immediately.
        /// </summary>
        public void ApplyRecountFlags(IReadOnlyCollection<string> itemIds)
        {
            Dispatch(() =>
            {
                if (_disposed) return;
                lock (_gate)
                {
                    foreach (var itemId in itemIds)
                    {
                        if (!_itemsById.TryGetValue(itemId, out var row)) continue;
                        row.Status = "recount";
                        row.RecountRequired = true;
                        row.NeedsAttention = true;
                    }
                    RecomputeNeedsAttention();
                }
            });
        }

        /// <summary>Moves the session to a new status (e.g. closed) outside of polling.</summary>
        public void ApplySessionStatus(string newStatus)
        {
            Dispatch(() =>
            {
                if (_disposed) return;
                string? statusTransition = null;
                lock (_gate)
                {
                    statusTransition = TransitionTo(newStatus);
                }
                if (statusTransition != null)
                    SessionStatusChanged?.Invoke(this, statusTransition);
            });
        }

        /// <summary>
        /// Applies a status transition. Returns the new status when it actually
        /// changed (so the caller fires the event outside the gate), else null.
        /// Caller must hold the gate.
        /// </summary>
        private string? TransitionTo(string? newStatus)
        {
            // A blank status means there is no transition. The comparison ignores case, so a
            // change in casing alone does not raise an event.
            if (string.IsNullOrWhiteSpace(newStatus)) return null;
            if (string.Equals(newStatus, SessionStatus, StringComparison.OrdinalIgnoreCase)) return null;
            SessionStatus = newStatus;
            return newStatus;
        }

        private void RecomputeNeedsAttention()
        {
            NeedsAttentionCount = _items.Count(r => r.NeedsAttention);
        }

        // ── Connection state ─────────────────────────────────────────────────

        private void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
        {
            try
            {
                Dispatch(() =>
                {
                    if (_disposed) return;
                    ConnectionStatus = e.ConnectionStatus;
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"StocktakeSessionStore: failed to apply connection status change: {ex}");
            }
        }

        private void OnPollingSessionLost(object? sender, SessionLostEventArgs e)
        {
            try
            {
                Dispatch(() =>
                {
                    if (_disposed) return;
                    SessionLost?.Invoke(this, EventArgs.Empty);
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"StocktakeSessionStore: failed to raise session lost: {ex}");
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread. Poll callbacks arrive on
        /// thread-pool threads, while the observable collections and properties
        /// must be updated on the UI thread.
        /// </summary>
        private static void Dispatch(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no application, as in tests, or when already on the UI thread, the action runs
            // inline. Otherwise Invoke blocks the calling poll thread until the UI thread has
            // applied the update.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            // Exceptions thrown inside the action come back through Invoke, which lets the poll
            // handlers' try/catch log them.
            dispatcher.Invoke(action);
        }

        /// <summary>
        /// Detaches from the polling client. Does NOT stop polling.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before unsubscribing. Callbacks that are already queued see it and
            // do nothing.
            _disposed = true;
            _pollingClient.DataReceived -= OnDataReceived;
            _pollingClient.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _pollingClient.SessionLost -= OnPollingSessionLost;
        }
    }
}
