using System;
using System.Collections.Generic;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;

namespace SpeedMonitor.Services.Interfaces
{
    /// <summary>
    /// Live adapter speed sampling; SpeedUpdated is raised once per interval.
    /// </summary>
    public interface INetworkMonitorService : IDisposable
    {
        event Action<SpeedMetricsModel>? SpeedUpdated;
        void Configure(string? selectedAdapterId, int intervalMs, SpeedUnit unit);
        void Start();
        void Stop();
        void ResetSession();
        List<NetworkAdapterModel> GetAllAdapters();
    }
}
