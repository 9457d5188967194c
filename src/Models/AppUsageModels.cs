using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using SpeedMonitor.Helpers;

namespace SpeedMonitor.Models;

/// <summary>
/// One app's usage in a timeframe, as built by AppNetworkUsageEngine; byte counts and rates are in
/// bytes and bytes per second.
/// </summary>
public class AppNetworkUsageModel
{
    /// <summary>
    /// The engine's key, for example "chrome.exe".
    /// </summary>
    public string AppName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string AttributionId { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string FileDescription { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public string NetworkProfileName { get; set; } = string.Empty;
    public long DownloadBytes { get; set; }
    public long UploadBytes { get; set; }
    public double CurrentDlRate { get; set; }
    public double CurrentUlRate { get; set; }
    /// <summary>
    /// Share of all traffic in the timeframe, 0..100, already rounded to one decimal.
    /// </summary>
    public double PercentageOfTotal { get; set; }
    public int ActiveConnections { get; set; }
    public int ProcessId { get; set; }

    /// <summary>
    /// The friendly name, or the app name when there is none.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(FriendlyName) ? FriendlyName : AppName;
    public long TotalBytes => DownloadBytes + UploadBytes;

    /// <summary>
    /// Active when the latest traffic sample gave the app a nonzero rate; the engine clears rates
    /// on every sample.
    /// </summary>
    public bool IsActive => CurrentDlRate > 0 || CurrentUlRate > 0;

    /// <summary>
    /// Both ratios are 0..1 and are 0 when the app has no traffic.
    /// </summary>
    public double DownloadRatio => TotalBytes > 0 ? (double)DownloadBytes / TotalBytes : 0.0;
    public double UploadRatio => TotalBytes > 0 ? (double)UploadBytes / TotalBytes : 0.0;

    public string FormattedDownload => FormatHelper.FormatDataSize(DownloadBytes);
    public string FormattedUpload => FormatHelper.FormatDataSize(UploadBytes);
    public string FormattedTotal => FormatHelper.FormatDataSize(TotalBytes);

    /// <summary>
    /// The number only, for example "24.4"; the views add the "%" themselves.
    /// </summary>
    public string FormattedPercentage => PercentageOfTotal.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The executable's icon, or a drawn one for system processes and missing files.
    /// </summary>
    public ImageSource? AppIcon => IconHelper.GetAppIcon(ExecutablePath, Path.GetFileNameWithoutExtension(AppName));
}

/// <summary>
/// System-wide totals and the top app for a timeframe.
/// </summary>
public class AppUsageSummaryModel
{
    public long TotalBytes { get; set; }
    public long TotalDownloadBytes { get; set; }
    public long TotalUploadBytes { get; set; }
    public string ActiveProfileName { get; set; } = string.Empty;
    public string TopAppName { get; set; } = string.Empty;
    public string TopAppUsage { get; set; } = string.Empty;
    public string TimeframeLabel { get; set; } = string.Empty;
    public int TotalAppsCount { get; set; }

    public string FormattedTotal => FormatHelper.FormatDataSize(TotalBytes);
    public string FormattedDownload => FormatHelper.FormatDataSize(TotalDownloadBytes);
    public string FormattedUpload => FormatHelper.FormatDataSize(TotalUploadBytes);
}

/// <summary>
/// One app's usage broken into time intervals for the history view.
/// </summary>
public class AppUsageHistoryDetailModel
{
    public string AppName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string AttributionId { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string FileDescription { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public string NetworkProfileName { get; set; } = string.Empty;
    public string PeakIntervalLabel { get; set; } = string.Empty;
    public string FormattedPeakUsage { get; set; } = string.Empty;
    public string FormattedTimeframe { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public int ActiveSockets { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Download plus upload rate in bytes per second.
    /// </summary>
    public double CurrentSpeedBytes { get; set; }
    public double SystemSharePercentage { get; set; }
    public long TotalDownload { get; set; }
    public long TotalUpload { get; set; }
    public UsageTimeframe Timeframe { get; set; }
    public List<AppUsageTimeIntervalModel> Intervals { get; set; } = new();

    public long TotalBytes => TotalDownload + TotalUpload;
    public string FormattedDownload => FormatHelper.FormatDataSize(TotalDownload);
    public string FormattedUpload => FormatHelper.FormatDataSize(TotalUpload);
    public string FormattedTotal => FormatHelper.FormatDataSize(TotalBytes);
    public double DownloadRatio => TotalBytes > 0 ? (double)TotalDownload / TotalBytes : 0.0;
    public double UploadRatio => TotalBytes > 0 ? (double)TotalUpload / TotalBytes : 0.0;
}

/// <summary>
/// One bar of an app's history: the bytes moved between TimeStart and TimeEnd.
/// </summary>
public class AppUsageTimeIntervalModel
{
    public string PeriodLabel { get; set; } = string.Empty;
    public string SubtitleLabel { get; set; } = string.Empty;
    public DateTimeOffset TimeStart { get; set; }
    public DateTimeOffset TimeEnd { get; set; }
    public long DownloadBytes { get; set; }
    public long UploadBytes { get; set; }
    /// <summary>
    /// Bar height as a percentage of the largest interval, 0..100.
    /// </summary>
    public double FillPercentage { get; set; }

    public long TotalBytes => DownloadBytes + UploadBytes;
    public string FormattedDownload => FormatHelper.FormatDataSize(DownloadBytes);
    public string FormattedUpload => FormatHelper.FormatDataSize(UploadBytes);
    public string FormattedTotal => FormatHelper.FormatDataSize(TotalBytes);
}
