/*
 * Carries one speed-test state snapshot, with phase, live and final speeds, latency and server
 * identity, plus an exception whose extra Diagnostics text travels with it when no server can be
 * reached.
 */
using System;

namespace SpeedMonitor.Models
{
    public class SpeedTestProgress
    {
        public SpeedTestPhase Phase { get; set; }
        public SpeedTestResultState ResultState { get; set; }
        public double CurrentSpeedMbps { get; set; }
        public double ProgressPercent { get; set; }
        /// <summary>
        /// PingMs and PacketLossPercent start at -1 rather than 0, so a real zero reading stays
        /// distinguishable from the initial value.
        /// </summary>
        public int PingMs { get; set; } = -1;
        public int JitterMs { get; set; }
        public double PacketLossPercent { get; set; } = -1;
        public double FinalDownloadMbps { get; set; }
        public double FinalUploadMbps { get; set; }
        public string StatusMessage { get; set; } = "Ready";
        public string Server { get; set; } = "Auto (Fastest)";
        /// <summary>
        /// Defaults to "auto", the Id of the registry's anycast profile.
        /// </summary>
        public string ServerEndpointId { get; set; } = "auto";
        public string ServerRegion { get; set; } = "Global Anycast";
        public string ServerLocation { get; set; } = string.Empty;
        public DateTime TestedAt { get; set; } = DateTime.UtcNow;
        public string SignalQuality { get; set; } = "Available";
        public string RatingBadge { get; set; } = string.Empty;
        public string DiagnosticSummary { get; set; } = string.Empty;
        public bool IsUploadSupported { get; set; } = true;
    }

    public class AllServersUnavailableException : Exception
    {
        /// <summary>
        /// Kept separate from Message, so the detailed diagnostics text can be shown apart from the
        /// short error text.
        /// </summary>
        public string Diagnostics { get; }
        public AllServersUnavailableException(string message, string diagnostics) : base(message)
        {
            Diagnostics = diagnostics;
        }
    }
}
