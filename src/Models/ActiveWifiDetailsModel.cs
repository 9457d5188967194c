/*
 * Holds a snapshot of the active Wi-Fi connection, with placeholder defaults such as "--" and "Not
 * Connected", and derives display strings from those fields. The computed properties read the
 * stored fields each time they are accessed, so they always reflect the latest values that were
 * set.
 */
namespace SpeedMonitor.Models
{
    public class ActiveWifiDetailsModel
    {
        public bool IsConnected { get; set; }
        public string Ssid { get; set; } = "Not Connected";
        public string Bssid { get; set; } = "--";
        public string InterfaceName { get; set; } = "Wi-Fi";
        public string AdapterDescription { get; set; } = "--";
        public string PhysicalAddress { get; set; } = "--";
        public string State { get; set; } = "Disconnected";
        public int SignalPercent { get; set; }
        public int RssiDbm { get; set; }
        public string Band { get; set; } = "5 GHz";
        public string Channel { get; set; } = "Auto";
        public string RadioType { get; set; } = "802.11ac";
        public string Authentication { get; set; } = "WPA2-Personal";
        public string Cipher { get; set; } = "CCMP";
        public double ReceiveRateMbps { get; set; }
        public double TransmitRateMbps { get; set; }
        public string IpAddress { get; set; } = "--";
        public string SubnetMask { get; set; } = "--";
        public string Gateway { get; set; } = "--";
        public string DnsServers { get; set; } = "--";
        public string SavedPassword { get; set; } = string.Empty;

        public string DriverName { get; set; } = "--";
        public string DriverVendor { get; set; } = "--";
        public string DriverVersion { get; set; } = "--";
        public string DriverDate { get; set; } = "--";
        public string ChannelWidth { get; set; } = "--";

        /// <summary>
        /// Bands go by lower bounds: 80 and up is Excellent, 60–79 Good, 40–59 Fair, and anything
        /// below 40 (including negatives) Weak, so 65 gives "Good".
        /// </summary>
        public string SignalQuality => SignalPercent >= 80 ? "Excellent" : SignalPercent >= 60 ? "Good" : SignalPercent >= 40 ? "Fair" : "Weak";
        /// <summary>
        /// An RssiDbm of 0 is treated as unknown and the dBm part is left out; for example, 72 and
        /// -58 give "72% (-58 dBm) • Good".
        /// </summary>
        public string FormattedSignal => !IsConnected ? "No Signal" : RssiDbm != 0 ? $"{SignalPercent}% ({RssiDbm} dBm) • {SignalQuality}" : $"{SignalPercent}% • {SignalQuality}";
        public string FormattedBandAndChannel => !IsConnected ? "--" : $"{Band} (Channel {Channel})";
        public string ProtocolDisplay => DescribeProtocol(RadioType);

        /// <summary>
        /// Matching is exact and case-sensitive, and any other value, including "802.11g", passes
        /// through unchanged.
        /// </summary>
        public static string DescribeProtocol(string radioType) => radioType switch
        {
            "802.11be" => "Wi-Fi 7 (802.11be)",
            "802.11ax" => "Wi-Fi 6 (802.11ax)",
            "802.11ac" => "Wi-Fi 5 (802.11ac)",
            "802.11n" => "Wi-Fi 4 (802.11n)",
            _ => radioType
        };
        /// <summary>
        /// Transmit comes first, and "0.#" drops a trailing zero, so 866 and 433.3 give "866 Mbps /
        /// 433.3 Mbps"; "--" appears only when neither rate is positive.
        /// </summary>
        public string FormattedRates => TransmitRateMbps > 0 || ReceiveRateMbps > 0 ? $"{TransmitRateMbps:0.#} Mbps / {ReceiveRateMbps:0.#} Mbps" : "--";
    }
}
