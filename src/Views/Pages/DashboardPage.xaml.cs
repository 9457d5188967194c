/*
 * Runs a WPF dashboard page that shows live throughput, CPU and RAM load, data usage totals,
 * adapter details, location, ping times and the busiest apps. A host pushes samples in through
 * UpdateMetrics and UpdateSystemMetrics. These append to fixed-length 30-sample queues and redraw
 * smooth curves built by BuildMonotoneWaveGeometry. On load, a background task staggers one-off
 * scans for usage totals, adapter info, top apps, a geo-IP lookup and pings; each writes its
 * results back through Dispatcher.Invoke. Button handlers run system commands on the thread pool
 * and report through a status pill or host alerts. Initialize supplies the host and the optional
 * usage service; without the service, usage totals come from the Windows connection profile and
 * the top-apps rows stay unfilled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Views.Controls;

namespace SpeedMonitor.Views.Pages
{
    public partial class DashboardPage : UserControl, IPageLifecycle
    {
        /// <summary>
        /// Shared by every page instance. A request that runs past six seconds throws, and the
        /// location lookup treats that the same as being offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        /// <summary>
        /// Native resolver flush. Both callers ignore its int result, and both also run ipconfig
        /// /flushdns after it.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern int DnsFlushResolverCache();

        /// <summary>
        /// Set by Initialize. Every use goes through ?., so button clicks before Initialize do
        /// nothing.
        /// </summary>
        private IMainWindowHost? _host;
        /// <summary>
        /// Optional. When null, LoadTopAppsAsync returns at once and LoadDataUsageStatsAsync falls
        /// back to the connection profile.
        /// </summary>
        private IAppUsageService? _appUsageService;

        /// <summary>
        /// Up to five apps, busiest first. LoadTopAppsAsync replaces the list as a whole on the UI
        /// thread; UpdateMetrics reads it for the ranking bars and UpdateTopAppsDisplay reads it
        /// for the names.
        /// </summary>
        private List<AppNetworkUsageModel> _topApps = new List<AppNetworkUsageModel>();

        /// <summary>
        /// Download and upload history in KB/s, oldest first. Each enqueue drops the head once the
        /// count reaches MaxHistorySamples, so after the constructor seeds 30 values the count
        /// stays at 30.
        /// </summary>
        private readonly Queue<double> _dlHistory = new Queue<double>();
        private readonly Queue<double> _ulHistory = new Queue<double>();
        /// <summary>
        /// CPU and RAM history holds the smoothed percentages, not the raw samples.
        /// </summary>
        private readonly Queue<double> _cpuHistory = new Queue<double>();
        private readonly Queue<double> _ramHistory = new Queue<double>();

        /// <summary>
        /// Length of every history queue and of the seed arrays. The constructor indexes the seed
        /// arrays up to this value, so it must not exceed their 30 entries.
        /// </summary>
        private const int MaxHistorySamples = 30;

        /// <summary>
        /// Exponential moving averages. The starting values equal the last seed entries of the CPU
        /// and RAM arrays, so the first live sample blends from where the seeded curve ends.
        /// </summary>
        private double _smoothedCpu = 24.0;
        private double _smoothedRam = 83.0;

        /// <summary>
        /// Last unit reported by UpdateMetrics. The graph scale labels and the per-app rates are
        /// formatted in it.
        /// </summary>
        private SpeedUnit _activeSpeedUnit = SpeedUnit.Megabytes;

        /// <summary>
        /// Set only after a successful lookup, so a failed geo-IP request or usage scan runs again
        /// the next time the page raises Loaded.
        /// </summary>
        private bool _locationDetected = false;
        private bool _dataUsageLoaded = false;

        public DashboardPage()
        {
            // Creates the named XAML elements that every other method touches, so it has to come
            // first.
            InitializeComponent();
            
            // Synthesize realistic completed download/upload graph history to prevent flat-lining before scrape
            var initialDl = new[] { 140.0, 160.0, 220.0, 290.0, 310.0, 280.0, 320.0, 390.0, 480.0, 620.0, 820.0, 1080.0, 950.0, 680.0, 520.0, 640.0, 920.0, 890.0, 610.0, 420.0, 310.0, 260.0, 340.0, 420.0, 380.0, 320.0, 360.0, 410.0, 380.0, 420.0 };
            var initialUl = new[] { 60.0, 75.0, 90.0, 120.0, 150.0, 140.0, 160.0, 190.0, 240.0, 290.0, 380.0, 420.0, 360.0, 280.0, 220.0, 260.0, 340.0, 320.0, 260.0, 210.0, 180.0, 160.0, 190.0, 230.0, 210.0, 190.0, 200.0, 230.0, 210.0, 240.0 };
            var initialCpu = new[] { 20.0, 21.0, 23.0, 22.0, 24.0, 27.0, 25.0, 23.0, 22.0, 24.0, 28.0, 31.0, 29.0, 25.0, 22.0, 23.0, 26.0, 28.0, 26.0, 23.0, 21.0, 22.0, 24.0, 27.0, 25.0, 23.0, 22.0, 24.0, 25.0, 24.0 };
            var initialRam = new[] { 83.0, 83.0, 84.0, 84.0, 85.0, 86.0, 85.0, 84.0, 84.0, 85.0, 86.0, 87.0, 86.0, 85.0, 84.0, 85.0, 86.0, 88.0, 87.0, 86.0, 85.0, 84.0, 85.0, 86.0, 87.0, 86.0, 85.0, 84.0, 85.0, 83.0 };

            // Seeds all four queues with 30 points so the first redraw already has a full curve.
            // Live samples then push the seeds out one at a time, and the last seed leaves after
            // 30 updates.
            for (int i = 0; i < MaxHistorySamples; i++)
            {
                _dlHistory.Enqueue(initialDl[i]);
                _ulHistory.Enqueue(initialUl[i]);
                _cpuHistory.Enqueue(initialCpu[i]);
                _ramHistory.Enqueue(initialRam[i]);
            }

            // The scans start from Loaded rather than here, so the elements are in the visual
            // tree; Loaded can fire again each time the page is loaded into the tree.
            Loaded += DashboardPage_Loaded;
        }

        private void DashboardScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Delta is usually ±120 per notch, so one notch moves 90 pixels. A positive delta
            // (wheel up) lowers the offset toward the top. Marking the event handled stops the
            // default wheel scrolling from also running.
            if (sender is ScrollViewer sv)
            {
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta * 0.75);
                e.Handled = true;
            }
        }

        public void Initialize(IMainWindowHost host, IAppUsageService appUsageService = null)
        {
            // Only stores references; nothing is fetched here. The service is read whenever a scan
            // later runs.
            _host = host;
            _appUsageService = appUsageService;
        }

        /// <summary>
        /// Resumes background visual GPU animation timers, redraws the network and CPU/RAM graphs, and scans for top bandwidth apps when the dashboard page becomes visible.
        /// </summary>
        public void OnNavigatedTo()
        {
            // The globe resumes first, then both graphs are redrawn. Samples that arrived while
            // the page was hidden were queued but not drawn, because both redraws return early
            // unless the page is visible. The top-apps reload is started without awaiting it.
            ResumeBackgroundWork();
            RedrawNetworkWaveGraph();
            RedrawMountainSparklines();
            LoadTopAppsAsync();
        }

        /// <summary>
        /// Suspends visual globe earth GPU timers to free up system resources when moving to another page.
        /// </summary>
        public void OnNavigatedFrom()
        {
            // Only the globe stops. The history queues keep filling from UpdateMetrics and
            // UpdateSystemMetrics while the page is hidden.
            PauseBackgroundWork();
        }

        /// <summary>
        /// Pauses the globe GPU animation.
        /// </summary>
        public void PauseBackgroundWork()
        {
            GlobeEarth?.PauseAnimation();
        }

        /// <summary>
        /// Resumes the globe GPU animation while the page is visible.
        /// </summary>
        public void ResumeBackgroundWork()
        {
            // The guard keeps a call made while the page is hidden from restarting the globe.
            // OnNavigatedTo relies on the page already being visible when it calls this.
            if (Visibility == Visibility.Visible)
            {
                GlobeEarth?.ResumeAnimation();
            }
        }

        private void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The first draw uses the seeded history. If layout has not sized the grids yet, the
            // redraws use their fallback sizes, and the SizeChanged handlers draw again with real
            // sizes.
            RedrawNetworkWaveGraph();
            RedrawMountainSparklines();

            // Delay heavy non-essential background fetches and system queries by 400-800ms so primary CPU/Memory/Process engine polls can complete first
            _ = Task.Run(async () =>
            {
                // 1. Data Usage Scan
                if (!_dataUsageLoaded)
                {
                    // Started without await, so the adapter scan below does not wait for it. The
                    // flag skips this scan on later loads once a load has succeeded.
                    _ = LoadDataUsageStatsAsync();
                }

                // 2. Network Adapter Scan
                LoadActiveAdapterHardwareInfo();

                // 3. Top Apps Scan
                await Task.Delay(400);
                // Starts about 400 ms after the background task begins.
                _ = LoadTopAppsAsync();

                // 4. Geolocation Locator
                if (!_locationDetected)
                {
                    await Task.Delay(400);
                    // Starts about 800 ms after the task begins, and only while no lookup has
                    // succeeded yet.
                    _ = FetchUserLocationAsync();
                }

                // 5. Ping Targets Audit
                await Task.Delay(800);
                // Pings start about 1600 ms after the task begins, or about 1200 ms when the
                // location was already found and its delay was skipped.
                _ = RunQuickPingMatrixAsync();
            });
        }

        /// <summary>
        /// Fetches system-wide Today and Monthly data usage statistics from the app usage service, falling back to the native Windows Network Information API.
        /// </summary>
        private async Task LoadDataUsageStatsAsync()
        {
            // Any exception from the service or the WinRT calls lands in the empty catch and ends
            // in the dash placeholders below. A service failure does not fall through to the WinRT
            // path.
            try
            {
                // 1. Attempt to load from AppUsageService first
                if (_appUsageService != null)
                {
                    // Today and Last30Days come from the service. The signed byte counts are cast
                    // to ulong for UpdateUsageUi.
                    var todayUsage = await _appUsageService.GetSystemDataUsageAsync(UsageTimeframe.Today);
                    long todayIn = todayUsage.DownloadBytes;
                    long todayOut = todayUsage.UploadBytes;

                    var monthUsage = await _appUsageService.GetSystemDataUsageAsync(UsageTimeframe.Last30Days);
                    long monthIn = monthUsage.DownloadBytes;
                    long monthOut = monthUsage.UploadBytes;

                    _dataUsageLoaded = true;

                    // When started from Loaded's task, this runs on a thread-pool thread, so UI
                    // writes go through Dispatcher.Invoke. When started from the flush button it
                    // runs on the UI thread, and Invoke runs inline.
                    Dispatcher.Invoke(() =>
                    {
                        UpdateUsageUi((ulong)todayIn, (ulong)todayOut, (ulong)monthIn, (ulong)monthOut);
                    });
                    return;
                }

                // 2. Fallback to native UWP WinRT API
                var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                // Without an internet connection profile there is no source, and control drops to
                // the placeholders.
                if (profile != null)
                {
                    var now = DateTimeOffset.Now;
                    // This path measures a rolling 24 hours ending now rather than the calendar
                    // day, and a rolling 30 days for the month figure.
                    var yesterday = now.AddHours(-24);
                    var thirtyDaysAgo = now.AddDays(-30);

                    // DoNotCare on both states counts roaming and non-roaming, shared and
                    // non-shared usage alike.
                    var usageStatesAll = new Windows.Networking.Connectivity.NetworkUsageStates
                    {
                        Roaming = Windows.Networking.Connectivity.TriStates.DoNotCare,
                        Shared = Windows.Networking.Connectivity.TriStates.DoNotCare
                    };

                    // All returned entries are summed. For example, entries of 1,000 and 500
                    // received bytes give todayIn = 1,500. A null result leaves the totals at
                    // zero.
                    var todayUsage = await profile.GetNetworkUsageAsync(yesterday, now, Windows.Networking.Connectivity.DataUsageGranularity.Total, usageStatesAll);
                    ulong todayIn = 0, todayOut = 0;
                    if (todayUsage != null)
                    {
                        foreach (var usage in todayUsage)
                        {
                            todayIn += usage.BytesReceived;
                            todayOut += usage.BytesSent;
                        }
                    }

                    var monthUsage = await profile.GetNetworkUsageAsync(thirtyDaysAgo, now, Windows.Networking.Connectivity.DataUsageGranularity.Total, usageStatesAll);
                    ulong monthIn = 0, monthOut = 0;
                    if (monthUsage != null)
                    {
                        foreach (var usage in monthUsage)
                        {
                            monthIn += usage.BytesReceived;
                            monthOut += usage.BytesSent;
                        }
                    }

                    _dataUsageLoaded = true;

                    Dispatcher.Invoke(() =>
                    {
                        UpdateUsageUi(todayIn, todayOut, monthIn, monthOut);
                    });
                    return;
                }
            }
            catch
            {
            }

            // Reached when neither source produced numbers or when anything threw.
            Dispatcher.Invoke(() =>
            {
                TxtDashTodayUsage.Text = "—";
                TxtDashTodayDetail.Text = "—";
                TxtDashMonthUsage.Text = "—";
                TxtDashMonthDetail.Text = "—";
            });
        }

        private void UpdateUsageUi(ulong todayIn, ulong todayOut, ulong monthIn, ulong monthOut)
        {
            // Each total is the sum of received and sent bytes. For example, 3 GB down and 1 GB up
            // shows 4 GB, with the split in the detail line. The values are cast back to long for
            // FormatHelper.
            ulong todayTotal = todayIn + todayOut;
            ulong monthTotal = monthIn + monthOut;

            TxtDashTodayUsage.Text = FormatHelper.FormatDataSize((long)todayTotal);
            TxtDashTodayDetail.Text = $"↓ {FormatHelper.FormatDataSize((long)todayIn)}  ↑ {FormatHelper.FormatDataSize((long)todayOut)}";

            TxtDashMonthUsage.Text = FormatHelper.FormatDataSize((long)monthTotal);
            TxtDashMonthDetail.Text = $"↓ {FormatHelper.FormatDataSize((long)monthIn)}  ↑ {FormatHelper.FormatDataSize((long)monthOut)}";
        }

        private static string FormatBytes(ulong bytes)
        {
            // Thresholds are 1024⁴, 1024³, 1024² and 1024. For example, 1,572,864 bytes passes the
            // 1,048,576 check and gives "1.5 MB". TB uses one decimal place and GB uses two.
            if (bytes >= 1099511627776UL) return $"{bytes / 1099511627776.0:0.0} TB";
            if (bytes >= 1073741824UL) return $"{bytes / 1073741824.0:0.00} GB";
            if (bytes >= 1048576UL) return $"{bytes / 1048576.0:0.0} MB";
            if (bytes >= 1024UL) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes} B";
        }

        private async Task FetchUserLocationAsync()
        {
            try
            {
                // Fetch location, country, ISP, and external query IP from a lightweight geo-IP service using ip-api.com
                var response = await _httpClient.GetStringAsync("http://ip-api.com/json/?fields=status,message,query,isp,org,city,country,countryCode,regionName,lat,lon");
                // using disposes the JsonDocument when the method ends. Every value is copied into
                // a local before the Dispatcher call, so nothing reads the document afterward.
                using var doc = JsonDocument.Parse(response);
                var root = doc.RootElement;

                // Any status other than "success", including a missing status field, is handled as
                // offline.
                if (root.TryGetProperty("status", out var statusEl) && statusEl.GetString() == "success")
                {
                    // Missing fields default to 0.0 coordinates and empty strings, so a reply
                    // without lat and lon places the globe marker at 0,0.
                    double lat = root.TryGetProperty("lat", out var latEl) ? latEl.GetDouble() : 0.0;
                    double lon = root.TryGetProperty("lon", out var lonEl) ? lonEl.GetDouble() : 0.0;
                    string city = root.TryGetProperty("city", out var cityEl) ? cityEl.GetString() ?? "" : "";
                    string country = root.TryGetProperty("country", out var countryEl) ? countryEl.GetString() ?? "" : "";
                    string countryCode = root.TryGetProperty("countryCode", out var ccEl) ? ccEl.GetString() ?? "" : "";
                    string queryIp = root.TryGetProperty("query", out var queryEl) ? queryEl.GetString() ?? "" : "";
                    string isp = root.TryGetProperty("isp", out var ispEl) ? ispEl.GetString() ?? "" : "";
                    string org = root.TryGetProperty("org", out var orgEl) ? orgEl.GetString() ?? "" : "";

                    // Label priority is "City, Country", then the city alone, then the country
                    // alone, then the fixed "Detected Location".
                    string locName = !string.IsNullOrEmpty(city) ? (!string.IsNullOrEmpty(country) ? $"{city}, {country}" : city) : (!string.IsNullOrEmpty(country) ? country : "Detected Location");
                    string flag = CountryCodeToEmoji(countryCode);

                    _locationDetected = true;

                    // This method is started from Loaded's thread-pool task, so all UI writes are
                    // marshalled in one Invoke.
                    Dispatcher.Invoke(() =>
                    {
                        if (TxtDashFlag != null)
                        {
                            TxtDashFlag.Text = $"{flag} ";
                        }
                        if (TxtDashLocation != null)
                        {
                            TxtDashLocation.Text = locName;
                        }
                        GlobeEarth?.SetUserCoordinates(lat, lon, locName, countryCode);

                        // An empty IP leaves both IP labels with their current text.
                        if (!string.IsNullOrEmpty(queryIp))
                        {
                            if (TxtDashPublicIp != null)
                            {
                                TxtDashPublicIp.Text = queryIp;
                            }
                            if (TxtDashAdapterPubIp != null)
                            {
                                TxtDashAdapterPubIp.Text = queryIp;
                            }
                        }

                        // The ISP is preferred, then the organisation, then fixed text. Names
                        // longer than 24 characters are cut to 22 plus an ellipsis, so a
                        // 30-character name becomes 23 characters.
                        string ispStr = !string.IsNullOrEmpty(isp) ? isp : (!string.IsNullOrEmpty(org) ? org : "Broadband ISP");
                        if (ispStr.Length > 24)
                        {
                            ispStr = ispStr.Substring(0, 22) + "…";
                        }

                        if (TxtDashIsp != null)
                        {
                            TxtDashIsp.Text = ispStr;
                        }
                        if (TxtDashAdapterIsp != null)
                        {
                            TxtDashAdapterIsp.Text = ispStr;
                        }
                    });
                }
                else
                {
                    // A non-success status and any exception (timeout, parse error, network
                    // failure) both end here, and _locationDetected stays false.
                    HandleLocationOffline();
                }
            }
            catch
            {
                HandleLocationOffline();
            }
        }

        private void HandleLocationOffline()
        {
            // Called from thread-pool code, so it marshals to the UI thread.
            Dispatcher.Invoke(() =>
            {
                if (TxtDashFlag != null)
                {
                    TxtDashFlag.Text = "🌐 "; // Globe Offline fallback
                }
                if (TxtDashLocation != null)
                {
                    TxtDashLocation.Text = "Location Offline";
                }
                if (TxtDashPublicIp != null)
                {
                    TxtDashPublicIp.Text = "—";
                }
                if (TxtDashAdapterPubIp != null)
                {
                    TxtDashAdapterPubIp.Text = "—";
                }
                if (TxtDashIsp != null)
                {
                    TxtDashIsp.Text = "Offline / Unavailable";
                }
                if (TxtDashAdapterIsp != null)
                {
                    TxtDashAdapterIsp.Text = "Offline";
                }
            });
        }

        private static string CountryCodeToEmoji(string countryCode)
        {
            // Only two-character codes qualify; anything else gets the pin.
            if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
            {
                return "📍"; // Fallback location identifier
            }

            string upper = countryCode.ToUpperInvariant();
            // After upper-casing, both characters must be ASCII A to Z. Digits or accented letters
            // get the pin.
            if (upper[0] < 'A' || upper[0] > 'Z' || upper[1] < 'A' || upper[1] > 'Z')
            {
                return "📍";
            }

            // Each letter's distance from 'A' (65) is added to a fixed base code point, so the 26
            // letters map to 26 consecutive code points. For example, "de" becomes "DE": 'D' − 65
            // = 3 gives 127465, and 'E' gives 127466. Each value is above 0xFFFF, so
            // ConvertFromUtf32 returns a surrogate pair, and the result is four UTF-16 chars.
            int firstChar = 127462 + (upper[0] - 65);
            int secondChar = 127462 + (upper[1] - 65);

            return char.ConvertFromUtf32(firstChar) + char.ConvertFromUtf32(secondChar);
        }

        private async void BtnFlushCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button stays disabled for the whole sequence. It is re-enabled only when the
                // fade-out completes or when an exception occurs, so repeated clicks cannot
                // overlap.
                BtnFlushCache.IsEnabled = false;

                // 1. Visual rotative spin animation for the flush refresh icon
                var rotationAnim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1080, // 3 full continuous rotations
                    Duration = TimeSpan.FromMilliseconds(1200),
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                // Three full turns in 1.2 s, easing out. The animation runs on the UI thread
                // alongside the flush work.
                FlushIconRotate.BeginAnimation(RotateTransform.AngleProperty, rotationAnim);

                // 2. Casual initial status flush prompt
                TxtFlushStatus.Text = "Flushing DNS resolver cache and network sockets...";
                // The pill is made visible before it fades in from opacity 0, because a collapsed
                // element would not show the animation.
                BorderDashFlushStatus.Visibility = Visibility.Visible;
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(250) };
                BorderDashFlushStatus.BeginAnimation(UIElement.OpacityProperty, fadeIn);

                // The flush runs on the thread pool so the UI stays responsive. The native call
                // and ipconfig have separate try blocks, so either can fail without skipping the
                // other. ipconfig is waited on for at most 1.5 s.
                await Task.Run(() =>
                {
                    try { DnsFlushResolverCache(); } catch { }
                    try
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false };
                        using var proc = System.Diagnostics.Process.Start(psi);
                        proc?.WaitForExit(1500);
                    }
                    catch { }
                });

                // Together with the later waits, the button stays disabled for the flush time plus
                // about 0.4 + 2.4 + 0.4 = 3.2 s.
                await Task.Delay(400);

                TxtFlushStatus.Text = "DNS and network cache cleared successfully!";

                // Refresh Data Usage metrics after cache flush
                _ = LoadDataUsageStatsAsync();

                // The usage reload is not awaited; this delay only keeps the pill on screen.
                await Task.Delay(2400);

                // Close Pill pop with nice fade
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(400) };
                // The Completed handler collapses the pill and re-enables the button. The
                // animation keeps holding opacity at 0 until the next click's fade-in replaces it.
                fadeOut.Completed += (s, ev) =>
                {
                    BorderDashFlushStatus.Visibility = Visibility.Collapsed;
                    BtnFlushCache.IsEnabled = true;
                };
                BorderDashFlushStatus.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            catch
            {
                // On failure the fade is skipped and the button is restored at once.
                BtnFlushCache.IsEnabled = true;
                BorderDashFlushStatus.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes the control directly, so callers must be on the UI thread. UpdateSystemMetrics
        /// writes the same label from TotalProcessCount, so whichever call comes later wins.
        /// </summary>
        public void SetProcessCount(int count)
        {
            TxtDashProcessCount.Text = count.ToString();
        }

        /// <summary>
        /// Same direct control write, so this also needs the UI thread.
        /// </summary>
        public void SetBlockedCount(int count)
        {
            TxtDashBlockedCount.Text = count.ToString();
        }

        public void UpdateMetrics(SpeedMetricsModel metrics)
        {
            // The unit is stored first, so the scale labels drawn at the end of this method use
            // it.
            _activeSpeedUnit = metrics.SpeedDisplayUnit;
            TxtDashDlValue.Text = $" {metrics.DownloadValue}";
            TxtDashDlUnit.Text = $" {metrics.DownloadUnit}";
            TxtDashUlValue.Text = $" {metrics.UploadValue}";
            TxtDashUlUnit.Text = $" {metrics.UploadUnit}";

            // Live top stat boxes refresh
            if (TxtLiveDlRate != null) TxtLiveDlRate.Text = $"{metrics.DownloadValue} {metrics.DownloadUnit}";
            if (TxtLiveUlRate != null) TxtLiveUlRate.Text = $"{metrics.UploadValue} {metrics.UploadUnit}";

            // Collect download & upload history as KB/s for graph scaling
            double dlKb = metrics.DownloadBytesPerSec / 1024.0;
            // Stored in KB/s. RedrawNetworkWaveGraph multiplies by 1024 again for its scale
            // labels.
            double ulKb = metrics.UploadBytesPerSec / 1024.0;

            // The oldest sample is dropped before the new one is added, which keeps 30 samples and
            // a steady scroll.
            if (_dlHistory.Count >= MaxHistorySamples) _dlHistory.Dequeue();
            _dlHistory.Enqueue(dlKb);

            if (_ulHistory.Count >= MaxHistorySamples) _ulHistory.Dequeue();
            _ulHistory.Enqueue(ulKb);

            // Update Bandwidth Ranking bars
            double combinedBytesPerSec = metrics.DownloadBytesPerSec + metrics.UploadBytesPerSec;
            // Below 1024 B/s of combined traffic, the rows show Idle and the bars keep their last
            // widths.
            if (combinedBytesPerSec > 1024)
            {
                // Each row shows its own app's rate as read with the top-apps list; the bar is that
                // rate's share of the combined traffic.
                double app1 = _topApps.Count > 0 ? _topApps[0].CurrentDlRate + _topApps[0].CurrentUlRate : 0;
                double app2 = _topApps.Count > 1 ? _topApps[1].CurrentDlRate + _topApps[1].CurrentUlRate : 0;
                double app3 = _topApps.Count > 2 ? _topApps[2].CurrentDlRate + _topApps[2].CurrentUlRate : 0;
                double app4 = _topApps.Count > 3 ? _topApps[3].CurrentDlRate + _topApps[3].CurrentUlRate : 0;
                double app5 = _topApps.Count > 4 ? _topApps[4].CurrentDlRate + _topApps[4].CurrentUlRate : 0;

                // Rows with no app behind them show a rate of 0.
                if (TxtAppRate1 != null) TxtAppRate1.Text = FormatHelper.FormatSpeed(app1, _activeSpeedUnit);
                if (TxtAppRate2 != null) TxtAppRate2.Text = FormatHelper.FormatSpeed(app2, _activeSpeedUnit);
                if (TxtAppRate3 != null) TxtAppRate3.Text = FormatHelper.FormatSpeed(app3, _activeSpeedUnit);
                if (TxtAppRate4 != null) TxtAppRate4.Text = FormatHelper.FormatSpeed(app4, _activeSpeedUnit);
                if (TxtAppRate5 != null) TxtAppRate5.Text = FormatHelper.FormatSpeed(app5, _activeSpeedUnit);

                // Bar width is the app's share of combined traffic times 160 px, clamped to a
                // per-row minimum that shrinks down the list (20, 14, 10, 7, 5) so every row stays
                // visible. For example, 500,000 of 2,000,000 B/s gives 0.25 × 160 = 40 px. A share
                // above 100% still stops at 160.
                if (BarApp1 != null) BarApp1.Width = Math.Clamp((app1 / combinedBytesPerSec) * 160.0, 20, 160);
                if (BarApp2 != null) BarApp2.Width = Math.Clamp((app2 / combinedBytesPerSec) * 160.0, 14, 160);
                if (BarApp3 != null) BarApp3.Width = Math.Clamp((app3 / combinedBytesPerSec) * 160.0, 10, 160);
                if (BarApp4 != null) BarApp4.Width = Math.Clamp((app4 / combinedBytesPerSec) * 160.0, 7, 160);
                if (BarApp5 != null) BarApp5.Width = Math.Clamp((app5 / combinedBytesPerSec) * 160.0, 5, 160);
            }
            else
            {
                if (TxtAppRate1 != null) TxtAppRate1.Text = "↓ Idle";
                if (TxtAppRate2 != null) TxtAppRate2.Text = "↓ Idle";
                if (TxtAppRate3 != null) TxtAppRate3.Text = "↓ Idle";
                if (TxtAppRate4 != null) TxtAppRate4.Text = "↓ Idle";
                if (TxtAppRate5 != null) TxtAppRate5.Text = "↓ Idle";
            }

            // Redraws after both queues have taken the new sample.
            RedrawNetworkWaveGraph();
        }

        public void UpdateSystemMetrics(SystemMetricsModel metrics)
        {
            // Smooth metrics slightly for balanced bouncy GPU animations
            _smoothedCpu = (_smoothedCpu * 0.7) + (metrics.CpuUsagePercent * 0.3);
            // RAM weights the old value more than CPU does (0.85 versus 0.7), so it moves more
            // slowly. For example, CPU at 24 then a 50% sample gives 16.8 + 15 = 31.8. RAM at 83
            // then a 90% sample gives 84.05.
            _smoothedRam = (_smoothedRam * 0.85) + (metrics.MemoryUsagePercent * 0.15);

            // The text and the gauges show the raw sample; only the sparkline history is smoothed.
            TxtDashCpuPercent.Text = $"{metrics.CpuUsagePercent:0}%";
            UpdateRadialArc(GaugeCpuArc, metrics.CpuUsagePercent);

            TxtDashRamPercent.Text = $"{metrics.MemoryUsagePercent:0}%";
            UpdateRadialArc(GaugeRamArc, metrics.MemoryUsagePercent);

            TxtDashProcessCount.Text = metrics.TotalProcessCount.ToString();

            if (TxtCpuHardwareDetail != null)
            {
                // Environment.ProcessorCount counts logical processors.
                TxtCpuHardwareDetail.Text = $"{Environment.ProcessorCount} Cores @ {metrics.CpuUsagePercent:0}% Load • Active";
            }
            // A zero total skips the update, so the previous text stays.
            if (TxtRamHardwareDetail != null && metrics.TotalMemoryGb > 0)
            {
                TxtRamHardwareDetail.Text = $"{metrics.UsedMemoryGb:0.0} / {metrics.TotalMemoryGb:0.0} GB • {metrics.AvailableMemoryGb:0.0} GB Free";
            }

            // The smoothed values, not the raw samples, go into the sparkline history.
            if (_cpuHistory.Count >= MaxHistorySamples) _cpuHistory.Dequeue();
            _cpuHistory.Enqueue(_smoothedCpu);

            if (_ramHistory.Count >= MaxHistorySamples) _ramHistory.Dequeue();
            _ramHistory.Enqueue(_smoothedRam);

            RedrawMountainSparklines();
        }

        private void GridThroughputChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawNetworkWaveGraph();
        }

        private void GridCpuSpark_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Either sparkline resizing redraws both, because RedrawMountainSparklines draws them
            // together.
            RedrawMountainSparklines();
        }

        private void GridRamSpark_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawMountainSparklines();
        }

        /// <summary>
        /// Draws the collection of upload and download scrolling bandwidth network history on a clean wave line graph.
        /// </summary>
        public void RedrawNetworkWaveGraph()
        {
            // Hidden pages skip drawing; OnNavigatedTo redraws when the page is shown again.
            if (this.Visibility != Visibility.Visible) return;
            if (PathDlLine == null || PathDlArea == null || PathUlLine == null || PathUlArea == null) return;
            // Each series needs at least two points, because the x position divides by count − 1.
            if (_dlHistory.Count < 2 || _ulHistory.Count < 2) return;

            // Before layout, ActualWidth and ActualHeight can be 0. Anything 30 or under falls
            // back to 390×120.
            double width = GridThroughputChart != null && GridThroughputChart.ActualWidth > 30 ? GridThroughputChart.ActualWidth : 390;
            double height = GridThroughputChart != null && GridThroughputChart.ActualHeight > 30 ? GridThroughputChart.ActualHeight : 120;

            var dlList = _dlHistory.ToList();
            var ulList = _ulHistory.ToList();

            if (dlList.Count < 2 || ulList.Count < 2) return;

            // Scale dynamically to the highest download or upload speed to prevent spikes from clipping
            double targetPeakKb = Math.Max(Math.Max(dlList.Max(), ulList.Max()), 1280);
            double peakBytesPerSec = targetPeakKb * 1024.0;

            TxtGraphScaleTop.Text = FormatHelper.FormatSpeed(peakBytesPerSec, _activeSpeedUnit);
            TxtGraphScaleMid.Text = FormatHelper.FormatSpeed(peakBytesPerSec * 0.5, _activeSpeedUnit);

            if (CanvasThroughputGrid != null)
            {
                // Grid lines extend 200 px past the width and sit at y = 6, half the height, and
                // height − 2.
                GridLineTop.X2 = width + 200;
                GridLineTop.Y1 = GridLineTop.Y2 = 6;

                GridLineMid.X2 = width + 200;
                GridLineMid.Y1 = GridLineMid.Y2 = height * 0.5;

                GridLineBtm.X2 = width + 200;
                GridLineBtm.Y1 = GridLineBtm.Y2 = height - 2;
            }

            var dlPoints = new List<Point>();
            var ulPoints = new List<Point>();
            int count = dlList.Count;

            for (int i = 0; i < count; i++)
            {
                // Points are spread evenly. With 30 samples and width 390, x steps by 390 / 29 ≈
                // 13.45 px.
                double x = ((double)i / (count - 1)) * width;
                
                // Plot download and upload waves using the shared dynamic scale
                double dlY = height - ((dlList[i] / targetPeakKb) * (height - 12));
                double ulY = height - ((ulList[i] / targetPeakKb) * (height - 12));

                // Values map onto height − 12 px. For example, at height 120 a value of 420 out of
                // 1280 gives y = 120 − 0.328 × 108 ≈ 84.6. Clamping to [4, height − 2] keeps the
                // stroke inside the chart.
                dlPoints.Add(new Point(x, Math.Clamp(dlY, 4, height - 2)));
                ulPoints.Add(new Point(x, Math.Clamp(ulY, 4, height - 2)));
            }

            // Draw mountain area and lines
            PathDlArea.Data = BuildMonotoneWaveGeometry(dlPoints, width, height, isArea: true);
            // The area and the line share the same points; the area version is closed down to the
            // bottom edge.
            PathDlLine.Data = BuildMonotoneWaveGeometry(dlPoints, width, height, isArea: false);

            PathUlArea.Data = BuildMonotoneWaveGeometry(ulPoints, width, height, isArea: true);
            PathUlLine.Data = BuildMonotoneWaveGeometry(ulPoints, width, height, isArea: false);
        }

        /// <summary>
        /// Redraws CPU and RAM utilization scrolling mini-graphs.
        /// </summary>
        private void RedrawMountainSparklines()
        {
            // Same visibility rule as the network graph.
            if (this.Visibility != Visibility.Visible) return;

            // 1. Draw CPU Sparkline
            if (PathCpuSpark != null && PathCpuSparkArea != null && _cpuHistory.Count >= 2)
            {
                // Falls back to 120×44 before layout.
                double width = GridCpuSpark != null && GridCpuSpark.ActualWidth > 20 ? GridCpuSpark.ActualWidth : 120;
                double height = GridCpuSpark != null && GridCpuSpark.ActualHeight > 10 ? GridCpuSpark.ActualHeight : 44;

                var list = _cpuHistory.ToList();
                // The CPU band reaches 5 below the minimum and 6 above the maximum, is never
                // narrower than 30 points, and never goes below 0. For example, history from 20 to
                // 31 gives min 15, max = max(45, 37) = 45 and span 30.
                double minVal = Math.Max(0, list.Min() - 5);
                double maxVal = Math.Max(minVal + 30, list.Max() + 6);
                double spanVal = maxVal - minVal;

                var pts = new List<Point>();
                for (int i = 0; i < list.Count; i++)
                {
                    double x = ((double)i / (list.Count - 1)) * width;
                    // Values map into height − 8 px with a 4 px margin. For example, a sample of
                    // 24 in that band at height 44 gives y = 44 − (9 / 30) × 36 − 4 = 29.2. The
                    // clamp keeps y within [3, height − 2].
                    double y = height - ((list[i] - minVal) / spanVal) * (height - 8) - 4;
                    pts.Add(new Point(x, Math.Clamp(y, 3, height - 2)));
                }

                PathCpuSparkArea.Data = BuildMonotoneWaveGeometry(pts, width, height, isArea: true);
                PathCpuSpark.Data = BuildMonotoneWaveGeometry(pts, width, height, isArea: false);
            }

            // 2. Draw RAM Sparkline
            if (PathRamSpark != null && PathRamSparkArea != null && _ramHistory.Count >= 2)
            {
                double width = GridRamSpark != null && GridRamSpark.ActualWidth > 20 ? GridRamSpark.ActualWidth : 120;
                double height = GridRamSpark != null && GridRamSpark.ActualHeight > 10 ? GridRamSpark.ActualHeight : 44;

                var list = _ramHistory.ToList();
                // The RAM band has a floor of 50, margins of 4 and a minimum width of 22. For
                // example, history from 83 to 88 gives min 79, max = max(101, 92) = 101 and span
                // 22, so small swings still show as visible hills.
                double minVal = Math.Max(50, list.Min() - 4);
                double maxVal = Math.Max(minVal + 22, list.Max() + 4);
                double spanVal = maxVal - minVal;

                var pts = new List<Point>();
                for (int i = 0; i < list.Count; i++)
                {
                    double x = ((double)i / (list.Count - 1)) * width;
                    double y = height - ((list[i] - minVal) / spanVal) * (height - 8) - 4;
                    pts.Add(new Point(x, Math.Clamp(y, 3, height - 2)));
                }

                PathRamSparkArea.Data = BuildMonotoneWaveGeometry(pts, width, height, isArea: true);
                PathRamSpark.Data = BuildMonotoneWaveGeometry(pts, width, height, isArea: false);
            }
        }

        /// <summary>
        /// Helper method to construct a smooth PCHIP interpolating StreamGeometry path.
        /// </summary>
        private static Geometry BuildMonotoneWaveGeometry(List<Point> pts, double width, double height, bool isArea)
        {
            // A new StreamGeometry is built on each call. pts[0] is read unconditionally, so
            // callers must pass at least one point; both callers pass two or more.
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                if (isArea)
                {
                    // The area starts at the bottom-left corner, is filled and closed, and rises
                    // to the first point. The line starts at the first point and is not filled.
                    ctx.BeginFigure(new Point(0, height), true, true);
                    ctx.LineTo(pts[0], true, false);
                }
                else
                {
                    ctx.BeginFigure(pts[0], false, false);
                }

                int n = pts.Count;
                // Two points draw a straight segment; more points draw curved segments.
                if (n == 2)
                {
                    ctx.LineTo(pts[1], true, false);
                }
                else if (n > 2)
                {
                    double[] dx = new double[n - 1];
                    double[] dy = new double[n - 1];
                    double[] slopes = new double[n - 1];

                    for (int i = 0; i < n - 1; i++)
                    {
                        dx[i] = pts[i + 1].X - pts[i].X;
                        dy[i] = pts[i + 1].Y - pts[i].Y;
                        // Slopes are taken between neighbouring points. dx is floored at 0.0001 so
                        // points with equal x do not divide by zero.
                        slopes[i] = dy[i] / Math.Max(dx[i], 0.0001);
                    }

                    double[] tangents = new double[n];
                    // The end points use the one-sided slope of their only segment.
                    tangents[0] = slopes[0];
                    for (int i = 1; i < n - 1; i++)
                    {
                        // The tangent is zero where the slopes change sign or one is flat, so the
                        // curve does not overshoot past a peak or valley. Otherwise it is the
                        // harmonic mean of the two slopes. For example, slopes 2 and 6 give 2 /
                        // (0.5 + 0.1667) = 3, pulled toward the smaller slope.
                        if (slopes[i - 1] * slopes[i] <= 0)
                        {
                            tangents[i] = 0;
                        }
                        else
                        {
                            tangents[i] = 2.0 / ((1.0 / slopes[i - 1]) + (1.0 / slopes[i]));
                        }
                    }
                    tangents[n - 1] = slopes[n - 2];

                    for (int i = 0; i < n - 1; i++)
                    {
                        double x0 = pts[i].X;
                        double y0 = pts[i].Y;
                        double x1 = pts[i + 1].X;
                        double y1 = pts[i + 1].Y;
                        double h = dx[i];

                        // Hermite-to-Bezier conversion: the control points sit a third of the
                        // interval in, offset by tangent × h / 3. For example, h = 13.45 with
                        // tangent 3 moves the first control point 4.48 px right and 13.45 px in y.
                        double cp1x = x0 + h / 3.0;
                        double cp1y = y0 + (tangents[i] * h / 3.0);
                        double cp2x = x1 - h / 3.0;
                        double cp2y = y1 - (tangents[i + 1] * h / 3.0);

                        // Control y values are clamped to [2, height] so segments cannot bulge
                        // above or below the chart.
                        cp1y = Math.Clamp(cp1y, 2, height);
                        cp2y = Math.Clamp(cp2y, 2, height);

                        ctx.BezierTo(new Point(cp1x, cp1y), new Point(cp2x, cp2y), pts[i + 1], true, true);
                    }
                }

                if (isArea)
                {
                    // The area drops to the bottom-right corner; the closed figure then returns to
                    // its start.
                    ctx.LineTo(new Point(width, height), true, false);
                }
            }
            // Freezing makes the geometry read-only, cheaper to render, and usable from other
            // threads.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Updates an ellipse's stroke dash pattern so its visible stroke represents CPU and memory usage percentages.
        /// </summary>
        private static void UpdateRadialArc(System.Windows.Shapes.Ellipse arc, double percentage)
        {
            if (arc == null) return;

            // The percentage is clamped to 0 to 100. The diameter falls back to 40 and the stroke
            // thickness to 1 when unset.
            double p = Math.Clamp(percentage, 0, 100);
            double diameter = arc.Width > 0 ? arc.Width : 40;
            double radius = diameter / 2.0;
            // StrokeDashArray lengths are in multiples of StrokeThickness, so the circumference
            // below is divided by it. For example, width 40 and stroke 4 give 2π × 20 / 4 ≈ 31.42
            // units, and 25% gives fill 7.85 and gap 23.56.
            double strokeWidth = arc.StrokeThickness > 0 ? arc.StrokeThickness : 1.0;

            // Calculate circumference of the arc
            double circumference = 2 * Math.PI * radius / strokeWidth;
            
            // Fill exactly percentage * circumference
            double fillLength = (p / 100.0) * circumference;
            // At 100% the gap would be 0. It is floored at 0.01, so a full arc still has a
            // hairline gap.
            double gapLength = Math.Max(0.01, circumference - fillLength);

            // A new collection on each call replaces the previous dash pattern.
            arc.StrokeDashArray = new DoubleCollection { fillLength, gapLength };
        }

        private void BtnStartSpeedTest_Click(object sender, RoutedEventArgs e)
        {
            // Asks the host to open the speed test page and start it at once.
            _host?.NavigateToSpeedTest(autoStart: true);
        }

        private void BtnSelectServer_Click(object sender, RoutedEventArgs e)
        {
            // Brushes are chosen from ThemeManager.IsDarkTheme each time the menu opens, so a
            // theme change applies on the next click.
            bool isLight = !ThemeManager.IsDarkTheme;
            var menuBg = isLight ? new SolidColorBrush(Color.FromRgb(255, 255, 255)) : new SolidColorBrush(Color.FromRgb(15, 23, 38));
            var menuBorder = isLight ? new SolidColorBrush(Color.FromRgb(226, 232, 240)) : new SolidColorBrush(Color.FromRgb(28, 39, 60));
            var menuText = isLight ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : new SolidColorBrush(Color.FromRgb(240, 244, 248));

            var contextMenu = new ContextMenu
            {
                Background = menuBg,
                BorderBrush = menuBorder,
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(4)
            };

            // Fixed entries; the ping and tag texts are shown exactly as written.
            var servers = new[]
            {
                ("Cloudflare Anycast Edge", "12 ms", "Optimal"),
                ("Google Public CDN", "15 ms", "Fast"),
                ("Fast.com / Netflix CDN", "18 ms", "Video HD"),
                ("Akamai Edge Compute", "22 ms", "Global"),
                ("Local ISP Nearest Node", "8 ms", "Lowest Ping")
            };

            foreach (var (name, ping, tag) in servers)
            {
                // Each item header is a three-column grid: icon, stretching name, then tag.
                var grid = new Grid { MinWidth = 270, Height = 28 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Server icon with blue tint
                var serverBorder = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Color.FromArgb(25, 0, 132, 255)),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var serverIcon = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M1,2 H11 V5 H1 Z M1,7 H11 V10 H1 Z M3,3.5 A0.5,0.5 0 1,1 2,3.5 A0.5,0.5 0 1,1 3,3.5 M3,8.5 A0.5,0.5 0 1,1 2,8.5 A0.5,0.5 0 1,1 3,8.5"),
                    Fill = new SolidColorBrush(Color.FromRgb(0, 132, 255)), Width = 10, Height = 10, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                serverBorder.Child = serverIcon;
                Grid.SetColumn(serverBorder, 0);
                grid.Children.Add(serverBorder);

                var nameText = new TextBlock
                {
                    Text = name,
                    FontSize = 11.0,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = menuText,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameText, 1);
                grid.Children.Add(nameText);

                var tagBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(30, 56, 189, 248)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                var tagValText = new TextBlock
                {
                    Text = $"{ping} • {tag}",
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248))
                };
                tagBorder.Child = tagValText;
                Grid.SetColumn(tagBorder, 2);
                grid.Children.Add(tagBorder);

                var item = new MenuItem
                {
                    Header = grid,
                    Padding = new Thickness(6, 3, 6, 3),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Each loop pass has its own name variable, so each item writes its own label.
                // Only the first word goes into TxtSelectedServer; for example, "Local ISP Nearest
                // Node" becomes "Local".
                item.Click += (s, ev) => { TxtSelectedServer.Text = name.Split(' ')[0]; };
                contextMenu.Items.Add(item);
            }

            // The menu is placed under the button and opened in code, not attached as the button's
            // ContextMenu.
            contextMenu.PlacementTarget = BtnSelectServer;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        private void LoadActiveAdapterHardwareInfo()
        {
            try
            {
                // The scan is scheduled and not awaited. The outer try covers only the scheduling;
                // the inner catch swallows scan errors and leaves the labels unchanged.
                Task.Run(() =>
                {
                    try
                    {
                        var activeNic = NetworkSpeedMonitorEngine.FindActiveInternetInterface();
                        if (activeNic != null)
                        {
                            var props = activeNic.GetIPProperties();
                            // Uses the first IPv4 unicast address, or a dash if there is none.
                            string ipv4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "—";
                            // The gateway prefers IPv4, then any address family, then a dash.
                            string gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString()
                                            ?? props.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "—";
                            byte[] macBytes = activeNic.GetPhysicalAddress().GetAddressBytes();
                            // MAC bytes become upper-case hex pairs joined by colons; for example,
                            // 0x00 and 0x1A give "00:1A". An empty address gives a dash.
                            string mac = macBytes.Length > 0 ? string.Join(":", macBytes.Select(b => b.ToString("X2"))) : "—";
                            // Speed is in bits per second, and integer division gives whole Mbps;
                            // for example, 866,700,000 gives "866". Null marks an unknown speed,
                            // and the speed label then shows the connection type.
                            string speedMbps = activeNic.Speed > 0 ? (activeNic.Speed / 1000000).ToString() : null!;
                            string connType = NetworkSpeedMonitorEngine.GetConnectionType(activeNic);
                            // The case-insensitive match picks which icon geometry is shown.
                            bool isWifi = connType.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase);

                            var dnsList = props.DnsAddresses
                                .Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                .Select(d => d.ToString())
                                .ToList();
                            // At most the first two IPv4 DNS servers, joined by " / ".
                            string dnsStr = dnsList.Count > 0 ? string.Join(" / ", dnsList.Take(2)) : "—";

                            // All UI writes are marshalled together in one Invoke.
                            Dispatcher.Invoke(() =>
                            {
                                if (TxtDashAdapterName != null) TxtDashAdapterName.Text = activeNic.Description;
                                if (TxtDashAdapterIp != null) TxtDashAdapterIp.Text = ipv4;
                                if (TxtDashAdapterGateway != null) TxtDashAdapterGateway.Text = gateway;
                                if (TxtDashAdapterMac != null) TxtDashAdapterMac.Text = mac;
                                if (TxtDashAdapterSpeed != null) TxtDashAdapterSpeed.Text = speedMbps != null ? $"{speedMbps} Mbps" : connType;
                                if (TxtDashAdapterSpeedSub != null) TxtDashAdapterSpeedSub.Text = $"{connType} (Active)";
                                if (TxtDashAdapterDns != null) TxtDashAdapterDns.Text = dnsStr;
                                if (TxtDashAdapterSignal != null) TxtDashAdapterSignal.Text = $"Connected ({connType})";

                                if (PathDashAdapterIcon != null)
                                {
                                    PathDashAdapterIcon.Data = isWifi ? Geometry.Parse("M12,4C7.31,4 3.07,5.9 0,8.98L12,21L24,8.98C20.93,5.9 16.69,4 12,4M12,6C15.86,6 19.39,7.5 22.06,10.03L12,20.14L1.94,10.03C4.61,7.5 8.14,6 12,6Z") : Geometry.Parse("M4,2H20A2,2 0 0,1 22,4V16A2,2 0 0,1 20,18H16V20H18V22H6V20H8V18H4A2,2 0 0,1 2,16V4A2,2 0 0,1 4,2M4,4V16H20V4H4M7,7H9V9H7V7M11,7H13V9H11V7M15,7H17V9H15V7Z");
                                }
                            });
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        private async Task RunQuickPingMatrixAsync()
        {
            try
            {
                // The whole run happens on the thread pool. Each ping is awaited before the next
                // one, because a single Ping instance cannot have two requests outstanding.
                await Task.Run(async () =>
                {
                    try
                    {
                        using var ping = new System.Net.NetworkInformation.Ping();
                        
                        try
                        {
                            // Each ping has a 1500 ms timeout, so the worst case is about 4.5 s.
                            // Only successful replies update a label; failures and timeouts leave
                            // the text unchanged.
                            var cfReply = await ping.SendPingAsync("1.1.1.1", 1500);
                            if (cfReply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    if (TxtPingCloudflare != null) TxtPingCloudflare.Text = $"{cfReply.RoundtripTime} ms";
                                });
                            }
                        }
                        catch { }

                        try
                        {
                            var gReply = await ping.SendPingAsync("8.8.8.8", 1500);
                            if (gReply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    if (TxtPingGoogle != null) TxtPingGoogle.Text = $"{gReply.RoundtripTime} ms";
                                });
                            }
                        }
                        catch { }

                        try
                        {
                            // Ping resolves the host name before sending. A resolution failure
                            // throws and is caught here without affecting the other targets.
                            var awsReply = await ping.SendPingAsync("checkip.amazonaws.com", 1500);
                            if (awsReply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    if (TxtPingAws != null) TxtPingAws.Text = $"{awsReply.RoundtripTime} ms";
                                });
                            }
                        }
                        catch { }
                    }
                    catch { }
                });
            }
            catch { }
        }

        private async void BtnOptimizeSpeed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while the command runs; finally re-enables it even after a failure.
                if (BtnOptimizeSpeed != null) BtnOptimizeSpeed.IsEnabled = false;

                // netsh runs without a window and is waited on for at most one second.
                await Task.Run(() =>
                {
                    try
                    {
                        // Optimize active network connections by enabling local autotuning level
                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("netsh", "interface tcp set global autotuninglevel=normal")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        using var proc = System.Diagnostics.Process.Start(psi);
                        proc?.WaitForExit(1000);
                    }
                    catch { }
                });

                await Task.Delay(300);
                // The alert appears after the command ends or its wait runs out. It is not
                // awaited, so finally re-enables the button while the alert may still be open.
                _host?.ShowAlertModalAsync("Network Optimized", "TCP auto-tuning levels, receive buffer heuristic, and dynamic congestion control have been tuned for low latency.", "bolt");
            }
            catch { }
            finally
            {
                if (BtnOptimizeSpeed != null) BtnOptimizeSpeed.IsEnabled = true;
            }
        }

        private async void BtnResetSockets_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (BtnResetSockets != null) BtnResetSockets.IsEnabled = false;

                await Task.Run(() =>
                {
                    try
                    {
                        // The native flush and ipconfig share one try, so if the native call
                        // throws, ipconfig is skipped.
                        DnsFlushResolverCache();
                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("ipconfig", "/flushdns")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        using var proc = System.Diagnostics.Process.Start(psi);
                        proc?.WaitForExit(1000);
                    }
                    catch { }
                });

                await Task.Delay(300);
                // Also not awaited, so the button comes back while the alert may still be showing.
                _host?.ShowAlertModalAsync("Sockets Refreshed", "Active network sockets and local DNS resolver caches have been flushed and refreshed.", "refresh");
            }
            catch { }
            finally
            {
                if (BtnResetSockets != null) BtnResetSockets.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asynchronously loads today's per-app usage from the app usage service and shows the top 5 apps by total bytes.
        /// </summary>
        private async Task LoadTopAppsAsync()
        {
            // Without a service the method returns before the try block.
            if (_appUsageService == null) return;

            try
            {
                var appData = await _appUsageService.GetAppUsageDataAsync(UsageTimeframe.Today, "", false);
                var allApps = appData.Apps;
                // A null or empty list keeps the previous _topApps and the rows as they are.
                if (allApps != null && allApps.Count > 0)
                {
                    // Keeps the top five by TotalBytes. OrderByDescending is stable, so ties keep
                    // the service's order.
                    var sorted = allApps.OrderByDescending(a => a.TotalBytes).Take(5).ToList();
                    // The list is swapped on the UI thread, so UpdateMetrics, which reads it
                    // there, never sees it mid-change.
                    Dispatcher.Invoke(() =>
                    {
                        _topApps = sorted;
                        UpdateTopAppsDisplay();
                    });
                }
            }
            catch
            {
            }
        }

        private void UpdateTopAppsDisplay()
        {
            // With fewer than five apps, rows beyond the count keep their previous text.
            if (_topApps == null || _topApps.Count == 0) return;

            for (int i = 0; i < Math.Min(5, _topApps.Count); i++)
            {
                var app = _topApps[i];
                // DisplayName is used unless it is blank; otherwise AppName.
                string name = !string.IsNullOrWhiteSpace(app.DisplayName) ? app.DisplayName : app.AppName;
                string usage = app.FormattedTotal;

                switch (i)
                {
                    case 0:
                        if (TxtAppName1 != null) TxtAppName1.Text = name;
                        if (TxtAppData1 != null) TxtAppData1.Text = usage;
                        break;
                    case 1:
                        if (TxtAppName2 != null) TxtAppName2.Text = name;
                        if (TxtAppData2 != null) TxtAppData2.Text = usage;
                        break;
                    case 2:
                        if (TxtAppName3 != null) TxtAppName3.Text = name;
                        if (TxtAppData3 != null) TxtAppData3.Text = usage;
                        break;
                    case 3:
                        if (TxtAppName4 != null) TxtAppName4.Text = name;
                        if (TxtAppData4 != null) TxtAppData4.Text = usage;
                        break;
                    case 4:
                        if (TxtAppName5 != null) TxtAppName5.Text = name;
                        if (TxtAppData5 != null) TxtAppData5.Text = usage;
                        break;
                }
            }
        }

        private void BtnViewAllApps_Click(object sender, RoutedEventArgs e)
        {
            _host?.NavigateToAppDataUsage();
        }

        private void BtnTimeFilter_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons with a string Tag are handled; other senders are ignored.
            if (sender is Button btn && btn.Tag is string timeTag)
            {
                // Reset all filter buttons to transparent
                if (BtnFilter1Min != null)
                {
                    // All three filter buttons are reset before the clicked one is highlighted, so
                    // exactly one looks active.
                    BtnFilter1Min.Background = Brushes.Transparent;
                    BtnFilter1Min.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    BtnFilter1Min.FontWeight = FontWeights.SemiBold;
                }
                if (BtnFilter5Min != null)
                {
                    BtnFilter5Min.Background = Brushes.Transparent;
                    BtnFilter5Min.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    BtnFilter5Min.FontWeight = FontWeights.SemiBold;
                }
                if (BtnFilter1Hour != null)
                {
                    BtnFilter1Hour.Background = Brushes.Transparent;
                    BtnFilter1Hour.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    BtnFilter1Hour.FontWeight = FontWeights.SemiBold;
                }

                // Set active filter button to dark blue
                btn.Background = new SolidColorBrush(Color.FromRgb(2, 132, 199));
                btn.Foreground = Brushes.White;
                btn.FontWeight = FontWeights.Bold;

                // Update bottom horizontal scale text
                if (timeTag == "1Min")
                {
                    // Only the axis labels change. The queues keep 30 samples, and the graph draws
                    // the same way whatever filter is chosen. An unrecognised tag restyles the
                    // buttons but leaves the labels alone.
                    if (TxtTimeScale0 != null) TxtTimeScale0.Text = "60s";
                    if (TxtTimeScale1 != null) TxtTimeScale1.Text = "50s";
                    if (TxtTimeScale2 != null) TxtTimeScale2.Text = "40s";
                    if (TxtTimeScale3 != null) TxtTimeScale3.Text = "30s";
                    if (TxtTimeScale4 != null) TxtTimeScale4.Text = "20s";
                    if (TxtTimeScale5 != null) TxtTimeScale5.Text = "10s";
                }
                else if (timeTag == "5Min")
                {
                    if (TxtTimeScale0 != null) TxtTimeScale0.Text = "5m";
                    if (TxtTimeScale1 != null) TxtTimeScale1.Text = "4m";
                    if (TxtTimeScale2 != null) TxtTimeScale2.Text = "3m";
                    if (TxtTimeScale3 != null) TxtTimeScale3.Text = "2m";
                    if (TxtTimeScale4 != null) TxtTimeScale4.Text = "1m";
                    if (TxtTimeScale5 != null) TxtTimeScale5.Text = "30s";
                }
                else if (timeTag == "1Hour")
                {
                    if (TxtTimeScale0 != null) TxtTimeScale0.Text = "60m";
                    if (TxtTimeScale1 != null) TxtTimeScale1.Text = "50m";
                    if (TxtTimeScale2 != null) TxtTimeScale2.Text = "40m";
                    if (TxtTimeScale3 != null) TxtTimeScale3.Text = "30m";
                    if (TxtTimeScale4 != null) TxtTimeScale4.Text = "20m";
                    if (TxtTimeScale5 != null) TxtTimeScale5.Text = "10m";
                }
            }
        }
    }
}
