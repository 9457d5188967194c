/*
 * Runs one shared sampling loop for the widgets. A one-second dispatcher timer is started by the
 * first Acquire and stopped by the last Release. Each tick it reads CPU and RAM, optionally turns
 * per-interface byte counter deltas into speeds, and writes everything into the single Data
 * object. Today's totals come from three sources writing the same two fields: the Windows per-day
 * usage query, live counter deltas, and a text file that is saved periodically and on stop. A
 * background ping supplies latency and jitter, and its consecutive failures also decide the online
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Widgets.Models;
using Windows.Networking.Connectivity;

namespace SpeedMonitor.Widgets.Services
{
    /// <summary>
    /// Shared, reference-counted data pump for desktop widgets. Samples the active network
    /// interfaces, CPU and RAM once a second, tracks today's usage and latency, and publishes
    /// everything to a single shared Data object that all widget instances bind to.
    /// Sampling starts when the first widget acquires the service and stops when the last
    /// one releases it.
    /// </summary>
    public sealed class NetworkMonitorService : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance once, and the private
        /// constructor leaves Instance as the only way to get it.
        /// </summary>
        private static readonly Lazy<NetworkMonitorService> Lazy = new(() => new NetworkMonitorService());
        public static NetworkMonitorService Instance => Lazy.Value;

        /// <summary>
        /// One object for all consumers, so every binding sees the same values and the same chart
        /// history.
        /// </summary>
        public NetworkWidgetData Data { get; } = new NetworkWidgetData();

        // When set, live speeds and online state are supplied by another source instead of the NIC counters.
        public bool IsExternallyFed { get; set; } = true;

        private readonly DispatcherTimer _timer;
        private int _refs;
        /// <summary>
        /// Cumulative received and sent counters from the previous tick, keyed by interface Id,
        /// used to turn running totals into per-tick deltas.
        /// </summary>
        private readonly Dictionary<string, (long Down, long Up)> _lastNicSamples = new();
        private List<NetworkInterface> _nics = new();
        private DateTime _lastSample = DateTime.UtcNow;
        private DateTime _day = DateTime.Today;
        /// <summary>
        /// Counts accepted ticks since Start and drives the modulo schedules in Tick, e.g. ping at
        /// ticks 1, 6, 11 and the OS usage refresh at 1, 16, 31.
        /// </summary>
        private int _tick;

        /// <summary>
        /// Only prepares state and starts background lookups; the timer stays idle until Acquire.
        /// </summary>
        private NetworkMonitorService()
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (_, _) => Tick();
            LoadTodayFallback();
            // Runs on the thread pool; RefreshNics replaces the list reference instead of mutating
            // it, so a loop already iterating the old list is unaffected.
            _ = Task.Run(() => RefreshNics());
            _ = RefreshTodayFromOsAsync();
        }

        /// <summary>Called when a widget starts using the data. The first call starts sampling.</summary>
        public void Acquire()
        {
            // Only the 0 to 1 transition starts sampling; later calls just count.
            if (++_refs == 1) Start();
        }

        /// <summary>Called when the LAST widget is closed/disabled. Stops sampling to free CPU/RAM.</summary>
        public void Release()
        {
            // A Release without a matching Acquire is ignored, so the count never goes below zero.
            if (_refs > 0 && --_refs == 0) Stop();
        }

        private void Start()
        {
            // Clearing old counters makes the first tick after a restart only record baselines
            // instead of reporting bytes moved while stopped as one burst.
            _lastNicSamples.Clear();
            _usage.ResetCpuBaseline();
            _tick = 0;
            // One interval back, so the immediate sample below is not skipped as too close.
            _lastSample = DateTime.UtcNow - _timer.Interval;
            RefreshNics();
            _ = RefreshTodayFromOsAsync(); // Baseline today usage immediately on source start
            Tick(); // One immediate sample so the card isn't stuck at zero for up to a second
            _timer.Start();
        }

        private void Stop()
        {
            _timer.Stop();
            SaveTodayFallback();
        }

        /// <summary>
        /// Same effect as Stop, but the reference count is left as it is.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            SaveTodayFallback();
        }

        /// <summary>
        /// Keeps interfaces that are up and are neither loopback, tunnel nor virtual, then labels
        /// the connection from the active internet interface, else the first kept one, else a
        /// disconnected state. On an exception the previous list and labels stay.
        /// </summary>
        private void RefreshNics()
        {
            try
            {
                _nics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                !NetworkSpeedMonitorEngine.IsVirtualInterface(n))
                    .ToList();

                var active = NetworkSpeedMonitorEngine.FindActiveInternetInterface(_nics);
                if (active != null)
                {
                    Data.ConnectionType = NetworkSpeedMonitorEngine.GetConnectionType(active);
                    Data.ConnectionName = FormatHelper.SanitizeAdapterName(active.Name);
                }
                else if (_nics.Count > 0)
                {
                    var fallback = _nics.First();
                    Data.ConnectionType = NetworkSpeedMonitorEngine.GetConnectionType(fallback);
                    Data.ConnectionName = FormatHelper.SanitizeAdapterName(fallback.Name);
                }
                else
                {
                    Data.ConnectionType = "Disconnected";
                    Data.ConnectionName = "No Network";
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Running byte totals for the tracked day, shared by the OS query, the live deltas and the
        /// fallback file.
        /// </summary>
        private double _todayDown;
        private double _todayUp;
        /// <summary>
        /// Prevents a second OS usage query from starting while one is still awaiting.
        /// </summary>
        private bool _todayOsBusy;

        // Non-blocking hardware counter telemetry
        private readonly SystemUsageSampler _usage = new();

        /// <summary>
        /// Sums bytes received and sent from local midnight to now across the usage entries of the
        /// current internet profile, ignoring roaming and sharing state.
        /// </summary>
        private async Task RefreshTodayFromOsAsync()
        {
            if (_todayOsBusy) return;
            _todayOsBusy = true;
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                if (profile != null)
                {
                    var now = DateTimeOffset.Now;
                    // Midnight is built with the current UTC offset so the range covers the local
                    // calendar day.
                    var startOfDay = new DateTimeOffset(DateTime.Today, now.Offset);

                    var usageStates = new NetworkUsageStates
                    {
                        Roaming = TriStates.DoNotCare,
                        Shared = TriStates.DoNotCare
                    };

                    var usageList = await profile.GetNetworkUsageAsync(startOfDay, now, DataUsageGranularity.PerDay, usageStates);
                    if (usageList != null)
                    {
                        double totalIn = 0;
                        double totalOut = 0;
                        foreach (var usage in usageList)
                        {
                            totalIn += usage.BytesReceived;
                            totalOut += usage.BytesSent;
                        }

                        // A zero report leaves the loaded or accumulated totals alone; e.g. 0 in
                        // and 0 out keeps a file-loaded 500 MB instead of wiping it.
                        if (totalIn > 0 || totalOut > 0)
                        {
                            _todayDown = totalIn;
                            _todayUp = totalOut;
                            Data.TodayDownload = totalIn;
                            Data.TodayUpload = totalOut;
                        }
                    }
                }
            }
            catch { /* ignore, fall back to the local store */ }
            finally { _todayOsBusy = false; }
        }

        private void Tick()
        {
            var now = DateTime.UtcNow;
            // Start sets _lastSample one interval back, so its immediate tick sees about 1 s
            // rather than near zero.
            var elapsed = (now - _lastSample).TotalSeconds;
            _lastSample = now;
            // Ticks closer than 50 ms to the previous one are dropped, yet _lastSample has already
            // moved, so the next tick measures from this moment.
            if (elapsed <= 0.05) return;

            _tick++;

            // Full NIC re-selection every 10 ticks.
            if (_tick % 10 == 0) RefreshNics();

            // WinAPI telemetry sampling
            Data.CpuUsage = SampleCpu();
            Data.RamUsage = SampleRam();

            // Midnight rollover → fresh OS baseline for the new day, then recheck
            // the drifting OS counter every ~15s.
            if (DateTime.Today != _day)
            {
                // The totals are zeroed before the query so the previous day's bytes never carry
                // over, even if the query returns nothing.
                _day = DateTime.Today;
                _todayDown = 0;
                _todayUp = 0;
                _ = RefreshTodayFromOsAsync();
            }
            else if (_tick % 15 == 1)
            {
                _ = RefreshTodayFromOsAsync();
            }

            // Counter sampling runs only when no other source supplies speeds and online state.
            if (!IsExternallyFed)
            {
                double deltaDown = 0, deltaUp = 0;
                var sampled = false;
                foreach (var nic in _nics)
                {
                    try
                    {
                        var stats = nic.GetIPv4Statistics();
                        // Set when at least one interface could be read this tick; it feeds the
                        // online flag below.
                        sampled = true;
                        // An interface seen for the first time only records its baseline and adds
                        // no delta.
                        if (_lastNicSamples.TryGetValue(nic.Id, out var last))
                        {
                            // A counter that went backwards after a reset adds nothing this tick;
                            // the new lower value becomes the baseline below.
                            if (stats.BytesReceived >= last.Down) deltaDown += stats.BytesReceived - last.Down;
                            if (stats.BytesSent >= last.Up) deltaUp += stats.BytesSent - last.Up;
                        }
                        _lastNicSamples[nic.Id] = (stats.BytesReceived, stats.BytesSent);
                    }
                    catch { /* NIC vanished / access error — skip it this tick */ }
                }

                if (deltaDown > 0 || deltaUp > 0)
                {
                    // Seed/advance the OS precise counter with live byte movement
                    _todayDown += deltaDown;
                    _todayUp += deltaUp;
                    Data.TodayDownload = _todayDown;
                    Data.TodayUpload = _todayUp;
                }

                // Online needs a readable interface and fewer than three consecutive ping
                // failures.
                Data.IsOnline = sampled && _pingFails < 3;
                // Bytes per second over the real elapsed time, e.g. 2,500,000 bytes over 1.25 s
                // gives 2,000,000 B/s.
                Data.DownloadSpeed = Data.IsOnline ? deltaDown / elapsed : 0;
                Data.UploadSpeed = Data.IsOnline ? deltaUp / elapsed : 0;
            }

            // Rolling chart history — runs independently of the feed source.
            Data.PushSample();

            // Latency probe — capped at ~1 attempt/5s (never hammered)
            if (_tick % 5 == 1) _ = PingAsync();

            // Persists about every 30 s, at ticks 30, 60 and so on.
            if (_tick % 30 == 0) SaveTodayFallback();
        }

        /// <summary>
        /// Negative means no successful reply yet, so the first reply sets a reference without
        /// changing jitter.
        /// </summary>
        private int _lastPing = -1;
        /// <summary>
        /// Consecutive failures; any successful reply resets it to zero.
        /// </summary>
        private int _pingFails;
        private bool _pingBusy;

        /// <summary>
        /// Sends one echo with a 1000 ms timeout; a call made while another is pending returns at
        /// once. Timeouts, error statuses and exceptions all count as failures.
        /// </summary>
        private async Task PingAsync()
        {
            if (_pingBusy) return;
            _pingBusy = true;
            try
            {
                using var p = new Ping();
                var reply = await p.SendPingAsync("1.1.1.1", 1000);
                if (reply.Status == IPStatus.Success)
                {
                    _pingFails = 0;
                    var ms = (int)reply.RoundtripTime;
                    if (_lastPing >= 0)
                        Data.Jitter = (int)Math.Round(Data.Jitter * 0.7 + Math.Abs(ms - _lastPing) * 0.3);
                    _lastPing = ms;
                    Data.Ping = ms;
                }
                else _pingFails++;
            }
            catch { _pingFails++; }
            finally { _pingBusy = false; }
        }

        #region WinAPI Telemetry

        /// <summary>
        /// The sampler receives the last published CPU value along with the request.
        /// </summary>
        private double SampleCpu() => _usage.SampleCpu(Data.CpuUsage);

        private double SampleRam()
        {
            // If memory cannot be read, the previous RAM value is kept.
            return SystemUsageSampler.TryReadMemory(out _, out _, out var usedPercent) ? usedPercent : Data.RamUsage;
        }
        #endregion

        #region Fallback Usage Store (today-usage.txt)

        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SpeedMonitor", "today-usage.txt");

        /// <summary>
        /// Expects "date|download|upload" and applies it only when the date is today, so an older
        /// day's totals are ignored.
        /// </summary>
        private void LoadTodayFallback()
        {
            try
            {
                if (!File.Exists(StorePath)) return;
                var t = File.ReadAllText(StorePath).Trim().Split('|');
                if (t.Length == 3 && t[0] == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                {
                    _todayDown = double.Parse(t[1], CultureInfo.InvariantCulture);
                    _todayUp = double.Parse(t[2], CultureInfo.InvariantCulture);
                    Data.TodayDownload = _todayDown;
                    Data.TodayUpload = _todayUp;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the tracked day rather than the clock date, so a save made just after midnight but
        /// before Tick rolls over still stores the finished day under its own date.
        /// </summary>
        private void SaveTodayFallback()
        {
            try
            {
                // The text is built on the calling thread, so the background write uses the values
                // as they were at this call; "R" formatting lets the doubles parse back unchanged.
                var content = string.Join("|",
                    _day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    _todayDown.ToString("R", CultureInfo.InvariantCulture),
                    _todayUp.ToString("R", CultureInfo.InvariantCulture));

                _ = Task.Run(() =>
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(StorePath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllText(StorePath, content);
                    }
                    catch { }
                });
            }
            catch { }
        }
        #endregion
    }
}
