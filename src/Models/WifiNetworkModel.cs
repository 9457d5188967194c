namespace SpeedMonitor.Models
{
    /// <summary>
    /// One visible Wi-Fi network as a scan reports it, with the radio values of its strongest
    /// access point.
    /// </summary>
    public class WifiNetworkModel
    {
        public string Ssid { get; set; } = string.Empty;
        public bool IsConnected { get; set; }
        /// <summary>
        /// Left empty by the scan; the page reads the saved key on demand.
        /// </summary>
        public string SavedPassword { get; set; } = string.Empty;
        public string Authentication { get; set; } = string.Empty;
        public string Encryption { get; set; } = string.Empty;
        public int SignalPercent { get; set; }
        public string RadioType { get; set; } = string.Empty;
        public string Band { get; set; } = string.Empty;
        public string Channel { get; set; } = string.Empty;

        /// <summary>
        /// Only an open network without encryption counts as unsecured; open WEP is secured.
        /// </summary>
        public bool IsSecured => !Authentication.Equals("Open", StringComparison.OrdinalIgnoreCase)
                                 || !Encryption.Equals("None", StringComparison.OrdinalIgnoreCase);
        public string FormattedSignal => $"{SignalPercent}%";
        public string StatusDisplay => IsConnected ? "Connected" : "Available";
        public string BandAndChannel => string.IsNullOrEmpty(Band) ? $"Channel {Channel}" : $"{Band} (Channel {Channel})";
        public string ProtocolDisplay => ActiveWifiDetailsModel.DescribeProtocol(RadioType);
    }
}
