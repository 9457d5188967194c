using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpeedMonitor.Services.Interfaces
{
    /// <summary>
    /// Persistent history of speed tests and per-app usage snapshots. Times are UTC.
    /// </summary>
    public interface IHistoryRepository
    {
        Task InitializeAsync();
        Task PruneOldRecordsAsync(DateTime cutoffUtc);
        Task SaveSpeedTestAsync(SpeedTestResultRecord record);
        /// <summary>Newest first.</summary>
        Task<List<SpeedTestResultRecord>> GetSpeedTestHistoryAsync(int limit, int offset);
        Task<int> GetSpeedTestHistoryCountAsync();
        Task ClearSpeedTestHistoryAsync();
        Task SaveAppUsageSnapshotsAsync(IEnumerable<AppUsageSnapshot> snapshots);
        Task<List<AppUsageSnapshot>> GetAppUsageSnapshotsAsync(string appName, DateTime fromUtc, DateTime toUtc);
    }
}
