/*
 * Samples an adapter's cumulative byte counters on a timer and turns the differences into download
 * and upload rates, session totals and peaks, published through SpeedUpdated. Configure sets the
 * adapter id (or "AUTO"), interval and unit. Start clears the baselines and starts the timer. Each
 * tick then runs OnTimerElapsed under _lock, picks an adapter, compares its counters with the
 * stored baseline and fills one shared SpeedMetricsModel. GetAllAdapters builds a filtered, sorted
 * adapter list for display. The static FindActiveInternetInterface, IsVirtualInterface and
 * GetConnectionType choose and classify the adapter used in "AUTO" mode.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Models;

public class NetworkSpeedMonitorEngine : IDisposable
{
    /// <summary>
    /// Raises Elapsed on a thread-pool thread; the interval starts at 1000 ms until Configure
    /// changes it.
    /// </summary>
    private readonly System.Timers.Timer _timer;
    private readonly ILogService? _log;
    /// <summary>
    /// Serializes timer ticks, the constructor's background task and the public methods that touch
    /// configuration, baselines or _metrics.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// "AUTO" means detect the internet-facing adapter on every tick; any other value must equal a
    /// NetworkInterface.Id exactly.
    /// </summary>
    private string _selectedAdapterId = "AUTO";
    private SpeedUnit _speedUnit;

    // Track previous byte samples to calculate deltas
    private DateTime _lastSampleTime = DateTime.UtcNow;
    /// <summary>
    /// Maps an interface Id to its last cumulative received and sent byte counts. After each tick
    /// it holds at most one entry.
    /// </summary>
    private readonly Dictionary<string, (long RxBytes, long TxBytes)> _adapterSamples = new();

    /// <summary>
    /// A single instance that every tick mutates and passes to SpeedUpdated, so handlers get the
    /// same object each time and later ticks overwrite its values.
    /// </summary>
    private readonly SpeedMetricsModel _metrics = new();
    /// <summary>
    /// Makes the first tick after Start report zero rates and add nothing to the session totals.
    /// </summary>
    private bool _isFirstTick = true;

    /// <summary>
    /// Raised on the timer thread while _lock is held, so handlers finish before any other locked
    /// method can run.
    /// </summary>
    public event Action<SpeedMetricsModel>? SpeedUpdated;

    public NetworkSpeedMonitorEngine(ILogService? log = null)
    {
        _log = log;
        _timer = new System.Timers.Timer(1000);
        _timer.Elapsed += OnTimerElapsed;
        _timer.AutoReset = true;
        // Session start uses local time, while sampling uses UTC only for interval differences.
        _metrics.SessionStartTime = DateTime.Now;

        // Eagerly populate adapter name and connection type so labels are not blank before the first tick
        _ = Task.Run(() =>
        {
            try
            {
                // Detection runs off the constructing thread because it may open a socket and
                // query the OS. Any failure is swallowed, and the labels then stay at their
                // defaults until the first tick fills them.
                var activeNic = FindActiveInternetInterface();
                if (activeNic != null)
                {
                    // Taken because the task can overlap a tick if Start is called right after
                    // construction.
                    lock (_lock)
                    {
                        _metrics.ActiveAdapterName = FormatHelper.SanitizeAdapterName(activeNic.Name);
                        _metrics.ConnectionType = GetConnectionType(activeNic);
                        _metrics.IsConnected = true;
                    }
                }
            }
            catch { /* Silent background init */ }
        });
    }

    /// <summary>
    /// Adapter id and unit always apply, but the interval changes only within 200–10000 ms
    /// inclusive. For example, 100 keeps the previous interval. A change of adapter is handled by
    /// the tick itself, which keeps a baseline for the sampled adapter only.
    /// </summary>
    public void Configure(string selectedAdapterId, int intervalMs, SpeedUnit unit)
    {
        lock (_lock)
        {
            _selectedAdapterId = selectedAdapterId;
            _speedUnit = unit;

            if (intervalMs >= 200 && intervalMs <= 10000)
            {
                _timer.Interval = intervalMs;
            }
        }
    }

    /// <summary>
    /// Clearing the flag and the baselines makes the next tick seed fresh counters instead of
    /// taking a delta against counters from before the stop. Totals and peaks survive; only
    /// ResetSession clears them.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            _isFirstTick = true;
            _lastSampleTime = DateTime.UtcNow;
            _adapterSamples.Clear();
            _timer.Start();
        }
    }

    /// <summary>
    /// Baselines remain, but Start clears them anyway before the next run.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Baselines are kept, so the next tick still produces a normal delta and totals restart from
    /// it.
    /// </summary>
    public void ResetSession()
    {
        lock (_lock)
        {
            _metrics.SessionDownloadedBytes = 0;
            _metrics.SessionUploadedBytes = 0;
            _metrics.PeakDownloadBytesPerSec = 0;
            _metrics.PeakUploadBytesPerSec = 0;
            _metrics.SessionStartTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Enumerates interfaces afresh on each call and uses no engine state, so it needs no lock. If
    /// enumeration throws, the error is logged and whatever was built so far is still sorted and
    /// returned. The sort puts adapters first that are up and have a gateway, then up Wi-Fi or
    /// non-virtual Ethernet, then any other up adapter, then the rest by name.
    /// </summary>
    public List<NetworkAdapterModel> GetAllAdapters()
    {
        var list = new List<NetworkAdapterModel>();
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var nic in interfaces)
            {
                // Filter out Loopback entirely
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                // Filter out internal pseudo-adapters (Npcap Loopback Adapter, WAN Miniport, Scheduler, Filters, etc.)
                var descLower = (nic.Description ?? "").ToLowerInvariant();
                var nameLower = (nic.Name ?? "").ToLowerInvariant();

                // Case-folded substring tests against known internal pseudo-adapter names. The "*"
                // in "local area connection*" is a literal character, not a wildcard.
                if (descLower.Contains("wan miniport") ||
                    descLower.Contains("npcap") ||
                    descLower.Contains("packet scheduler") ||
                    descLower.Contains("lightweight filter") ||
                    descLower.Contains("native mac layer") ||
                    descLower.Contains("wi-fi direct virtual") ||
                    descLower.Contains("kernel debug") ||
                    descLower.Contains("ndiscap") ||
                    descLower.Contains("teredo") ||
                    descLower.Contains("isatap") ||
                    descLower.Contains("pseudo-interface") ||
                    descLower.Contains("multiplexor") ||
                    descLower.Contains("wfp") ||
                    descLower.Contains("qos") ||
                    descLower.Contains("virtual adapter") ||
                    descLower.Contains("virtual miniport") ||
                    nameLower.Contains("local area connection*"))
                {
                    continue;
                }

                // The MAC is each byte as two uppercase hex digits joined by colons, so bytes 0x0A
                // and 0xFF give "0A:FF". An adapter with no physical address gets an empty string.
                var model = new NetworkAdapterModel
                {
                    Id = nic.Id,
                    Name = nic.Name ?? string.Empty,
                    Description = nic.Description ?? string.Empty,
                    InterfaceType = nic.NetworkInterfaceType,
                    Status = nic.OperationalStatus,
                    SpeedBitsPerSec = nic.Speed,
                    MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))
                };

                // A failure here leaves the IP fields empty but still lists the adapter.
                try
                {
                    var ipProps = nic.GetIPProperties();
                    // Only the first IPv4 unicast address is used; an IPv6-only adapter keeps an
                    // empty IpAddress and SubnetMask.
                    var ipv4 = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (ipv4 != null)
                    {
                        model.IpAddress = ipv4.Address.ToString();
                        // When the mask is unavailable, a fixed default mask is shown.
                        model.SubnetMask = ipv4.IPv4Mask?.ToString() ?? "255.255.255.0";
                    }

                    var gateway = ipProps.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (gateway != null && !string.IsNullOrEmpty(gateway.Address.ToString()) && gateway.Address.ToString() != "0.0.0.0")
                    {
                        model.Gateway = gateway.Address.ToString();
                        model.HasInternetGateway = true;
                    }

                    // Only IPv4 DNS servers are listed, joined with ", ".
                    var dns = ipProps.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList();
                    if (dns.Count > 0)
                    {
                        model.DnsServers = string.Join(", ", dns);
                    }
                }
                catch
                {
                    // Some virtual interfaces may not expose full IP props
                }

                list.Add(model);
            }
        }
        catch (Exception ex)
        {
            _log?.Error("Error retrieving network adapters.", ex, nameof(NetworkSpeedMonitorEngine));
        }

        // Sort preferring adapters that are up with a gateway, then physical Wi-Fi/Ethernet, then others
        return list.OrderByDescending(a => a.HasInternetGateway && a.IsUp)
                   .ThenByDescending(a => a.IsUp && (a.InterfaceType == NetworkInterfaceType.Wireless80211 ||
                                                     (a.InterfaceType == NetworkInterfaceType.Ethernet && !a.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                                                      !a.Name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase))))
                   .ThenByDescending(a => a.IsUp)
                   .ThenBy(a => a.Name)
                   .ToList();
    }

    /// <summary>
    /// The whole tick holds _lock, so a slow tick that overlaps the next Elapsed is serialized and
    /// never sees half-applied configuration. Any exception is logged, and no event is raised for
    /// that tick.
    /// </summary>
    private void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        lock (_lock)
        {
            try
            {
                var now = DateTime.UtcNow;
                double elapsedSeconds = (now - _lastSampleTime).TotalSeconds;
                // A near-zero interval is replaced by one second so a tiny divisor cannot inflate
                // the rate. Two callbacks 10 ms apart would otherwise multiply the delta by 100.
                if (elapsedSeconds <= 0.05) elapsedSeconds = 1.0;
                _lastSampleTime = now;

                // One snapshot serves adapter selection, the disconnected label and the
                // connection-type fallback for this tick.
                var allNics = NetworkInterface.GetAllNetworkInterfaces();

                double dlRate = 0;
                double ulRate = 0;
                long dlDelta = 0;
                long ulDelta = 0;
                string adapterName = "No Network";
                bool isConnected = false;

                // Find target adapter
                NetworkInterface? targetNic = null;
                if (_selectedAdapterId == "AUTO")
                {
                    // Auto-selection of the interface that carries internet traffic
                    targetNic = FindActiveInternetInterface(allNics);
                }
                else
                {
                    // If the chosen adapter has vanished, targetNic is null and the tick takes the
                    // no-adapter branch below.
                    targetNic = allNics.FirstOrDefault(ni => ni.Id == _selectedAdapterId);
                }

                if (targetNic != null && targetNic.OperationalStatus == OperationalStatus.Up)
                {
                    isConnected = true;
                    adapterName = targetNic.Name;

                    try
                    {
                        var stats = targetNic.GetIPStatistics();
                        long currentRx = stats.BytesReceived;
                        long currentTx = stats.BytesSent;

                        // With no baseline for this adapter, the rates stay zero on this tick and
                        // only the counters are stored below.
                        if (_adapterSamples.TryGetValue(targetNic.Id, out var last))
                        {
                            // Guard against counters that went backwards (e.g. adapter reset)
                            long rxRawDelta = currentRx >= last.RxBytes ? (currentRx - last.RxBytes) : 0;
                            long txRawDelta = currentTx >= last.TxBytes ? (currentTx - last.TxBytes) : 0;

                            // Example: 3,000,000 bytes received over 1.5 s gives 2,000,000 bytes
                            // per second.
                            double dlBytesPerSec = rxRawDelta / elapsedSeconds;
                            double ulBytesPerSec = txRawDelta / elapsedSeconds;

                            // These hold bytes per second; FormatSpeedParts converts them to the
                            // chosen unit.
                            dlRate = dlBytesPerSec;
                            ulRate = ulBytesPerSec;
                            dlDelta = rxRawDelta;
                            ulDelta = txRawDelta;

                            // Totals grow only from the second tick after Start onward.
                            if (!_isFirstTick)
                            {
                                _metrics.SessionDownloadedBytes += rxRawDelta;
                                _metrics.SessionUploadedBytes += txRawDelta;
                            }
                        }

                        // Only the adapter sampled on this tick keeps a baseline, so after a
                        // switch to another adapter and back the first delta does not span the
                        // whole gap.
                        _adapterSamples.Clear();
                        _adapterSamples[targetNic.Id] = (currentRx, currentTx);
                    }
                    catch { /* Handle loopback or permission read errors */ }
                }
                else
                {
                    // Nothing was sampled on this tick, so no older baseline may be used later.
                    _adapterSamples.Clear();
                    // The adapter exists but is not up, so its name is shown as disconnected.
                    if (targetNic != null)
                    {
                        adapterName = targetNic.Name;
                        isConnected = false;
                    }
                    else
                    {
                        // With no target at all, the label and the connected flag both depend on
                        // whether any non-virtual adapter is up; both evaluate the same predicate.
                        adapterName = allNics.Any(n => n.OperationalStatus == OperationalStatus.Up && !IsVirtualInterface(n)) ?
                            "Connected" : "Disconnected";
                        isConnected = allNics.Any(n => n.OperationalStatus == OperationalStatus.Up && !IsVirtualInterface(n));
                    }
                }

                // The first tick only establishes a baseline, so its rates are reported as zero
                if (_isFirstTick)
                {
                    // The flag clears on the first tick even when nothing was sampled. A later
                    // tick without a stored baseline still reports zero, because _adapterSamples
                    // is empty then.
                    _isFirstTick = false;
                    dlRate = 0;
                    ulRate = 0;
                    dlDelta = 0;
                    ulDelta = 0;
                }

                // Rates stay in bytes per second in the model; only the display value and unit
                // label depend on _speedUnit.
                var (dlVal, dlUnit) = FormatHelper.FormatSpeedParts(dlRate, _speedUnit);
                var (ulVal, ulUnit) = FormatHelper.FormatSpeedParts(ulRate, _speedUnit);

                _metrics.ElapsedSeconds = elapsedSeconds;
                _metrics.DownloadBytesDelta = dlDelta;
                _metrics.UploadBytesDelta = ulDelta;
                _metrics.DownloadBytesPerSec = dlRate;
                _metrics.UploadBytesPerSec = ulRate;
                _metrics.DownloadValue = dlVal;
                _metrics.DownloadUnit = dlUnit;
                _metrics.UploadValue = ulVal;
                _metrics.UploadUnit = ulUnit;
                // The raw name, or the "Connected", "Disconnected" or "No Network" label, passes
                // through SanitizeAdapterName before display.
                _metrics.ActiveAdapterName = FormatHelper.SanitizeAdapterName(adapterName);

                // When no adapter was chosen, the type comes from a fresh global detection; in
                // "AUTO" mode this repeats the search that just returned nothing.
                if (targetNic != null)
                {
                    _metrics.ConnectionType = GetConnectionType(targetNic);
                }
                else
                {
                    // Get fallback active interface globally for display
                    var fallbackNic = FindActiveInternetInterface(allNics);
                    if (fallbackNic != null)
                    {
                        _metrics.ConnectionType = GetConnectionType(fallbackNic);
                    }
                    else
                    {
                        _metrics.ConnectionType = "Disconnected";
                    }
                }

                _metrics.IsConnected = isConnected;
                _metrics.SpeedDisplayUnit = _speedUnit;

                // Peaks are kept in bytes per second. The zeroed first tick cannot raise them, and
                // ResetSession clears them.
                if (dlRate > _metrics.PeakDownloadBytesPerSec)
                    _metrics.PeakDownloadBytesPerSec = dlRate;
                if (ulRate > _metrics.PeakUploadBytesPerSec)
                    _metrics.PeakUploadBytesPerSec = ulRate;

                // Handlers receive the shared _metrics instance itself.
                SpeedUpdated?.Invoke(_metrics);
            }
            catch (Exception ex)
            {
                _log?.Error("Error during speed monitoring cycle.", ex, nameof(NetworkSpeedMonitorEngine));
            }
        }
    }

    /// <summary>
    /// Wi-Fi and the two Wwanpp types get their own labels. Every other interface, whether it
    /// matches the Ethernet test or not, is reported as "Ethernet".
    /// </summary>
    public static string GetConnectionType(NetworkInterface nic)
    {
        if (nic == null) return "Disconnected";

        if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            return "Wi-Fi";

        if (nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2)
            return "Cellular";

        var descLower = (nic.Description ?? string.Empty).ToLowerInvariant();
        var nameLower = (nic.Name ?? string.Empty).ToLowerInvariant();

        if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
            nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
            nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
            nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
            descLower.Contains("ethernet") ||
            nameLower.Contains("ethernet"))
        {
            return "Ethernet";
        }

        return "Ethernet";
    }

    /// <summary>
    /// Checks if an adapter is virtual or system internal (TAP, WSL, Docker, etc.)
    /// </summary>
    public static bool IsVirtualInterface(NetworkInterface ni)
    {
        // A null adapter counts as virtual, so every search that filters with this method skips
        // it. All matches are case-folded substrings, except "vethernet", which must start the
        // name.
        if (ni == null) return true;
        var desc = (ni.Description ?? string.Empty).ToLowerInvariant();
        var name = (ni.Name ?? string.Empty).ToLowerInvariant();

        return desc.Contains("virtual") ||
               desc.Contains("hyper-v") ||
               desc.Contains("wsl") ||
               desc.Contains("docker") ||
               desc.Contains("virtualbox") ||
               desc.Contains("vmware") ||
               desc.Contains("host-only") ||
               desc.Contains("tap-windows") ||
               desc.Contains("vpn") ||
               desc.Contains("bluetooth") ||
               desc.Contains("wan miniport") ||
               desc.Contains("npcap") ||
               desc.Contains("packet scheduler") ||
               desc.Contains("lightweight filter") ||
               desc.Contains("native mac layer") ||
               desc.Contains("wi-fi direct virtual") ||
               desc.Contains("kernel debug") ||
               desc.Contains("ndiscap") ||
               desc.Contains("teredo") ||
               desc.Contains("isatap") ||
               desc.Contains("pseudo-interface") ||
               desc.Contains("multiplexor") ||
               desc.Contains("wfp") ||
               desc.Contains("qos") ||
               name.StartsWith("vethernet") ||
               name.Contains("docker") ||
               name.Contains("bluetooth") ||
               name.Contains("local area connection*");
    }

    /// <summary>
    /// Finds the primary interface used for internet traffic: first by the local address of a UDP route,
    /// then by the OS internet connection profile, then by physical adapters with a gateway.
    /// </summary>
    public static NetworkInterface? FindActiveInternetInterface(IEnumerable<NetworkInterface>? interfaces = null)
    {
        // The list is materialized because up to three stages enumerate it; with no argument, a
        // fresh enumeration is taken.
        var nics = (interfaces ?? NetworkInterface.GetAllNetworkInterfaces()).ToList();

        try
        {
            // Socket connection to detect local outgoing IP address
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Use public open DNS address and high port to simulate route selection
            socket.Connect("8.8.8.8", 65530);
            // Connecting a UDP socket sends nothing; it only binds the local endpoint that the
            // routing table would use. That endpoint's address identifies the outgoing adapter.
            // Any failure falls through to the next stage.
            var endpoint = socket.LocalEndPoint as IPEndPoint;
            if (endpoint != null && endpoint.Address != null && !endpoint.Address.Equals(IPAddress.Any))
            {
                var targetIp = endpoint.Address;
                // The matching adapter must be up, non-virtual and own exactly that address.
                var match = nics.FirstOrDefault(ni =>
                    ni.OperationalStatus == OperationalStatus.Up &&
                    !IsVirtualInterface(ni) &&
                    ni.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(targetIp)));

                if (match != null)
                    return match;
            }
        }
        catch { /* Fallback for offline machines */ }

        try
        {
            // OS internet connection profile
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile?.NetworkAdapter != null)
            {
                // The GUID's plain string form is compared case-insensitively with the Id as is,
                // wrapped in braces, or as a substring of it.
                var guidStr = profile.NetworkAdapter.NetworkAdapterId.ToString();
                var profileNic = nics.FirstOrDefault(ni =>
                    (ni.Id.Equals(guidStr, StringComparison.OrdinalIgnoreCase) ||
                     ni.Id.Equals("{" + guidStr + "}", StringComparison.OrdinalIgnoreCase) ||
                     ni.Id.IndexOf(guidStr, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    ni.OperationalStatus == OperationalStatus.Up &&
                    !IsVirtualInterface(ni));

                if (profileNic != null)
                    return profileNic;
            }
        }
        catch { /* Connection profile not available */ }

        // Fallback: Physical adapter with gateway (Ethernet before Wi-Fi)
        var upNics = nics.Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                                      ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                      ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                      !IsVirtualInterface(ni))
                          .ToList();

        // The last stage keeps up, non-loopback, non-tunnel, non-virtual adapters that have a
        // non-zero IPv4 gateway. An adapter whose properties throw is treated as having no
        // gateway.
        var withGateway = upNics.Where(ni =>
        {
            try
            {
                return ni.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                                      g.Address.ToString() != "0.0.0.0");
            }
            catch { return false; }
        }).ToList();

        // Among adapters with a gateway, Ethernet (by type or by "Ethernet" in the description)
        // wins, then Wi-Fi, then the first one in enumeration order.
        if (withGateway.Count > 0)
        {
            var ethernetNic = withGateway.FirstOrDefault(ni =>
                ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                (ni.Description ?? string.Empty).IndexOf("Ethernet", StringComparison.OrdinalIgnoreCase) >= 0);

            if (ethernetNic != null) return ethernetNic;

            var wifiNic = withGateway.FirstOrDefault(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
            if (wifiNic != null) return wifiNic;

            return withGateway.First();
        }

        // Without any gateway, the same preference applies over all up adapters but checks fewer
        // Ethernet types. The result is null when no qualifying adapter is up.
        var fallbackEthernet = upNics.FirstOrDefault(ni =>
                ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                (ni.Description ?? string.Empty).IndexOf("Ethernet", StringComparison.OrdinalIgnoreCase) >= 0);

        if (fallbackEthernet == null)
        {
            fallbackEthernet = upNics.FirstOrDefault(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ??
                               upNics.FirstOrDefault();
        }

        return fallbackEthernet;
    }

    public void Dispose()
    {
        // Stops and releases the timer so no further ticks are scheduled.
        _timer.Stop();
        _timer.Dispose();
    }
}
