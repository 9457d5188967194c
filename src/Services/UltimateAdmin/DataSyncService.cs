/*
 * Turns local speed-test history into telemetry batches and posts them one at a time under a lock,
 * either on demand or every thirty minutes from a timer. BuildBatchAsync collects every result
 * newer than the server cursor. SyncAsync keeps that batch in _pendingBatch until the server
 * accepts it, then saves the returned cursor in SecureStorage, so after a restart syncing resumes
 * from that point.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin
{
    /// <summary>
    /// Sends the speed-test results recorded since the last sync as a telemetry batch. The server's
    /// cursor (the time of the newest record it holds) marks what was already sent; a batch that
    /// failed is sent again unchanged, with the same batch id.
    /// </summary>
    public class DataSyncService : IDataSyncService, IDisposable
    {
        private const int PageSize = 100;
        private const string CursorKey = "TelemetryServerCursor";
        private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(30);

        private readonly IUltimateAdminClient _client;
        private readonly IHistoryRepository _history;
        private readonly ILogService? _log;
        /// <summary>
        /// Serializes timer ticks and manual calls, so two batches are never built or posted at
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);
        private Timer? _syncTimer;
        /// <summary>
        /// The cursor text as last stored. Null or unparsable text makes the next batch cover the
        /// whole history.
        /// </summary>
        private string? _serverCursor;
        /// <summary>
        /// Kept across calls after a failure. While it is set, results recorded later wait until
        /// this batch succeeds.
        /// </summary>
        private SyncTelemetryRequest? _pendingBatch;

        public DataSyncService(IUltimateAdminClient client, IHistoryRepository history, ILogService? log = null)
        {
            _client = client;
            _history = history;
            _log = log;
            _serverCursor = SecureStorage.GetString(CursorKey);
        }

        public async Task SyncAsync(CancellationToken ct = default)
        {
            // If ct is cancelled here, OperationCanceledException escapes before the try, so
            // Release is skipped, matching a lock that was never taken.
            await _syncLock.WaitAsync(ct);
            try
            {
                // A kept batch is reused unchanged; history is read again only when nothing is
                // pending.
                _pendingBatch ??= await BuildBatchAsync();
                if (_pendingBatch.Records.Count == 0)
                {
                    // Clearing the empty batch makes the next call read history afresh.
                    _pendingBatch = null;
                    return;
                }

                var result = await _client.PostAsync<SyncTelemetryRequest, SyncTelemetryResponse>("telemetry/sync", _pendingBatch, ct);
                if (result == null || !result.Success)
                {
                    _log?.Debug("Telemetry sync deferred; the batch is kept for the next attempt.", "DataSyncService");
                    return;
                }

                _log?.Info($"Telemetry batch {result.BatchId} synced ({result.Processed} record(s)).", "DataSyncService");
                _pendingBatch = null;
                // If the answer carries no cursor, the old one stays, and the next batch is built
                // from it.
                if (!string.IsNullOrEmpty(result.ServerCursor))
                {
                    _serverCursor = result.ServerCursor;
                    SecureStorage.SaveString(CursorKey, result.ServerCursor);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. A batch already built stays pending for the
                // next attempt.
                _log?.Debug("Telemetry sync failed: " + ex.Message, "DataSyncService");
            }
            finally
            {
                _syncLock.Release();
            }
        }

        public void StartPeriodicSync()
        {
            _syncTimer?.Dispose();
            // The first run comes one interval after the call, not at once. Calling this again
            // replaces the previous timer.
            _syncTimer = new Timer(async _ => await SyncAsync(), null, SyncInterval, SyncInterval);
            _log?.Info("Telemetry sync scheduled (30 min interval).", "DataSyncService");
        }

        /// <summary>
        /// History is read newest first, page by page, until a result at or before the cursor.
        /// </summary>
        private async Task<SyncTelemetryRequest> BuildBatchAsync()
        {
            // The cursor is parsed as UTC. If parsing fails, DateTime.MinValue lets every stored
            // result through.
            var since = DateTime.TryParse(_serverCursor, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var cursor) ? cursor : DateTime.MinValue;
            var batch = new SyncTelemetryRequest { InstallationId = _client.InstallationId };

            for (int offset = 0; ; offset += PageSize)
            {
                var page = await _history.GetSpeedTestHistoryAsync(PageSize, offset);
                foreach (var result in page)
                {
                    // The stored time is labelled UTC without conversion, so the comparison with
                    // the cursor is correct only for history kept in UTC.
                    var testedAt = DateTime.SpecifyKind(result.TestedAt, DateTimeKind.Utc);
                    // History is newest first. With the cursor at 10:00 and results at 10:30,
                    // 10:15 and 10:00, the first two are added and the third ends the batch.
                    if (testedAt <= since) return batch;
                    // Mbps times 125,000 gives bytes per second: 1 Mbps is 1,000,000 bits, or
                    // 125,000 bytes, so 80 Mbps becomes 10,000,000.
                    batch.Records.Add(new SyncTelemetryRecord
                    {
                        // Bytes per second, like the live samples' DownloadBytesPerSec.
                        DownloadSpeedBps = result.DownloadMbps * 125_000,
                        UploadSpeedBps = result.UploadMbps * 125_000,
                        LatencyMs = result.PingMs,
                        AdapterName = result.NetworkDisplay,
                        Timestamp = testedAt.ToString("o")
                    });
                }
                // A short page means the history is exhausted. A page of exactly 100 leads to one
                // more read, which returns empty and ends here.
                if (page.Count < PageSize) return batch;
            }
        }

        public void Dispose()
        {
            _syncTimer?.Dispose();
            _syncTimer = null;
        }
    }
}
