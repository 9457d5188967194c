/*
 * Holds one network throughput sample together with session totals, peaks and adapter state, and
 * turns the raw numbers into display strings through FormatHelper. The caller sets the figures,
 * and the formatted and duration properties are recomputed each time they are read.
 */
using System;
using SpeedMonitor.Helpers;

namespace SpeedMonitor.Models
{
    public class SpeedMetricsModel
    {
        public double DownloadBytesPerSec { get; set; }
        public double UploadBytesPerSec { get; set; }
        public long DownloadBytesDelta { get; set; }
        public long UploadBytesDelta { get; set; }
        public double ElapsedSeconds { get; set; } = 1.0;

        /// <summary>
        /// Before the first sample is assigned, these defaults show as "0 B/s".
        /// </summary>
        public string DownloadValue { get; set; } = "0";
        public string DownloadUnit { get; set; } = "B/s";

        public string UploadValue { get; set; } = "0";
        public string UploadUnit { get; set; } = "B/s";

        public long SessionDownloadedBytes { get; set; }
        public long SessionUploadedBytes { get; set; }
        public DateTime SessionStartTime { get; set; } = DateTime.Now;

        public string FormattedTotalDownload => FormatHelper.FormatDataSize(SessionDownloadedBytes);
        public string FormattedTotalUpload => FormatHelper.FormatDataSize(SessionUploadedBytes);

        public double PeakDownloadBytesPerSec { get; set; }
        public double PeakUploadBytesPerSec { get; set; }

        public SpeedUnit SpeedDisplayUnit { get; set; }
        /// <summary>
        /// Peaks follow the chosen SpeedDisplayUnit, but the session totals above are formatted
        /// without any unit choice.
        /// </summary>
        public string FormattedPeakDownload => FormatHelper.FormatSpeed(PeakDownloadBytesPerSec, SpeedDisplayUnit);
        public string FormattedPeakUpload => FormatHelper.FormatSpeed(PeakUploadBytesPerSec, SpeedDisplayUnit);

        /// <summary>
        /// This is measured from the local clock on every read, so it grows between reads, and a
        /// clock change shifts it.
        /// </summary>
        public TimeSpan SessionDuration => DateTime.Now - SessionStartTime;
        public string FormattedSessionDuration => FormatHelper.FormatDuration(SessionDuration);

        public string ActiveAdapterName { get; set; } = "Auto-Detect";
        public string ConnectionType { get; set; } = string.Empty;
        public bool IsConnected { get; set; }
    }
}
