/*
 * Declares the usage service contract. It covers per-app lists with a summary for a timeframe and
 * optional search text, a history detail for one app, system-wide download, upload and total byte
 * counts, and calls to feed traffic samples, clear the cache, restart the session and ask whether
 * a timeframe is cached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SpeedMonitor.Models;

namespace SpeedMonitor.Services.Interfaces
{
    /// <summary>
    /// Per-app network usage by timeframe, the live session fed by traffic samples, and the
    /// system-wide totals.
    /// </summary>
    public interface IAppUsageService
    {
        Task<(List<AppNetworkUsageModel> Apps, AppUsageSummaryModel Summary)> GetAppUsageDataAsync(
            UsageTimeframe timeframe, string searchQuery = "", bool forceRefresh = false);
        Task<AppUsageHistoryDetailModel?> GetAppUsageHistoryDetailAsync(AppNetworkUsageModel app, UsageTimeframe timeframe);
        void IngestTrafficSample(long downloadBytesDelta, long uploadBytesDelta,
                                 double elapsedSeconds, double dlRateBps, double ulRateBps);
        void InvalidateCache();
        void ResetSession();
        bool HasCachedData(UsageTimeframe timeframe);
        Task<(long DownloadBytes, long UploadBytes, long TotalBytes)> GetSystemDataUsageAsync(UsageTimeframe timeframe);
    }
}
