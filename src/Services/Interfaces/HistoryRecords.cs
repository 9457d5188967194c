/*
 * Defines stored records for speed-test results and per-app traffic over a period. The speed-test
 * record adds computed properties that turn raw numbers into labels, colours and proportional
 * widths for display.
 */
using System;

namespace SpeedMonitor.Services.Interfaces
{
    public class SpeedTestResultRecord
    {
        public int Id { get; set; }
        public DateTime TestedAt { get; set; } = DateTime.UtcNow;
        public double DownloadMbps { get; set; }
        public double UploadMbps { get; set; }
        public double PingMs { get; set; }
        public double JitterMs { get; set; }
        public string Server { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public int RowIndex { get; set; }

        /// <summary>
        /// ToLocalTime treats an Unspecified kind as UTC, so TestedAt is expected to hold UTC; "hh"
        /// and "tt" give a 12-hour clock with AM/PM.
        /// </summary>
        public string FormattedDate => TestedAt.ToLocalTime().ToString("dd-MM-yyyy hh:mm tt");
        public string DownloadDisplay => $"↓ {DownloadMbps:0.0} Mbps";
        public string UploadDisplay => $"↑ {UploadMbps:0.0} Mbps";
        public string PingDisplay => $"{PingMs:0} ms";

        /// <summary>
        /// Notes doubles as the network label, and an empty or whitespace-only value falls back to
        /// "Ethernet".
        /// </summary>
        public string NetworkDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Notes))
                    return Notes;
                return "Ethernet";
            }
        }

        public string NetworkIcon
        {
            get
            {
                // These are case-insensitive substring checks, and Wi-Fi is tested first, so a
                // label containing both words gets the Wi-Fi icon.
                if (NetworkDisplay.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0) return "📶";
                if (NetworkDisplay.IndexOf("Cellular", StringComparison.OrdinalIgnoreCase) >= 0) return "📱";
                return "🖧";
            }
        }

        /// <summary>
        /// DownloadQuality and both colour properties share the 50 and 10 Mbps cut-offs, so a label
        /// and its colours always agree.
        /// </summary>
        public string DownloadQuality => DownloadMbps >= 50 ? "Fast" : DownloadMbps >= 10 ? "Moderate" : "Slow";

        public string StatusColor => DownloadMbps >= 50 ? "#38BDF8" : DownloadMbps >= 10 ? "#F59E0B" : "#F43F5E";
        public string StatusBg => DownloadMbps >= 50 ? "#0C2442" : DownloadMbps >= 10 ? "#382D16" : "#38161A";

        private double TotalBw => DownloadMbps + UploadMbps;
        /// <summary>
        /// Shares add up to 10 star units; 90 down and 10 up give "9.00*" and "1.00*", while the
        /// 0.05 floor keeps a zero side at "0.50*", and with no traffic both sides get an equal
        /// "5*".
        /// </summary>
        public string DownloadRatioStar => TotalBw > 0 ? $"{Math.Max(0.05, DownloadMbps / TotalBw) * 10:0.00}*" : "5*";
        public string UploadRatioStar => TotalBw > 0 ? $"{Math.Max(0.05, UploadMbps / TotalBw) * 10:0.00}*" : "5*";
        public string RatioTooltip => $"Download: {DownloadMbps:0.0} Mbps  |  Upload: {UploadMbps:0.0} Mbps";
    }

    public class AppUsageSnapshot
    {
        public int Id { get; set; }
        public string AppName { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public long DownloadBytes { get; set; }
        public long UploadBytes { get; set; }
        /// <summary>
        /// Computes the sum on each read rather than storing it.
        /// </summary>
        public long TotalBytes => DownloadBytes + UploadBytes;
    }

}
