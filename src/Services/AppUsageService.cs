/*
 * Wraps a privately owned AppNetworkUsageEngine, logs each request, and turns engine failures in
 * the async queries and in sample ingestion into placeholder results or dropped samples. Queries
 * pass the timeframe, search text and refresh flag straight through. Ingestion feeds byte deltas
 * and rates into the engine. The cache, session and cache-check calls pass through with no
 * exception handling. The engine is created in the constructor and lives as long as this service,
 * so every caller shares its cache and session state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services
{
    public sealed class AppUsageService : IAppUsageService
    {
        private readonly AppNetworkUsageEngine _engine;
        private readonly ILogService _log;

        public AppUsageService(ILogService log)
        {
            _log = log;
            _engine = new AppNetworkUsageEngine();
        }

        public async Task<(List<AppNetworkUsageModel> Apps, AppUsageSummaryModel Summary)> GetAppUsageDataAsync(
            UsageTimeframe timeframe,
            string searchQuery = "",
            bool forceRefresh = false)
        {
            try
            {
                _log.Debug($"GetAppUsageDataAsync: timeframe={timeframe}, query='{searchQuery}', forceRefresh={forceRefresh}", "AppUsageService");
                return await _engine.GetAppUsageDataAsync(timeframe, searchQuery, forceRefresh);
            }
            catch (Exception ex)
            {
                // On any failure the caller gets an empty app list and a summary whose text fields
                // show placeholders, so a view can still render; the logged exception is the only
                // record of the cause.
                _log.Error("Failed to retrieve app usage data from Windows APIs.", ex, "AppUsageService");
                return (new List<AppNetworkUsageModel>(), new AppUsageSummaryModel
                {
                    TimeframeLabel = "Data unavailable",
                    ActiveProfileName = "Unknown",
                    TopAppName = "--",
                    TopAppUsage = "--"
                });
            }
        }

        public async Task<AppUsageHistoryDetailModel?> GetAppUsageHistoryDetailAsync(
            AppNetworkUsageModel app,
            UsageTimeframe timeframe)
        {
            try
            {
                // app must not be null, since its names and path are read both here and in the
                // fallback below.
                _log.Debug($"GetAppUsageHistoryDetailAsync: app={app.DisplayName}, timeframe={timeframe}", "AppUsageService");
                return await _engine.GetAppUsageHistoryDetailAsync(app, timeframe);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to retrieve history detail for '{app.DisplayName}'.", ex, "AppUsageService");
                // The fallback is a non-null model with no intervals, so a null result can only
                // come from the engine itself.
                return new AppUsageHistoryDetailModel
                {
                    AppName = app.AppName,
                    DisplayName = app.DisplayName,
                    ExecutablePath = app.ExecutablePath,
                    FormattedTimeframe = "History unavailable",
                    Intervals = new List<AppUsageTimeIntervalModel>()
                };
            }
        }

        public void IngestTrafficSample(long downloadBytesDelta, long uploadBytesDelta,
                                        double elapsedSeconds, double dlRateBps, double ulRateBps)
        {
            try
            {
                // A failure is logged at Debug with only its message, and that one sample is
                // dropped; later samples are unaffected.
                _engine.IngestTrafficSample(downloadBytesDelta, uploadBytesDelta,
                                            elapsedSeconds, dlRateBps, ulRateBps);
            }
            catch (Exception ex) { _log.Debug($"IngestTrafficSample error: {ex.Message}", "AppUsageService"); }
        }

        /// <summary>
        /// Treats the two rates as one second of traffic: the byte deltas are the rates truncated
        /// to long and the elapsed time is 1.0. For example, 1500.7 B/s down becomes a delta of
        /// 1500 bytes, while 1500.7 is still passed as the rate.
        /// </summary>
        public void IngestTrafficSample(double dlBytesPerSec, double ulBytesPerSec)
            => IngestTrafficSample((long)dlBytesPerSec, (long)ulBytesPerSec, 1.0, dlBytesPerSec, ulBytesPerSec);

        public void InvalidateCache()
        {
            _log.Debug("Cache invalidated.", "AppUsageService");
            _engine.InvalidateCache();
        }

        public void ResetSession()
        {
            _log.Info("App usage session reset.", "AppUsageService");
            _engine.ResetSession();
        }

        public bool HasCachedData(UsageTimeframe timeframe)
            => _engine.HasCachedData(timeframe);

        public async Task<(long DownloadBytes, long UploadBytes, long TotalBytes)>
            GetSystemDataUsageAsync(UsageTimeframe timeframe)
        {
            try
            {
                var usage = await _engine.GetSystemDataUsageAsync(timeframe);
                return (usage.DownloadBytes, usage.UploadBytes, usage.TotalBytes);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to query system data usage.", ex, "AppUsageService");
                // Zeros on failure look the same to the caller as a timeframe with no traffic;
                // only the log tells the two apart.
                return (0L, 0L, 0L);
            }
        }
    }
}
