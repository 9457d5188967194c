/*
 * Holds a snapshot of CPU, memory and process figures and renders them as strings formatted with
 * the current culture. The caller sets the values, and nothing checks that they agree with each
 * other.
 */
namespace SpeedMonitor.Models
{
    public class SystemMetricsModel
    {
        public double CpuUsagePercent { get; set; }

        public double MemoryUsagePercent { get; set; }
        public double TotalMemoryGb { get; set; }
        public double UsedMemoryGb { get; set; }
        public double AvailableMemoryGb { get; set; }

        public int TotalProcessCount { get; set; }
        public int TotalThreadCount { get; set; }

        public string FormattedCpu => $"{CpuUsagePercent:0.0}%";
        public string FormattedMemoryPercent => $"{MemoryUsagePercent:0.0}%";
        public string FormattedMemoryUsed => $"{UsedMemoryGb:0.0} GB";
        public string FormattedMemoryTotal => $"{TotalMemoryGb:0.0} GB";
        /// <summary>
        /// The percentage here is rounded to a whole number. For example, 7.96 used, 16 total and
        /// 49.7% gives "8.0 GB / 16.0 GB (50%)".
        /// </summary>
        public string FormattedMemoryDetail => $"{UsedMemoryGb:0.0} GB / {TotalMemoryGb:0.0} GB ({MemoryUsagePercent:0}%)";
    }
}
