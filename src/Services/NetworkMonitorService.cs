/*
 * Wraps a NetworkSpeedMonitorEngine that is created and owned here. Configuration, start, stop,
 * session reset and adapter listing pass through to it with a log line each. The engine's
 * SpeedUpdated is re-raised on this service's own event, and Dispose stops and disposes the engine
 * once.
 */
using System;
using System.Collections.Generic;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services
{
    public sealed class NetworkMonitorService : INetworkMonitorService, IDisposable
    {
        private readonly NetworkSpeedMonitorEngine _engine;
        private readonly ILogService _log;
        private bool _disposed;

        public event Action<SpeedMetricsModel>? SpeedUpdated;

        public NetworkMonitorService(ILogService log)
        {
            _log = log;
            _engine = new NetworkSpeedMonitorEngine(log);
            // Relays each metrics update. If a subscriber throws, handlers after it are skipped
            // for that update, and the error is logged instead of propagating back into the
            // engine's raising code.
            _engine.SpeedUpdated += metrics =>
            {
                try { SpeedUpdated?.Invoke(metrics); }
                catch (Exception ex) { _log.Error("Error dispatching SpeedUpdated event.", ex, "NetworkMonitorService"); }
            };
        }

        public void Configure(string? selectedAdapterId, int intervalMs, SpeedUnit unit)
        {
            // Logs the requested settings before handing them on, so the log shows what the engine
            // was asked to use even if Configure then throws.
            _log.Debug($"Configure: adapter={selectedAdapterId}, interval={intervalMs}ms, unit={unit}", "NetworkMonitorService");
            _engine.Configure(selectedAdapterId, intervalMs, unit);
        }

        public void Start()
        {
            _log.Info("Network monitoring started.", "NetworkMonitorService");
            _engine.Start();
        }

        public void Stop()
        {
            _log.Info("Network monitoring stopped.", "NetworkMonitorService");
            _engine.Stop();
        }

        public void ResetSession()
        {
            _log.Info("Session reset requested.", "NetworkMonitorService");
            _engine.ResetSession();
        }

        public List<NetworkAdapterModel> GetAllAdapters()
        {
            var adapters = _engine.GetAllAdapters();
            // The adapter list comes back exactly as the engine built it; this layer only records
            // its count.
            _log.Debug($"GetAllAdapters: returned {adapters.Count} adapters.", "NetworkMonitorService");
            return adapters;
        }

        public void IngestTrafficSample(double dlBytesPerSec, double ulBytesPerSec)
        {
        }

        public void Dispose()
        {
            // Repeat calls return at once, so the engine is stopped and disposed only a single
            // time.
            if (_disposed) return;
            _disposed = true;
            _log.Info("NetworkMonitorService disposing.", "NetworkMonitorService");
            _engine.Stop();
            _engine.Dispose();
        }
    }
}
