using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using SpeedMonitor.Helpers;
using Windows.Devices.WiFi;

namespace SpeedMonitor.Models
{
    /// <summary>
    /// Wi-Fi scan, details and profile actions through "netsh wlan", run hidden. Each kind of
    /// netsh output has its own public parse method taking the text. Addresses come from
    /// NetworkInterface, since netsh does not report them.
    /// </summary>
    public class WifiManagerEngine
    {
        private const string ProfileNamespace = "http://www.microsoft.com/networking/WLAN/profile/v1";

        /// <summary>
        /// Results of the last scan, used to pick the security of a new profile in ConnectAsync.
        /// </summary>
        private List<WifiNetworkModel> _lastScan = new();

        /// <summary>
        /// With performScan the adapters are asked for a fresh scan first; otherwise the list is
        /// the one Windows last cached. Sorted by signal, strongest first.
        /// </summary>
        public async Task<List<WifiNetworkModel>> ScanNetworksAsync(bool performScan)
        {
            if (performScan)
            {
                try
                {
                    if (await WiFiAdapter.RequestAccessAsync() == WiFiAccessStatus.Allowed)
                    {
                        foreach (var adapter in await WiFiAdapter.FindAllAdaptersAsync())
                        {
                            await adapter.ScanAsync();
                        }
                    }
                }
                catch
                {
                    // Without a fresh scan the cached list below is still shown.
                }
            }

            var networks = ParseNetworks(RunNetsh("wlan show networks mode=bssid"));
            string connected = GetCurrentConnectedSsid();
            foreach (var n in networks)
            {
                n.IsConnected = n.Ssid == connected;
            }
            _lastScan = networks;
            return networks;
        }

        public ActiveWifiDetailsModel GetActiveWifiDetails()
        {
            var details = ParseInterfaces(RunNetsh("wlan show interfaces"));
            if (!details.IsConnected) return details;

            ParseDrivers(RunNetsh("wlan show drivers"), details);

            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == details.InterfaceName);
            if (nic != null)
            {
                var props = nic.GetIPProperties();
                var unicast = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                var dns = props.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList();
                if (unicast != null)
                {
                    details.IpAddress = unicast.Address.ToString();
                    details.SubnetMask = unicast.IPv4Mask.ToString();
                }
                if (gateway != null) details.Gateway = gateway.Address.ToString();
                if (dns.Count > 0) details.DnsServers = string.Join(", ", dns);
            }
            return details;
        }

        /// <summary>
        /// "" when the network is open, has no saved profile, or the key is hidden because the
        /// app is not elevated.
        /// </summary>
        public string GetSavedPassword(string ssid)
        {
            return ParseKeyContent(RunNetsh($"wlan show profile name=\"{ssid}\" key=clear"));
        }

        /// <summary>
        /// "" when no interface is connected.
        /// </summary>
        public string GetCurrentConnectedSsid()
        {
            var details = ParseInterfaces(RunNetsh("wlan show interfaces"));
            return details.IsConnected ? details.Ssid : string.Empty;
        }

        public Task ForgetNetworkAsync(string ssid)
        {
            return Task.Run(() => ElevationManager.RunHiddenProcess("netsh", $"wlan delete profile name=\"{ssid}\""));
        }

        public Task DisconnectAsync()
        {
            return Task.Run(() => ElevationManager.RunHiddenProcess("netsh", "wlan disconnect"));
        }

        /// <summary>
        /// With a password, a profile holding it is added first (replacing a saved one of the same
        /// name); without one, the saved profile is used. Success means the interface reports the
        /// network as connected within about ten seconds.
        /// </summary>
        public async Task<(bool Success, string Message)> ConnectAsync(string ssid, string password)
        {
            var network = _lastScan.FirstOrDefault(n => n.Ssid == ssid);
            if (!string.IsNullOrEmpty(password) || (network != null && !network.IsSecured))
            {
                string file = Path.Combine(Path.GetTempPath(), $"wlan-{Guid.NewGuid():N}.xml");
                try
                {
                    File.WriteAllText(file, BuildProfileXml(ssid, network?.Authentication ?? "", network?.Encryption ?? "", password));
                    string added = RunNetsh($"wlan add profile filename=\"{file}\" user=current", out int addCode);
                    if (addCode != 0) return (false, added.Trim());
                }
                finally
                {
                    // The file holds the key in plain text.
                    File.Delete(file);
                }
            }

            string output = RunNetsh($"wlan connect name=\"{ssid}\" ssid=\"{ssid}\"", out int code);
            if (code != 0) return (false, output.Trim());

            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(1000);
                if (GetCurrentConnectedSsid() == ssid) return (true, $"Connected to '{ssid}'.");
            }
            return (false, $"Could not connect to '{ssid}'.");
        }

        /// <summary>
        /// Parses "netsh wlan show interfaces". With several interfaces the first connected one is
        /// taken, else the first; with none the model keeps its disconnected defaults.
        /// </summary>
        public static ActiveWifiDetailsModel ParseInterfaces(string text)
        {
            var interfaces = new List<ActiveWifiDetailsModel>();
            ActiveWifiDetailsModel? current = null;
            foreach (var (key, value) in ReadFields(text))
            {
                if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
                {
                    current = new ActiveWifiDetailsModel { InterfaceName = value };
                    interfaces.Add(current);
                    continue;
                }
                if (current == null) continue;

                switch (key.ToLowerInvariant())
                {
                    case "description": current.AdapterDescription = value; break;
                    case "physical address": current.PhysicalAddress = value; break;
                    case "state":
                        current.State = value;
                        current.IsConnected = value.Equals("connected", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "ssid": current.Ssid = value; break;
                    case "bssid":
                    case "ap bssid": current.Bssid = value; break;
                    case "band": current.Band = value; break;
                    case "channel": current.Channel = value; break;
                    case "radio type": current.RadioType = value; break;
                    case "authentication": current.Authentication = value; break;
                    case "cipher": current.Cipher = value; break;
                    case "receive rate (mbps)": current.ReceiveRateMbps = ParseNumber(value); break;
                    case "transmit rate (mbps)": current.TransmitRateMbps = ParseNumber(value); break;
                    case "signal": current.SignalPercent = (int)ParseNumber(value); break;
                    case "rssi": current.RssiDbm = (int)ParseNumber(value); break;
                }
            }
            return interfaces.FirstOrDefault(i => i.IsConnected) ?? interfaces.FirstOrDefault() ?? new ActiveWifiDetailsModel();
        }

        /// <summary>
        /// Parses "netsh wlan show networks mode=bssid" into one row per SSID, carrying the
        /// radio values of its strongest BSSID. Hidden networks (blank SSID) are left out, as they
        /// cannot be joined by name.
        /// </summary>
        public static List<WifiNetworkModel> ParseNetworks(string text)
        {
            var accessPoints = new List<WifiNetworkModel>();
            WifiNetworkModel? network = null;
            WifiNetworkModel? accessPoint = null;
            foreach (var (key, value) in ReadFields(text))
            {
                if (key.StartsWith("SSID ", StringComparison.OrdinalIgnoreCase))
                {
                    network = new WifiNetworkModel { Ssid = value };
                    accessPoint = null;
                    continue;
                }
                if (network == null) continue;

                if (key.StartsWith("BSSID ", StringComparison.OrdinalIgnoreCase))
                {
                    accessPoint = new WifiNetworkModel
                    {
                        Ssid = network.Ssid,
                        Authentication = network.Authentication,
                        Encryption = network.Encryption
                    };
                    accessPoints.Add(accessPoint);
                    continue;
                }

                switch (key.ToLowerInvariant())
                {
                    case "authentication": network.Authentication = value; break;
                    case "encryption": network.Encryption = value; break;
                }
                if (accessPoint == null) continue;
                switch (key.ToLowerInvariant())
                {
                    case "signal": accessPoint.SignalPercent = (int)ParseNumber(value); break;
                    case "radio type": accessPoint.RadioType = value; break;
                    case "band": accessPoint.Band = value; break;
                    case "channel": accessPoint.Channel = value; break;
                }
            }

            return accessPoints.Where(a => a.Ssid.Length > 0)
                               .GroupBy(a => a.Ssid)
                               .Select(g => g.MaxBy(a => a.SignalPercent)!)
                               .OrderByDescending(n => n.SignalPercent)
                               .ToList();
        }

        /// <summary>
        /// Parses "netsh wlan show profile name=… key=clear": the "Key Content" value, or "" when
        /// netsh shows none.
        /// </summary>
        public static string ParseKeyContent(string text)
        {
            return ReadFields(text).FirstOrDefault(f => f.Key.Equals("Key Content", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
        }

        /// <summary>
        /// Parses "netsh wlan show drivers" into the driver fields of details, from the block of
        /// details.InterfaceName or else the first block.
        /// </summary>
        public static void ParseDrivers(string text, ActiveWifiDetailsModel details)
        {
            var blocks = new List<Dictionary<string, string>>();
            foreach (var (key, value) in ReadFields(text))
            {
                if (key.Equals("Interface name", StringComparison.OrdinalIgnoreCase))
                {
                    blocks.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                }
                if (blocks.Count > 0) blocks[^1].TryAdd(key, value);
            }

            var block = blocks.FirstOrDefault(b => b["Interface name"] == details.InterfaceName) ?? blocks.FirstOrDefault();
            if (block == null) return;
            if (block.TryGetValue("Driver", out var name)) details.DriverName = name;
            if (block.TryGetValue("Vendor", out var vendor)) details.DriverVendor = vendor;
            if (block.TryGetValue("Version", out var version)) details.DriverVersion = version;
            if (block.TryGetValue("Date", out var date)) details.DriverDate = date;
        }

        /// <summary>
        /// A WLAN profile for ssid. The security comes from the scan's authentication and
        /// encryption; unknown values are taken as WPA2-Personal with AES.
        /// </summary>
        public static string BuildProfileXml(string ssid, string authentication, string encryption, string password)
        {
            string auth = authentication switch
            {
                "Open" => "open",
                "WPA-Personal" => "WPAPSK",
                "WPA3-Personal" => "WPA3SAE",
                _ => "WPA2PSK"
            };
            string enc = encryption switch
            {
                "None" => "none",
                "WEP" => "WEP",
                "TKIP" => "TKIP",
                _ => "AES"
            };

            XNamespace ns = ProfileNamespace;
            var security = new XElement(ns + "security",
                new XElement(ns + "authEncryption",
                    new XElement(ns + "authentication", auth),
                    new XElement(ns + "encryption", enc),
                    new XElement(ns + "useOneX", "false")));
            if (enc != "none")
            {
                security.Add(new XElement(ns + "sharedKey",
                    new XElement(ns + "keyType", enc == "WEP" ? "networkKey" : "passPhrase"),
                    new XElement(ns + "protected", "false"),
                    new XElement(ns + "keyMaterial", password)));
            }

            var profile = new XElement(ns + "WLANProfile",
                new XElement(ns + "name", ssid),
                new XElement(ns + "SSIDConfig", new XElement(ns + "SSID", new XElement(ns + "name", ssid))),
                new XElement(ns + "connectionType", "ESS"),
                new XElement(ns + "connectionMode", "auto"),
                new XElement(ns + "MSM", security));
            return new XDocument(profile).ToString();
        }

        /// <summary>
        /// "Key : value" lines, split at the first colon, both sides trimmed. Lines without a
        /// colon are skipped.
        /// </summary>
        private static IEnumerable<(string Key, string Value)> ReadFields(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                yield return (line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }

        /// <summary>
        /// The leading number of values such as "99%", "-38" or "866.7"; 0 when there is none.
        /// </summary>
        private static double ParseNumber(string value)
        {
            string number = new string(value.TakeWhile(c => char.IsDigit(c) || c == '-' || c == '.').ToArray());
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;
        }

        private static string RunNetsh(string arguments) => RunNetsh(arguments, out _);

        private static string RunNetsh(string arguments, out int exitCode)
        {
            var psi = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(psi)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }
    }
}
