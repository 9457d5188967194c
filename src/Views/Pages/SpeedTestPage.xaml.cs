/*
 * Drives the speed-test page. It starts and cancels a test engine and turns the engine's progress
 * reports into updates for the gauge, the four step indicators, the sparklines and the result
 * labels. It also keeps a paged grid of past results backed by a history repository. A 16 ms
 * render-priority timer eases the shown speed toward the latest measured value and redraws the arc
 * and needle from it, while progress handlers only set that target. Initialize must supply the
 * host, repository and log before the page is shown, because history loading, saving and alerts
 * are skipped while these are null. Each time the page is shown, it reloads the first history page
 * and queries public IP details from up to three web sources in turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Views.Pages
{
    public partial class SpeedTestPage : UserControl, IPageLifecycle
    {
        /// <summary>
        /// Workflow-wide state for the four step indicators. SetStepWorkflowState turns each value
        /// into one Pending, Active, Completed or Cancelled style per step, so the steps always
        /// move together and never drift apart.
        /// </summary>
        public enum StepWorkflowState
        {
            Idle,
            TestingPing,
            TestingDownload,
            TestingUpload,
            /// <summary>
            /// Marks steps one to three as done and relabels step four "Calculating..." while the
            /// engine works out final figures.
            /// </summary>
            Calculating,
            Completed,
            /// <summary>
            /// Steps one to three show as completed only if data was recorded for them in the
            /// current run. Step four turns red with a cross.
            /// </summary>
            Cancelled
        }

        /// <summary>
        /// Host window that shows alert and confirm modals. It stays null until Initialize runs,
        /// and every path that raises a modal checks it first.
        /// </summary>
        private IMainWindowHost? _host;
        /// <summary>
        /// Repository for saved results. While it is null, history loads, clears and saves all
        /// return without doing anything.
        /// </summary>
        private IHistoryRepository? _historyRepo;
        /// <summary>
        /// Optional logger, used through null-conditional calls, so a missing log never throws.
        /// </summary>
        private ILogService? _log;
        /// <summary>
        /// Test engine shared by the page's whole lifetime. The constructor subscribes to its
        /// progress event, and its IsRunning flag gates the start, hover and press handlers.
        /// </summary>
        private readonly InternetSpeedTestEngine _speedTestEngine = new(null);
        
        /// <summary>
        /// Server id handed to the engine on start. It is "auto" until a server menu item is
        /// picked, and a menu item with no Tag sets it back to "auto".
        /// </summary>
        private string _selectedServerId = "auto";

        // Speedometer animation state
        private RotateTransform? _needleRotation;
        /// <summary>
        /// Speed currently shown on the dial. Each timer tick moves it 18% of the remaining gap
        /// toward _targetSpeedValue.
        /// </summary>
        private double _displaySpeedValue;
        /// <summary>
        /// Latest measured speed. It is set from download and upload progress, set to the final
        /// download speed on completion, and zeroed on start, cancel and failure.
        /// </summary>
        private double _targetSpeedValue;

        // History pagination state
        private const int HistoryPageSize = 15;
        /// <summary>
        /// Count of repository rows already fetched, used as the skip offset for the next page. A
        /// finished test adds one, because its row is inserted locally rather than fetched.
        /// </summary>
        private int _historyLoadedOffset;
        /// <summary>
        /// Total row count reported by the repository on the last full reload. It grows by one for
        /// each recorded test and is shown in the "Showing X of Y" badge.
        /// </summary>
        private int _historyTotalCount;
        /// <summary>
        /// Set while a next-page request is in flight, so repeated scroll events cannot start
        /// overlapping requests for the same offset.
        /// </summary>
        private bool _isLoadingMoreHistory;

        // Live peak tracking and ISP detection guard
        private double _peakDlMbps;
        /// <summary>
        /// Highest download and upload speeds seen in the current run. StartSpeedTest resets both.
        /// They feed the Peak labels and set the sparkline's vertical scale.
        /// </summary>
        private double _peakUlMbps;
        /// <summary>
        /// Re-entry guard for ISP detection. A click during an automatic detection, or the reverse,
        /// returns at once instead of sending a second round of requests.
        /// </summary>
        private bool _isDetectingIsp;

        /// <summary>
        /// Stores the services the page depends on. Call it before the page is first shown, because
        /// OnNavigatedTo loads history through the repository and gives up silently if it is
        /// missing.
        /// </summary>
        public void Initialize(IMainWindowHost host, IHistoryRepository historyRepo, ILogService log)
        {
            _host = host;
            _historyRepo = historyRepo;
            _log = log;
        }

        /// <summary>
        /// Runs each time the page is shown. It resets the step display, resumes the dial timer for
        /// a test that is still running, reloads history from the first page and starts IP
        /// detection.
        /// </summary>
        public void OnNavigatedTo()
        {
            // Sets all four steps to Pending even when a test is in progress. The next progress
            // report from the engine restores the correct step state.
            HighlightSpeedStep(0); // Apply clean sync highlight to Step 01 on load
            // The dial timer stopped on leaving starts again if the test is still running.
            if (_speedTestEngine.IsRunning) _speedLerpTimer.Start();
            // Not awaited. LoadSpeedTestHistoryAsync catches and logs its own errors. Because it
            // restarts from the first page, any extra pages loaded on an earlier visit are
            // dropped.
            LoadSpeedTestHistoryAsync();
            // If a detection is already under way, the guard in DetectIspDetailsAsync makes this
            // call return immediately.
            _ = DetectIspDetailsAsync(); // Automatically query and render public ISP details
        }

        public void OnNavigatedFrom()
        {
            // Only the animation timer stops on leaving; OnNavigatedTo restarts it. A running test
            // and its progress updates carry on.
            _speedLerpTimer.Stop();
        }

        /// <summary>
        /// async void is needed for the event signature. Passing userInitiated true means a total
        /// failure shows an alert instead of only changing the labels.
        /// </summary>
        public async void BtnDetectIsp_Click(object sender, RoutedEventArgs e)
        {
            await DetectIspDetailsAsync(userInitiated: true);
        }

        /// <summary>
        /// Copies the shown public IP only when the label holds an actual value and not one of the
        /// status or placeholder texts used while detecting or after a failure.
        /// </summary>
        public void BtnCopyIp_Click(object sender, RoutedEventArgs e)
        {
            var ip = TxtSpeedTestPublicIp?.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(ip) && ip != "Auto-detecting..." && ip != "Detecting..." && ip != "Offline / Unavailable")
            {
                try
                {
                    // Clipboard.SetText must run on the UI thread, which this click handler
                    // already does.
                    Clipboard.SetText(ip);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Another program can hold the clipboard open, and SetText then throws.
                    _ = _host?.ShowAlertModalAsync("Copy Failed", "The clipboard is in use by another program. Please try again.", iconType: "warning");
                    return;
                }
                // The confirmation is fire-and-forget. The copy has already happened, whether or
                // not a host is available to report it.
                if (_host != null)
                {
                    _ = _host.ShowAlertModalAsync("IP Address Copied", $"{ip} has been copied to your clipboard.", iconType: "clipboard");
                }
            }
        }
        /// <summary>
        /// Fills the IP, ISP, location and country labels by querying up to three public endpoints
        /// on a pool thread. Each request gets its own 3.5 s token, and the next source is tried
        /// only while no IP has been found. Results go into locals captured by the lambda and are
        /// written to the labels on the UI thread after the await. If no IP is found, the labels
        /// show offline texts, and a user-initiated call also shows a warning alert.
        /// </summary>
        public async Task DetectIspDetailsAsync(bool userInitiated = false)
        {
            if (_isDetectingIsp) return;
            _isDetectingIsp = true;
            try
            {
                // Status texts appear at once, so the user sees that a query is running during the
                // several seconds three failing sources can take.
                if (TxtSpeedTestPublicIp != null) TxtSpeedTestPublicIp.Text = "Detecting...";
                if (TxtSpeedTestIsp != null) TxtSpeedTestIsp.Text = "Querying edge...";

                string publicIp = string.Empty;
                string isp = string.Empty;
                string loc = string.Empty;
                string countryCode = string.Empty;

                // Task.Run keeps the requests and JSON parsing off the UI thread. The captured
                // locals are only read after this await finishes, so they are never touched from
                // two threads at once.
                await Task.Run(async () =>
                {
                    try
                    {
                        // The 3.5 s token is shorter than the client's 6 s timeout, so a stalled
                        // source is abandoned after about 3.5 s and the next one is tried. Three
                        // stalled sources take roughly 10.5 s in total.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3.5));
                        var json = await _ispHttpClient.GetStringAsync("https://ipwho.is/", cts.Token);
                        using var doc = System.Text.Json.JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        // Fields are read only when the response carries success set to true. If
                        // success is not a JSON boolean, GetBoolean throws; the empty catch below
                        // absorbs that, and with no IP set the second source runs.
                        if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                        {
                            // GetString returns null for a JSON null, and ?? "" turns that into an
                            // empty string, so the IsNullOrEmpty checks later treat missing and
                            // null fields alike.
                            publicIp = root.TryGetProperty("ip", out var ipProp) ? (ipProp.GetString() ?? "") : "";
                            countryCode = root.TryGetProperty("country_code", out var ccProp) ? (ccProp.GetString() ?? "") : "";
                            var city = root.TryGetProperty("city", out var cProp) ? (cProp.GetString() ?? "") : "";
                            var country = root.TryGetProperty("country", out var coProp) ? (coProp.GetString() ?? "") : "";
                            // For example, city "Paris" and country "France" give "Paris, France".
                            // An empty city gives just "France", and both empty leave loc empty,
                            // which later shows the "Global Edge Node" default.
                            loc = string.IsNullOrEmpty(city) ? country : $"{city}, {country}";
                            if (root.TryGetProperty("connection", out var conn))
                            {
                                // The ISP name is preferred. The organisation field is used only
                                // when isp is absent or empty.
                                if (conn.TryGetProperty("isp", out var ispProp)) isp = ispProp.GetString() ?? "";
                                if (string.IsNullOrEmpty(isp) && conn.TryGetProperty("org", out var orgProp)) isp = orgProp.GetString() ?? "";
                            }
                        }
                    }
                    catch { }

                    // The second source runs only if the first produced no IP. A response that
                    // succeeded but had an empty ip field also falls through to here.
                    if (string.IsNullOrEmpty(publicIp))
                    {
                        try
                        {
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3.5));
                            var json = await _ispHttpClient.GetStringAsync("https://api.ip.sb/geoip", cts.Token);
                            using var doc = System.Text.Json.JsonDocument.Parse(json);
                            var root = doc.RootElement;
                            // Unlike the first source, this response is read without a success
                            // flag, and the ISP comes from a top-level field rather than a nested
                            // connection object.
                            publicIp = root.TryGetProperty("ip", out var ipProp) ? (ipProp.GetString() ?? "") : "";
                            countryCode = root.TryGetProperty("country_code", out var ccProp) ? (ccProp.GetString() ?? "") : "";
                            var city = root.TryGetProperty("city", out var cProp) ? (cProp.GetString() ?? "") : "";
                            var country = root.TryGetProperty("country", out var coProp) ? (coProp.GetString() ?? "") : "";
                            loc = string.IsNullOrEmpty(city) ? country : $"{city}, {country}";
                            isp = root.TryGetProperty("isp", out var ispProp) ? (ispProp.GetString() ?? "") : "";
                        }
                        catch { }
                    }

                    // Last resort, a plain-text response made of key=value lines. It gives the IP
                    // and a country code but no city or ISP name.
                    if (string.IsNullOrEmpty(publicIp))
                    {
                        try
                        {
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3.5));
                            var text = await _ispHttpClient.GetStringAsync("https://1.1.1.1/cdn-cgi/trace", cts.Token);
                            var lines = text.Split('\n');
                            foreach (var line in lines)
                            {
                                // Lines are matched by prefix, and Substring drops the key and the
                                // '=' sign. Trim removes a trailing carriage return if the lines
                                // end in CRLF. The colo value is wrapped into the ISP label text.
                                if (line.StartsWith("ip=")) publicIp = line.Substring(3).Trim();
                                else if (line.StartsWith("loc=")) countryCode = line.Substring(4).Trim();
                                else if (line.StartsWith("colo=")) isp = $"Cloudflare Colo ({line.Substring(5).Trim()})";
                            }
                            // A country code such as "DE" becomes "Edge (DE)". Without one, loc
                            // stays empty and the label later falls back to "Global Edge Node".
                            if (!string.IsNullOrEmpty(countryCode)) loc = $"Edge ({countryCode})";
                        }
                        catch { }
                    }
                });

                // Success is judged by the IP alone. ISP and location fall back to generic texts
                // when their fields came back empty.
                if (!string.IsNullOrEmpty(publicIp))
                {
                    if (TxtSpeedTestPublicIp != null) TxtSpeedTestPublicIp.Text = publicIp;
                    if (TxtSpeedTestIsp != null) TxtSpeedTestIsp.Text = string.IsNullOrEmpty(isp) ? "Internet Service Provider" : isp;
                    if (TxtSpeedTestLocation != null) TxtSpeedTestLocation.Text = string.IsNullOrEmpty(loc) ? "Global Edge Node" : loc;
                    // The code is shown upper-case in brackets with a leading space, so "de"
                    // becomes " [DE]". An empty code clears the label.
                    if (TxtSpeedTestCountryFlag != null) TxtSpeedTestCountryFlag.Text = !string.IsNullOrEmpty(countryCode) ? $" [{countryCode.ToUpperInvariant()}]" : "";
                }
                else
                {
                    if (TxtSpeedTestPublicIp != null) TxtSpeedTestPublicIp.Text = "Offline / Unavailable";
                    if (TxtSpeedTestIsp != null) TxtSpeedTestIsp.Text = "No active connection";
                    if (TxtSpeedTestLocation != null) TxtSpeedTestLocation.Text = "--";
                    if (TxtSpeedTestCountryFlag != null) TxtSpeedTestCountryFlag.Text = "";
                    // Automatic detection when the page is shown fails silently. Only a click
                    // raises the alert.
                    if (userInitiated && _host != null)
                    {
                        await _host.ShowAlertModalAsync("ISP Detection", "Unable to reach public telemetry endpoints. Check your internet connection.", iconType: "warning");
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Cleared in finally, so a later call can run even if a label update or the alert
                // threw.
                _isDetectingIsp = false;
            }
        }

        // ------------------------------------------------------------------------
        // SPEED TEST METHODS
        // ------------------------------------------------------------------------
        private readonly ObservableCollection<SpeedTestResultRecord> _speedTestHistoryRecords = new();
        
        // Transition & Animation state trackers
        private readonly DispatcherTimer _speedLerpTimer = new(DispatcherPriority.Render); // ~60 FPS updates
        
        // Reusable Arc Geometry allocation structures to prevent Gen0 GC pauses during 60FPS animations
        private readonly PathFigure _activeArcFigure = new();
        /// <summary>
        /// The arc figure and segment are created once and changed in place by the timer on every
        /// tick. InitializeSpeedTestVisuals places them inside a single PathGeometry on
        /// GaugeSpeedArc.
        /// </summary>
        private readonly ArcSegment _activeArcSegment = new();

        // Performance & Pagination States
        private bool _hasMoreHistory = true;

        // Dual mini-wave live samples per phase
        private readonly List<double> _dlSamples = new(64);
        /// <summary>
        /// Every non-negative download and upload reading of the current run, in arrival order.
        /// They are cleared on start and drawn as sparklines, and the Cancelled step state reads
        /// their counts to decide which steps finished.
        /// </summary>
        private readonly List<double> _ulSamples = new(64);

        /// <summary>
        /// One static client shared by all page instances and all detection calls. Its 6 s timeout
        /// is a backstop behind the shorter per-request tokens.
        /// </summary>
        private static readonly HttpClient _ispHttpClient = new() { Timeout = TimeSpan.FromSeconds(6) };

        /// <summary>
        /// Builds the initial visuals and subscribes to theme and engine events. It then applies
        /// the current theme once, so the GO button's glow colours are right before any theme
        /// change fires.
        /// </summary>
        public SpeedTestPage()
        {
            InitializeComponent();

            ThemeManager.ThemeChanged += OnThemeChanged;

            // The handler posts each report through the dispatcher, so the engine may raise this
            // event from its background task.
            _speedTestEngine.ProgressUpdated += OnSpeedTestProgressUpdated;
            InitializeSpeedTestVisuals();
            OnThemeChanged(ThemeManager.IsDarkTheme);
        }

        /// <summary>
        /// Applies the resting, non-hover look of the GO button for the given theme: shadow colour,
        /// opacity and blur, halo opacity, ripple stroke and text glow. These are the same values
        /// MouseLeave animates back to. Dispatcher.Invoke runs the body synchronously on the UI
        /// thread, so the event can be raised from any thread.
        /// </summary>
        private void OnThemeChanged(bool isDark)
        {
            Dispatcher.Invoke(() =>
            {
                if (DialGoShadow != null)
                {
                    DialGoShadow.Color = isDark
                        ? Color.FromRgb(0x00, 0xE5, 0xFF) // Electric Cyan
                        : Color.FromRgb(0x02, 0x84, 0xC7); // Ocean Blue Accent
                    DialGoShadow.Opacity = isDark ? 0.25 : 0.12;
                    DialGoShadow.BlurRadius = isDark ? 24 : 14;
                }

                if (DialGoHalo != null)
                {
                    DialGoHalo.Opacity = isDark ? 0.30 : 0.08;
                }

                if (TxtGoGlow != null)
                {
                    TxtGoGlow.Color = isDark
                        ? Color.FromRgb(0x00, 0xE5, 0xFF)
                        : Color.FromRgb(0x02, 0x84, 0xC7);
                    TxtGoGlow.Opacity = isDark ? 0.2 : 0.0;
                    TxtGoGlow.BlurRadius = isDark ? 10 : 4;
                }

                if (DialGoRipple != null)
                {
                    DialGoRipple.Stroke = isDark
                        ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF))
                        : new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7));
                }

                // Resource references make the two labels follow later theme-dictionary swaps.
                // MouseEnter replaces them with fixed brushes, and MouseLeave restores these
                // references.
                TxtGoMain?.SetResourceReference(TextBlock.ForegroundProperty, "ThemeDialText");
                TxtGoActionLabel?.SetResourceReference(TextBlock.ForegroundProperty, "ThemeDialInnerRing");
            });
        }

        /// <summary>
        /// Hover effect for the idle GO button. Over 220 ms it enlarges the button and text,
        /// strengthens halo, ripple, shadow and text glow, and starts a 10 s endless spin of the
        /// dashed track. It is ignored while a test runs. With the default handoff, each
        /// BeginAnimation starts from the property's current animated value, so a quick leave and
        /// re-enter continues smoothly instead of jumping.
        /// </summary>
        public void DialGoContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_speedTestEngine.IsRunning) return;
            
            var isDark = ThemeManager.IsDarkTheme;
            var easeOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // BackEase with amplitude 0.4 overshoots the target slightly and settles back, which
            // gives the scale-ups a small bounce. The opacity changes use the plain quadratic ease
            // instead.
            var bounceEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };

            // Button scale up
            var hoverAnim = new DoubleAnimation(1.055, TimeSpan.FromMilliseconds(220)) { EasingFunction = bounceEase };
            // One animation instance drives both ScaleX and ScaleY, so the button grows evenly to
            // 105.5% of its size.
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleXProperty, hoverAnim);
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleYProperty, hoverAnim);

            // Inner text scale to 1.08
            var textHoverAnim = new DoubleAnimation(1.08, TimeSpan.FromMilliseconds(220)) { EasingFunction = bounceEase };
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleXProperty, textHoverAnim);
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleYProperty, textHoverAnim);

            // Halo Glow intensification
            var haloOpacity = new DoubleAnimation(isDark ? 0.65 : 0.16, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
            DialGoHalo?.BeginAnimation(Ellipse.OpacityProperty, haloOpacity);

            var haloScaleAnim = new DoubleAnimation(1.10, TimeSpan.FromMilliseconds(220)) { EasingFunction = bounceEase };
            DialGoHaloScale?.BeginAnimation(ScaleTransform.ScaleXProperty, haloScaleAnim);
            DialGoHaloScale?.BeginAnimation(ScaleTransform.ScaleYProperty, haloScaleAnim);

            // Ripple intensification
            var rippleOpacity = new DoubleAnimation(isDark ? 0.5 : 0.2, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
            var rippleScaleAnim = new DoubleAnimation(1.05, TimeSpan.FromMilliseconds(220)) { EasingFunction = bounceEase };
            // The stroke colour is set again before the fade-in, so the ripple shows the current
            // theme's accent even if the theme changed since the last hover.
            if (DialGoRipple != null)
            {
                DialGoRipple.Stroke = isDark
                    ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)) // Electric Cyan
                    : new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)); // Ocean Blue Accent
            }
            DialGoRipple?.BeginAnimation(Ellipse.OpacityProperty, rippleOpacity);
            DialGoRippleScale?.BeginAnimation(ScaleTransform.ScaleXProperty, rippleScaleAnim);
            DialGoRippleScale?.BeginAnimation(ScaleTransform.ScaleYProperty, rippleScaleAnim);

            var shadowOpacity = isDark ? 0.45 : 0.18;
            var shadowBlur = isDark ? 32.0 : 18.0;
            var shadowOpacityAnim = new DoubleAnimation(shadowOpacity, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
            var shadowBlurAnim = new DoubleAnimation(shadowBlur, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };

            // The shadow colour is reset to the theme accent before its opacity and blur
            // animations begin, so they brighten the right colour.
            if (DialGoShadow != null)
            {
                DialGoShadow.Color = isDark
                    ? Color.FromRgb(0x00, 0xE5, 0xFF)
                    : Color.FromRgb(0x02, 0x84, 0xC7);
            }
            DialGoShadow?.BeginAnimation(DropShadowEffect.OpacityProperty, shadowOpacityAnim);
            DialGoShadow?.BeginAnimation(DropShadowEffect.BlurRadiusProperty, shadowBlurAnim);

            // Dashed track enhancement
            var trackOpacity = new DoubleAnimation(isDark ? 0.8 : 0.5, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
            DialGoDashedTrack?.BeginAnimation(Ellipse.OpacityProperty, trackOpacity);

            // Spins from 0 to 360 degrees every 10 seconds, repeating until MouseLeave replaces it
            // with an ease back to 0.
            var trackRotateAnim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(10))) { RepeatBehavior = RepeatBehavior.Forever };
            DialGoTrackRotate?.BeginAnimation(RotateTransform.AngleProperty, trackRotateAnim);

            // Text Glow intensification (only when idle)
            if (isDark)
            {
                // In the dark theme the text glow rises to 0.6 opacity with a 16 blur, and both
                // labels get fixed cyan and sky brushes. These replace their resource references
                // until MouseLeave restores them.
                var goGlowAnim = new DoubleAnimation(0.6, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
                var goBlurAnim = new DoubleAnimation(16, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
                if (TxtGoGlow != null)
                {
                    TxtGoGlow.Color = Color.FromRgb(0x00, 0xE5, 0xFF);
                }
                TxtGoGlow?.BeginAnimation(DropShadowEffect.OpacityProperty, goGlowAnim);
                TxtGoGlow?.BeginAnimation(DropShadowEffect.BlurRadiusProperty, goBlurAnim);
                if (TxtGoMain != null)
                {
                    TxtGoMain.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)); // #00E5FF
                }
                if (TxtGoActionLabel != null)
                {
                    TxtGoActionLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)); // #38BDF8
                }
            }
            else
            {
                // In the light theme the glow stays faint (0.08 opacity, blur 6), and the labels
                // take the darker blue accent brushes.
                var goGlowAnim = new DoubleAnimation(0.08, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
                var goBlurAnim = new DoubleAnimation(6, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut };
                if (TxtGoGlow != null)
                {
                    TxtGoGlow.Color = Color.FromRgb(0x02, 0x84, 0xC7);
                }
                TxtGoGlow?.BeginAnimation(DropShadowEffect.OpacityProperty, goGlowAnim);
                TxtGoGlow?.BeginAnimation(DropShadowEffect.BlurRadiusProperty, goBlurAnim);
                if (TxtGoMain != null)
                {
                    TxtGoMain.Foreground = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)); // #0284C7
                }
                if (TxtGoActionLabel != null)
                {
                    TxtGoActionLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x03, 0x69, 0xA1)); // #0369A1
                }
            }
        }

        /// <summary>
        /// Reverses every hover effect over 250 ms to the resting values OnThemeChanged uses.
        /// Unlike MouseEnter it has no running-test check, so leaving always brings back the
        /// resting look.
        /// </summary>
        public void DialGoContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            var isDark = ThemeManager.IsDarkTheme;
            var easeOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // Reset scale
            var hoverAnim = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleXProperty, hoverAnim);
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleYProperty, hoverAnim);

            // Inner text scale reset
            var textResetScale = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleXProperty, textResetScale);
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleYProperty, textResetScale);

            // Halo reset
            var haloOpacity = new DoubleAnimation(isDark ? 0.30 : 0.08, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoHalo?.BeginAnimation(Ellipse.OpacityProperty, haloOpacity);

            var haloScaleAnim = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoHaloScale?.BeginAnimation(ScaleTransform.ScaleXProperty, haloScaleAnim);
            DialGoHaloScale?.BeginAnimation(ScaleTransform.ScaleYProperty, haloScaleAnim);

            // Ripple reset
            var rippleOpacity = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            var rippleScaleAnim = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoRipple?.BeginAnimation(Ellipse.OpacityProperty, rippleOpacity);
            DialGoRippleScale?.BeginAnimation(ScaleTransform.ScaleXProperty, rippleScaleAnim);
            DialGoRippleScale?.BeginAnimation(ScaleTransform.ScaleYProperty, rippleScaleAnim);

            var shadowOpacity = isDark ? 0.25 : 0.12;
            var shadowBlur = isDark ? 24.0 : 14.0;
            var shadowOpacityAnim = new DoubleAnimation(shadowOpacity, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            var shadowBlurAnim = new DoubleAnimation(shadowBlur, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };

            if (DialGoShadow != null)
            {
                DialGoShadow.Color = isDark
                    ? Color.FromRgb(0x00, 0xE5, 0xFF)
                    : Color.FromRgb(0x02, 0x84, 0xC7);
            }
            DialGoShadow?.BeginAnimation(DropShadowEffect.OpacityProperty, shadowOpacityAnim);
            DialGoShadow?.BeginAnimation(DropShadowEffect.BlurRadiusProperty, shadowBlurAnim);

            // Dashed track reset
            var trackOpacity = new DoubleAnimation(0.35, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            DialGoDashedTrack?.BeginAnimation(Ellipse.OpacityProperty, trackOpacity);

            // Starts from the track's current animated angle, so the endless spin is replaced by a
            // 300 ms ease back to 0 instead of a snap. For example, leaving at 270 degrees
            // animates 270 down to 0.
            var trackRotateAnim = new DoubleAnimation(DialGoTrackRotate?.Angle ?? 0, 0, TimeSpan.FromMilliseconds(300)) { EasingFunction = easeOut };
            DialGoTrackRotate?.BeginAnimation(RotateTransform.AngleProperty, trackRotateAnim);

            // Text Glow reset
            var goGlowTargetOpacity = isDark ? 0.2 : 0.0;
            var goGlowTargetBlur = isDark ? 10.0 : 4.0;
            var goGlowAnim = new DoubleAnimation(goGlowTargetOpacity, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            var goBlurAnim = new DoubleAnimation(goGlowTargetBlur, TimeSpan.FromMilliseconds(250)) { EasingFunction = easeOut };
            TxtGoGlow?.BeginAnimation(DropShadowEffect.OpacityProperty, goGlowAnim);
            TxtGoGlow?.BeginAnimation(DropShadowEffect.BlurRadiusProperty, goBlurAnim);
            
            TxtGoMain?.SetResourceReference(TextBlock.ForegroundProperty, "ThemeDialText");
            TxtGoActionLabel?.SetResourceReference(TextBlock.ForegroundProperty, "ThemeDialInnerRing");
        }

        /// <summary>
        /// Press feedback. The button shrinks to 94% and the text to 95% over 90 ms. The tunnelling
        /// Preview event fires before any child can handle the press.
        /// </summary>
        public void DialGoContainer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_speedTestEngine.IsRunning) return;
            
            // Press down scale 0.94
            var pressAnim = new DoubleAnimation(0.94, TimeSpan.FromMilliseconds(90)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleXProperty, pressAnim);
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleYProperty, pressAnim);

            var textPressAnim = new DoubleAnimation(0.95, TimeSpan.FromMilliseconds(90)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleXProperty, textPressAnim);
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleYProperty, textPressAnim);
        }

        /// <summary>
        /// On release the scales return to the hover targets (1.055 and 1.08) that MouseEnter uses,
        /// since the pointer is still over the button.
        /// </summary>
        public void DialGoContainer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_speedTestEngine.IsRunning) return;
            
            // Release up scaled state back to 1.055 with BackEase bounce
            var releaseAnim = new DoubleAnimation(1.055, TimeSpan.FromMilliseconds(150)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } };
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleXProperty, releaseAnim);
            DialGoScale?.BeginAnimation(ScaleTransform.ScaleYProperty, releaseAnim);

            var textReleaseAnim = new DoubleAnimation(1.08, TimeSpan.FromMilliseconds(150)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } };
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleXProperty, textReleaseAnim);
            DialGoTextScale?.BeginAnimation(ScaleTransform.ScaleYProperty, textReleaseAnim);
        }

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by every use of the
        /// static fields below and read from any thread.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>Download gauge blue: #0284C7</summary>
        private static readonly SolidColorBrush DownloadColorBrush = CreateFrozenBrush(Color.FromRgb(0x02, 0x84, 0xC7));

        /// <summary>Upload gauge indigo: #818CF8</summary>
        private static readonly SolidColorBrush UploadColorBrush = CreateFrozenBrush(Color.FromRgb(0x81, 0x8C, 0xF8));

        /// <summary>Latency / ping amber: #F59E0B</summary>
        private static readonly SolidColorBrush PingColorBrush = CreateFrozenBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));

        /// <summary>Step completed sky cyan accent</summary>
        private static readonly SolidColorBrush CompletedCyanBrush = CreateFrozenBrush(Color.FromRgb(0x38, 0xBD, 0xF8));

        /// <summary>Step cancelled red</summary>
        private static readonly SolidColorBrush CancelledRedBrush = CreateFrozenBrush(Color.FromRgb(0xEF, 0x44, 0x44));

        /// <summary>Capsule button blue gradient — Start Speed Test: #4DA6FF → #1A75FF</summary>
        private static readonly LinearGradientBrush StartBtnBrush = CreateStartButtonBrush();

        /// <summary>Capsule button red gradient — Cancel Test: #EF4444 → #DC2626</summary>
        private static readonly LinearGradientBrush CancelBtnBrush = CreateCancelButtonBrush();

        /// <summary>
        /// The gradient runs left to right with a slight downward tilt, from (0, 0.45) to (1,
        /// 0.55), across the capsule button.
        /// </summary>
        private static LinearGradientBrush CreateStartButtonBrush()
        {
            var brush = new LinearGradientBrush(
                startColor: Color.FromRgb(0x4D, 0xA6, 0xFF),
                endColor: Color.FromRgb(0x1A, 0x75, 0xFF),
                startPoint: new Point(0, 0.45),
                endPoint: new Point(1, 0.55));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A plain horizontal red gradient, assigned to the toggle button while a test is running.
        /// </summary>
        private static LinearGradientBrush CreateCancelButtonBrush()
        {
            var brush = new LinearGradientBrush(
                startColor: Color.FromRgb(0xEF, 0x44, 0x44),
                endColor: Color.FromRgb(0xDC, 0x26, 0x26),
                startPoint: new Point(0, 0.5),
                endPoint: new Point(1, 0.5));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Visual state of a single step, as applied by ApplyStepStyle. SetStepWorkflowState
        /// chooses one of these per step.
        /// </summary>
        private enum StepItemState
        {
            Pending,
            Active,
            Completed,
            Cancelled
        }

        /// <summary>
        /// Sets up the idle layout: GO dial visible, gauge and result panel hidden, and the history
        /// grid bound to its collection. It builds the gauge's arc geometry once, caches the needle
        /// transform, draws flat sparklines and wires the timer tick that animates dial value, arc
        /// and needle together.
        /// </summary>
        private void InitializeSpeedTestVisuals()
        {
            if (GridSpeedTestHistory != null) GridSpeedTestHistory.ItemsSource = _speedTestHistoryRecords;
            if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Visible;
            if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Collapsed;
            if (PanelGoResult != null) PanelGoResult.Visibility = Visibility.Collapsed;
            if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "START TEST";

            // Active arc starts at -135° on a radius-100 circle centred at (120, 120)
            _activeArcFigure.StartPoint = new Point(49.29, 190.71);
            _activeArcFigure.IsClosed = false;
            _activeArcFigure.IsFilled = false;
            // A 100 by 100 size makes the segment a circular arc of radius 100, matching the start
            // point. Each tick then only moves the end point and the large-arc flag.
            _activeArcSegment.Size = new Size(100, 100);
            _activeArcSegment.SweepDirection = SweepDirection.Clockwise;
            // Clearing first means calling this method again still leaves exactly one segment in
            // the figure.
            _activeArcFigure.Segments.Clear();
            _activeArcFigure.Segments.Add(_activeArcSegment);

            var arcGeometry = new PathGeometry();
            arcGeometry.Figures.Add(_activeArcFigure);
            if (GaugeSpeedArc != null)
            {
                GaugeSpeedArc.Data = arcGeometry;
                GaugeSpeedArc.Visibility = Visibility.Collapsed;
            }

            // The needle angle is driven through the transform defined in markup. If
            // RenderTransform is not a RotateTransform, the cached value stays null and every
            // needle update is skipped.
            _needleRotation = SpeedNeedlePath?.RenderTransform as RotateTransform;
            UpdateSparkline(DlMiniWave, _dlSamples, 0);
            UpdateSparkline(UlMiniWave, _ulSamples, 0);

            // A 16 ms interval gives about 62 ticks a second. The timer is started by
            // StartSpeedTest and OnNavigatedTo, and stopped on cancel, failure and leaving the
            // page.
            _speedLerpTimer.Interval = TimeSpan.FromMilliseconds(16);
            _speedLerpTimer.Tick += (s, e) =>
            {
                // Ease the displayed value towards the latest measured speed
                if (Math.Abs(_displaySpeedValue - _targetSpeedValue) > 0.05)
                    _displaySpeedValue += (_targetSpeedValue - _displaySpeedValue) * 0.18;
                else
                    _displaySpeedValue = _targetSpeedValue;

                // Example of the easing above: with target 100 and display 0, successive ticks
                // show 18.00, 32.76 and 44.86. Once the gap falls to 0.05 or less, the value snaps
                // exactly to the target, so it settles instead of creeping forever.
                if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = _displaySpeedValue.ToString("0.00");

                // The dial scale is not linear. CalculateArcPercentage gives low speeds more of
                // the sweep.
                double percentage = CalculateArcPercentage(_displaySpeedValue);
                if (GaugeSpeedArc != null)
                {
                    // At a fraction of 0.001 or less the arc is hidden rather than drawn as a
                    // near-zero segment. The needle below still updates.
                    if (percentage <= 0.001)
                    {
                        GaugeSpeedArc.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        GaugeSpeedArc.Visibility = Visibility.Visible;
                        // The dial spans 270 degrees, from -135 (0%) clockwise to +135 (100%).
                        // Angles are measured from straight up, so x uses sine and y subtracts
                        // cosine. Example: 50% gives 0 degrees and the end point (120, 20), at the
                        // top of the circle.
                        double angleRad = (-135 + percentage * 270) * Math.PI / 180;
                        _activeArcSegment.Point = new Point(120 + 100 * Math.Sin(angleRad), 120 - 100 * Math.Cos(angleRad));
                        // The large-arc flag turns on once the sweep passes 180 degrees, which is
                        // above two thirds of the dial (a fraction over about 0.667). Without it,
                        // ArcSegment would draw the short way round.
                        _activeArcSegment.IsLargeArc = percentage * 270 > 180;
                    }
                }

                // The needle uses the same angle as the arc's end point, so its tip always sits at
                // the arc's end.
                if (_needleRotation != null) _needleRotation.Angle = -135 + percentage * 270;
            };
        }

        /// <summary>
        /// Maps Mbps to a 0–1 dial fraction using eight bands of equal width, each worth 0.125 of
        /// the sweep: 0–5, 5–10, 10–50, 50–100, 100–250, 250–500, 500–750 and 750–1000 Mbps, linear
        /// within each band. Example: 30 Mbps gives 0.25 + (20/40) × 0.125 = 0.3125. Zero or
        /// negative speeds return 0, and anything above 1000 returns 1.0.
        /// </summary>
        private static double CalculateArcPercentage(double speedMbps)
        {
            if (speedMbps <= 0) return 0.0;
            if (speedMbps <= 5.0) return (speedMbps / 5.0) * 0.125;
            if (speedMbps <= 10.0) return 0.125 + ((speedMbps - 5.0) / 5.0) * 0.125;
            if (speedMbps <= 50.0) return 0.25 + ((speedMbps - 10.0) / 40.0) * 0.125;
            if (speedMbps <= 100.0) return 0.375 + ((speedMbps - 50.0) / 50.0) * 0.125;
            if (speedMbps <= 250.0) return 0.5 + ((speedMbps - 100.0) / 150.0) * 0.125;
            if (speedMbps <= 500.0) return 0.625 + ((speedMbps - 250.0) / 250.0) * 0.125;
            if (speedMbps <= 750.0) return 0.75 + ((speedMbps - 500.0) / 250.0) * 0.125;
            if (speedMbps <= 1000.0) return 0.875 + ((speedMbps - 750.0) / 250.0) * 0.125;
            return 1.0;
        }

        /// <summary>
        /// Produces the network label saved with a result. It tries the monitor engine's active
        /// interface first, then the widget service's connection type if that is a real value. It
        /// falls back to "Ethernet" when neither gives an answer or either lookup throws.
        /// </summary>
        private string DetectActiveConnectionType()
        {
            try
            {
                var activeInterface = NetworkSpeedMonitorEngine.FindActiveInternetInterface(null);
                if (activeInterface != null)
                {
                    return NetworkSpeedMonitorEngine.GetConnectionType(activeInterface);
                }

                var widgetConnType = NetworkMonitorService.Instance?.Data?.ConnectionType;
                // The widget value is used only when it is neither blank nor the placeholders
                // "Auto-Detect" or "Disconnected", compared ignoring case.
                if (!string.IsNullOrWhiteSpace(widgetConnType) &&
                    !widgetConnType.Equals("Auto-Detect", StringComparison.OrdinalIgnoreCase) &&
                    !widgetConnType.Equals("Disconnected", StringComparison.OrdinalIgnoreCase))
                {
                    return widgetConnType;
                }
            }
            catch
            {
            }

            return "Ethernet";
        }

        /// <summary>
        /// Maps step numbers 1 to 4 onto the ping, download, upload and completed workflow states.
        /// Any other number, including the 0 used on page load, resets to Idle. Calculating and
        /// Cancelled cannot be reached through this method.
        /// </summary>
        private void HighlightSpeedStep(int activeStep)
        {
            switch (activeStep)
            {
                case 1:
                    SetStepWorkflowState(StepWorkflowState.TestingPing);
                    break;
                case 2:
                    SetStepWorkflowState(StepWorkflowState.TestingDownload);
                    break;
                case 3:
                    SetStepWorkflowState(StepWorkflowState.TestingUpload);
                    break;
                case 4:
                    SetStepWorkflowState(StepWorkflowState.Completed);
                    break;
                default:
                    SetStepWorkflowState(StepWorkflowState.Idle);
                    break;
            }
        }

        /// <summary>Updates SpeedMeter arc and needle accent colors and direction arrow per test phase.</summary>
        private void SetMeterPhaseVisuals(Brush accentBrush, string directionArrow, string unitText = "Mbps")
        {
            // One brush recolours arc, needle, pivot cap, direction arrow, its border and the unit
            // label together, so each phase is told apart by a single colour. The ping phase also
            // switches the unit to "ms".
            if (GaugeSpeedArc != null) GaugeSpeedArc.Stroke = accentBrush;
            if (SpeedNeedlePath != null) SpeedNeedlePath.Fill = accentBrush;
            if (NeedlePivotCap != null) NeedlePivotCap.Stroke = accentBrush;
            if (TxtDialDirectionArrow != null)
            {
                TxtDialDirectionArrow.Text = directionArrow;
                TxtDialDirectionArrow.Foreground = accentBrush;
            }
            if (TxtDialDirectionBorder != null) TxtDialDirectionBorder.BorderBrush = accentBrush;
            if (TxtSpeedTestUnit != null)
            {
                TxtSpeedTestUnit.Text = unitText;
                TxtSpeedTestUnit.Foreground = accentBrush;
            }
        }

        /// <summary>
        /// Restyles all four steps on every call, with each case listing every step explicitly, so
        /// the result never depends on the previous state. Labels are rewritten too, so step four
        /// goes back to "Summary &amp; Results" after showing "Calculating...".
        /// </summary>
        private void SetStepWorkflowState(StepWorkflowState state)
        {
            switch (state)
            {
                case StepWorkflowState.Idle:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Pending, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Pending, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Pending, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Pending, "Summary & Results", "#38BDF8");
                    break;

                case StepWorkflowState.TestingPing:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Active, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Pending, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Pending, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Pending, "Summary & Results", "#38BDF8");
                    break;

                case StepWorkflowState.TestingDownload:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Completed, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Active, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Pending, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Pending, "Summary & Results", "#38BDF8");
                    break;

                case StepWorkflowState.TestingUpload:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Completed, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Completed, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Active, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Pending, "Summary & Results", "#38BDF8");
                    break;

                case StepWorkflowState.Calculating:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Completed, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Completed, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Completed, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Active, "Calculating...", "#38BDF8");
                    break;

                case StepWorkflowState.Completed:
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, StepItemState.Completed, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, StepItemState.Completed, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, StepItemState.Completed, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Completed, "Summary & Results", "#38BDF8");
                    break;

                case StepWorkflowState.Cancelled:
                    // Step one counts as done when any download sample or download peak exists,
                    // taking download data as proof that the ping step finished. A cancel during
                    // ping leaves steps one to three pending.
                    ApplyStepStyle(StepIndicator1, StepBadge1, StepBadgeText1, StepText1, 1, _dlSamples.Count > 0 || _peakDlMbps > 0.0 ? StepItemState.Completed : StepItemState.Pending, "Latency & Ping", "#F59E0B");
                    ApplyStepStyle(StepIndicator2, StepBadge2, StepBadgeText2, StepText2, 2, _dlSamples.Count > 0 ? StepItemState.Completed : StepItemState.Pending, "Download Test", "#0284C7");
                    ApplyStepStyle(StepIndicator3, StepBadge3, StepBadgeText3, StepText3, 3, _ulSamples.Count > 0 ? StepItemState.Completed : StepItemState.Pending, "Upload Test", "#818CF8");
                    ApplyStepStyle(StepIndicator4, StepBadge4, StepBadgeText4, StepText4, 4, StepItemState.Cancelled, "Test Cancelled", "#EF4444");
                    break;
            }
        }

        /// <summary>
        /// Styles one step by its state. Active uses the step's own accent with a bold label.
        /// Completed uses the shared cyan with a check mark, Cancelled red with a cross, and
        /// Pending the theme control brushes with the step number. It returns early if indicator,
        /// badge or text is null; a null badgeText is simply skipped.
        /// </summary>
        private void ApplyStepStyle(Border indicator, Border badge, TextBlock badgeText, TextBlock text, int stepNumber, StepItemState state, string label, string accentHex)
        {
            if (indicator == null || badge == null || text == null) return;

            // BrushConverter parses the hex string, for example "#F59E0B", into a new brush on
            // every call. Only the Active case uses it.
            var accentBrush = (Brush)new BrushConverter().ConvertFrom(accentHex)!;
            var sucBrush = CompletedCyanBrush;
            var errBrush = CancelledRedBrush;
            // Theme brushes are looked up on each call, so a theme switch is picked up at the next
            // restyle. The fixed colours are used only when a resource is missing.
            var primaryBrush = TryFindResource("ThemeTextPrimary") as Brush ?? Brushes.White;
            var secondaryBrush = TryFindResource("ThemeTextSecondary") as Brush ?? (Brush)new BrushConverter().ConvertFrom("#94A3B8")!;
            var primaryBg = TryFindResource("ThemeControlBg") as Brush ?? (Brush)new BrushConverter().ConvertFrom("#1E293B")!;
            var borderBg = TryFindResource("ThemeControlBorder") as Brush ?? (Brush)new BrushConverter().ConvertFrom("#334155")!;

            text.Text = label;

            switch (state)
            {
                case StepItemState.Active:
                    // The Active background is the same translucent blue for every step; only the
                    // border and badge take the step's own accent.
                    indicator.Background = new SolidColorBrush(Color.FromArgb(0x28, 0x02, 0x84, 0xC7));
                    indicator.BorderBrush = accentBrush;
                    indicator.BorderThickness = new Thickness(1.5);
                    badge.Background = accentBrush;
                    badge.BorderBrush = accentBrush;
                    if (badgeText != null)
                    {
                        badgeText.Text = stepNumber.ToString();
                        badgeText.Foreground = Brushes.White;
                    }
                    text.Foreground = primaryBrush;
                    text.FontWeight = FontWeights.Bold;
                    break;

                case StepItemState.Completed:
                    indicator.Background = new SolidColorBrush(Color.FromArgb(0x1C, 0x38, 0xBD, 0xF8));
                    indicator.BorderBrush = sucBrush;
                    indicator.BorderThickness = new Thickness(1);
                    badge.Background = sucBrush;
                    badge.BorderBrush = sucBrush;
                    if (badgeText != null)
                    {
                        badgeText.Text = "✓";
                        badgeText.Foreground = Brushes.White;
                    }
                    text.Foreground = sucBrush;
                    text.FontWeight = FontWeights.SemiBold;
                    break;

                case StepItemState.Cancelled:
                    indicator.Background = new SolidColorBrush(Color.FromArgb(0x1E, 0xEF, 0x44, 0x44));
                    indicator.BorderBrush = errBrush;
                    indicator.BorderThickness = new Thickness(1.5);
                    badge.Background = errBrush;
                    badge.BorderBrush = errBrush;
                    if (badgeText != null)
                    {
                        badgeText.Text = "✕";
                        badgeText.Foreground = Brushes.White;
                    }
                    text.Foreground = errBrush;
                    text.FontWeight = FontWeights.Bold;
                    break;

                default:
                    // Pending uses the theme's control background and border for both indicator
                    // and badge, with secondary text, so not-yet-run steps look muted.
                    indicator.Background = primaryBg;
                    indicator.BorderBrush = borderBg;
                    indicator.BorderThickness = new Thickness(1);
                    badge.Background = primaryBg;
                    badge.BorderBrush = borderBg;
                    if (badgeText != null)
                    {
                        badgeText.Text = stepNumber.ToString();
                        badgeText.Foreground = secondaryBrush;
                    }
                    text.Foreground = secondaryBrush;
                    text.FontWeight = FontWeights.SemiBold;
                    break;
            }
        }

        /// <summary>
        /// Redraws a sparkline in a 90 by 26 box. The baseline sits at y = 26 and full scale is 22
        /// units above it, at y = 4. Samples are spread evenly across the width and scaled against
        /// the largest of the peak, 1.0 and the biggest sample. The shape is closed along the
        /// baseline and filled. Empty input draws a flat, unfilled line, and each call replaces
        /// Path.Data with a new frozen geometry.
        /// </summary>
        private static void UpdateSparkline(Path? path, IReadOnlyList<double> samples, double peakMbps)
        {
            if (path == null) return;
            // Empty state: flat baseline
            if (samples == null || samples.Count == 0)
            {
                var flat = new StreamGeometry();
                using (var fc = flat.Open())
                {
                    fc.BeginFigure(new Point(0, 26), false, false);
                    fc.LineTo(new Point(90, 26), true, false);
                }
                flat.Freeze();
                path.Data = flat;
                return;
            }
            // Peak scaling: use live peak (already in samples), minimum 1.0 Mbps
            double scaleMax = Math.Max(peakMbps, 1.0);
            // Raising scaleMax to the largest sample keeps every point inside the 22-unit height.
            // Because of the 1.0 floor, readings under 1 Mbps are drawn proportionally low rather
            // than at full height.
            for (int k = 0; k < samples.Count; k++)
                if (samples[k] > scaleMax) scaleMax = samples[k];

            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                // The figure starts at the bottom-left corner. Being filled and closed, the area
                // under the line is painted.
                ctx.BeginFigure(new Point(0, 26), isFilled: true, isClosed: true);
                int count = samples.Count;
                // A single sample has no second point to space against, so it is drawn as a level
                // line across the full width at its height.
                if (count == 1)
                {
                    double y = 26 - (Math.Clamp(samples[0] / scaleMax, 0.0, 1.0) * 22);
                    ctx.LineTo(new Point(0, y), true, true);
                    ctx.LineTo(new Point(90, y), true, true);
                    ctx.LineTo(new Point(90, 26), false, false);
                }
                else
                {
                    // Example: samples 2, 8 and 4 with peak 8 give scaleMax 8, x positions 0, 45
                    // and 90, and y values 26 − 5.5 = 20.5, 26 − 22 = 4 and 26 − 11 = 15.
                    double stepX = 90.0 / (count - 1);
                    double y0 = 26 - (Math.Clamp(samples[0] / scaleMax, 0.0, 1.0) * 22);
                    ctx.LineTo(new Point(0, y0), true, true);
                    for (int i = 1; i < count; i++)
                    {
                        double x  = i * stepX;
                        double y  = 26 - (Math.Clamp(samples[i] / scaleMax, 0.0, 1.0) * 22);
                        ctx.LineTo(new Point(x, y), true, true);
                    }
                    // The final drop to the baseline is not stroked. Only the data line shows an
                    // outline, and the fill closes along the bottom edge.
                    ctx.LineTo(new Point(90, 26), false, false);
                }
            }
            // Freezing the finished geometry makes it immutable, so WPF can render it without
            // tracking changes.
            geom.Freeze();
            path.Data = geom;
        }

        /// <summary>
        /// The grid would otherwise take the wheel for its own scrolling. Marking the event handled
        /// and raising a copy on the page's ScrollViewer moves the whole page instead, which also
        /// lets SpeedTestScroller_ScrollChanged see the movement and load more rows.
        /// </summary>
        private void GridSpeedTestHistory_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Smoothly forward inner grid scroll to the main page ScrollViewer to prevent mouse scroll jumps
            if (!e.Handled)
            {
                e.Handled = true;
                // A new event-args object is built because the original is now marked handled. It
                // carries the same device, timestamp and delta, and its source is the grid.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                SpeedTestScroller?.RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// The GO dial can only start a test. Cancelling is done through the toggle button.
        /// </summary>
        public void BtnDialGo_Click(object sender, MouseButtonEventArgs e)
        {
            if (!_speedTestEngine.IsRunning)
                StartSpeedTest();
        }

        /// <summary>
        /// One button toggles on the engine's running flag. StartSpeedTest and CancelSpeedTest each
        /// restyle it to its opposite role.
        /// </summary>
        private void BtnToggleSpeedTest_Click(object sender, RoutedEventArgs e)
        {
            if (_speedTestEngine.IsRunning)
            {
                CancelSpeedTest();
            }
            else
            {
                StartSpeedTest();
            }
        }
        /// <summary>
        /// Switches the page into the running state. It swaps the dial containers, turns the toggle
        /// into a red Cancel button, clears peaks, samples, sparklines and result labels, resets
        /// the gauge to zero and starts the easing timer. It then launches the engine on a pool
        /// thread, and from then on the UI is driven only by OnSpeedTestProgressUpdated.
        /// </summary>
        public void StartSpeedTest()
        {
            // Switch containers to running state
            if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Collapsed;
            if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Visible;
            if (TxtBtnIcon != null) TxtBtnIcon.Text = "⏹ ";
            if (TxtBtnLabel != null) TxtBtnLabel.Text = "Cancel Test";
            if (BtnToggleSpeedTest != null) BtnToggleSpeedTest.Background = CancelBtnBrush;

            // Reset visual indicators and telemetry properties
            _peakDlMbps = 0;
            _peakUlMbps = 0;
            _dlSamples.Clear();
            _ulSamples.Clear();
            UpdateSparkline(DlMiniWave, _dlSamples, 0);
            UpdateSparkline(UlMiniWave, _ulSamples, 0);
            
            if (TxtDlPeak != null) TxtDlPeak.Text = "Peak: -- Mbps";
            if (TxtUlPeak != null) TxtUlPeak.Text = "Peak: -- Mbps";
            
            if (TxtSpeedFinalDl != null) TxtSpeedFinalDl.Text = "0.0";
            if (TxtSpeedFinalUl != null) TxtSpeedFinalUl.Text = "0.0";
            if (TxtSpeedPing != null) TxtSpeedPing.Text = "-- ms";
            if (TxtSpeedJitter != null) TxtSpeedJitter.Text = "-- ms";
            if (TxtSpeedPacketLoss != null) TxtSpeedPacketLoss.Text = "0.0 %";
            
            if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = "0.00";
            if (TxtSpeedTestUnit != null) TxtSpeedTestUnit.Text = "Mbps";

            // Start with ping (amber) phase — idle arrow
            SetMeterPhaseVisuals(PingColorBrush, "⟳", "ms");

            // Reset animation state trackers
            _displaySpeedValue = 0;
            _targetSpeedValue = 0;
            // -135 degrees is the needle's zero position, matching CalculateArcPercentage(0) in
            // the timer's angle formula.
            if (_needleRotation != null) _needleRotation.Angle = -135;
            if (GaugeSpeedArc != null) GaugeSpeedArc.Visibility = Visibility.Collapsed;
            
            _speedLerpTimer.Start();
            
            // Set visual step indicator to Phase 1 (Ping)
            SetStepWorkflowState(StepWorkflowState.TestingPing);

            // Run speed test engine on background task to prevent UI thread blocking
            string serverIdToRun = _selectedServerId;
            // The returned task is discarded. The page learns how the run ended only through
            // progress events, including the Failed and Cancelled phases.
            _ = Task.Run(() => _speedTestEngine.RunTestAsync(serverIdToRun));
        }

        /// <summary>
        /// Asks the engine to stop and restores the idle layout straight away: GO dial shown,
        /// result panel hidden, toggle back to Start, timer stopped and gauge zeroed. The step
        /// indicators switch to Cancelled based on the samples gathered so far, so partly finished
        /// steps keep their check marks.
        /// </summary>
        private void CancelSpeedTest()
        {
            _speedTestEngine.CancelTest();

            if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Collapsed;
            if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Visible;
            if (PanelGoResult != null) PanelGoResult.Visibility = Visibility.Collapsed;
            if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "START TEST";
            
            if (TxtBtnIcon != null) TxtBtnIcon.Text = "▶ ";
            if (TxtBtnLabel != null) TxtBtnLabel.Text = "Start Speed Test";
            if (BtnToggleSpeedTest != null) BtnToggleSpeedTest.Background = StartBtnBrush;

            // The timer stops before the values are zeroed, so no further tick can redraw a stale
            // value over the reset dial.
            _speedLerpTimer.Stop();
            _displaySpeedValue = 0;
            _targetSpeedValue = 0;
            if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = "0.00";
            if (_needleRotation != null) _needleRotation.Angle = -135;
            if (GaugeSpeedArc != null) GaugeSpeedArc.Visibility = Visibility.Collapsed;

            SetStepWorkflowState(StepWorkflowState.Cancelled);
        }

        /// <summary>
        /// Applies one progress report on the UI thread. InvokeAsync queues each report, and
        /// reports at the same priority run in the order they were posted. Ping, jitter and
        /// packet-loss labels update on every report; the phase then sets step states, meter
        /// colours and the dial target. On completion, failure or cancel it also restores the
        /// end-of-test layout.
        /// </summary>
        private void OnSpeedTestProgressUpdated(SpeedTestProgress progress)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // 1. Bind individual telemetry properties
                if (TxtSpeedPing != null) TxtSpeedPing.Text = progress.PingMs > 0 ? $"{progress.PingMs} ms" : "—";
                // Jitter is shown only once a ping value exists, so a ping of 0 shows a dash for
                // both. Packet loss shows a dash only for negative values, so 0 displays as "0.0
                // %".
                if (TxtSpeedJitter != null) TxtSpeedJitter.Text = progress.PingMs > 0 ? $"{progress.JitterMs} ms" : "—";
                if (TxtSpeedPacketLoss != null) TxtSpeedPacketLoss.Text = progress.PacketLossPercent >= 0 ? $"{progress.PacketLossPercent:0.0} %" : "—";

                switch (progress.Phase)
                {
                    // Preparing resets the steps to Idle and shows "CONNECTING..." on the GO
                    // label. The server label is replaced only when the report names a server.
                    case SpeedTestPhase.Preparing:
                        SetStepWorkflowState(StepWorkflowState.Idle);
                        SetMeterPhaseVisuals(PingColorBrush, "⟳", "ms");
                        if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "CONNECTING...";
                        if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = "0.00";
                        if (TxtSpeedTestSelectedServer != null && !string.IsNullOrWhiteSpace(progress.Server))
                        {
                            TxtSpeedTestSelectedServer.Text = progress.Server;
                        }
                        break;

                    case SpeedTestPhase.TestingPing:
                        SetStepWorkflowState(StepWorkflowState.TestingPing);
                        SetMeterPhaseVisuals(PingColorBrush, "⟳", "ms");
                        if (TxtSpeedTestSelectedServer != null && !string.IsNullOrWhiteSpace(progress.Server))
                        {
                            TxtSpeedTestSelectedServer.Text = progress.Server;
                        }
                        break;

                    // Download reports set the dial target, which the timer then eases toward. The
                    // download result label shows the live reading, and the peak label changes
                    // only when a new maximum arrives.
                    case SpeedTestPhase.TestingDownload:
                        SetStepWorkflowState(StepWorkflowState.TestingDownload);
                        SetMeterPhaseVisuals(DownloadColorBrush, "↓");
                        _targetSpeedValue = progress.CurrentSpeedMbps;
                        if (TxtSpeedFinalDl != null) TxtSpeedFinalDl.Text = progress.CurrentSpeedMbps.ToString("0.0");
                        if (progress.CurrentSpeedMbps > _peakDlMbps)
                        {
                            _peakDlMbps = progress.CurrentSpeedMbps;
                            if (TxtDlPeak != null) TxtDlPeak.Text = $"Peak: {_peakDlMbps:0.0} Mbps";
                        }

                        // Record speed sample for live mini wave sparkline
                        if (progress.CurrentSpeedMbps >= 0.0)
                        {
                            // Each report adds one sample, so sparkline spacing follows the number
                            // of reports, not elapsed time. Negative readings are left out of the
                            // samples.
                            _dlSamples.Add(progress.CurrentSpeedMbps);
                            UpdateSparkline(DlMiniWave, _dlSamples, _peakDlMbps);
                        }
                        break;

                    // Same handling as download, but in indigo with an up arrow, feeding the
                    // upload peak, label and samples.
                    case SpeedTestPhase.TestingUpload:
                        SetStepWorkflowState(StepWorkflowState.TestingUpload);
                        SetMeterPhaseVisuals(UploadColorBrush, "↑");
                        _targetSpeedValue = progress.CurrentSpeedMbps;
                        if (TxtSpeedFinalUl != null) TxtSpeedFinalUl.Text = progress.CurrentSpeedMbps.ToString("0.0");
                        if (progress.CurrentSpeedMbps > _peakUlMbps)
                        {
                            _peakUlMbps = progress.CurrentSpeedMbps;
                            if (TxtUlPeak != null) TxtUlPeak.Text = $"Peak: {_peakUlMbps:0.0} Mbps";
                        }

                        // Record speed sample for live mini wave sparkline
                        if (progress.CurrentSpeedMbps >= 0.0)
                        {
                            _ulSamples.Add(progress.CurrentSpeedMbps);
                            UpdateSparkline(UlMiniWave, _ulSamples, _peakUlMbps);
                        }
                        break;

                    case SpeedTestPhase.Calculating:
                        SetStepWorkflowState(StepWorkflowState.Calculating);
                        break;

                    // Sets both the display value and the target to the final download speed, so
                    // the dial jumps straight to the result with no easing. The timer is not
                    // stopped here and simply holds that value.
                    case SpeedTestPhase.Completed:
                        SetStepWorkflowState(StepWorkflowState.Completed);
                        _targetSpeedValue = progress.FinalDownloadMbps;
                        _displaySpeedValue = progress.FinalDownloadMbps;

                        if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = progress.FinalDownloadMbps.ToString("0.00");
                        if (TxtSpeedTestUnit != null) TxtSpeedTestUnit.Text = "Mbps";

                        if (TxtSpeedFinalDl != null) TxtSpeedFinalDl.Text = progress.FinalDownloadMbps.ToString("0.0");
                        // A run that measured only download shows "N/A" for upload instead of its
                        // upload figure.
                        if (progress.ResultState == SpeedTestResultState.DownloadOnlySuccess)
                        {
                            if (TxtSpeedFinalUl != null) TxtSpeedFinalUl.Text = "N/A";
                        }
                        else
                        {
                            if (TxtSpeedFinalUl != null) TxtSpeedFinalUl.Text = progress.FinalUploadMbps.ToString("0.0");
                        }

                        // Finalize mini-wave sparklines with full measurement history
                        UpdateSparkline(DlMiniWave, _dlSamples, _peakDlMbps);
                        UpdateSparkline(UlMiniWave, _ulSamples, _peakUlMbps);

                        // Switch GO container back to visible
                        if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Collapsed;
                        if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Visible;
                        if (PanelGoResult != null) PanelGoResult.Visibility = Visibility.Visible;
                        if (TxtGoFinalDl != null) TxtGoFinalDl.Text = progress.FinalDownloadMbps.ToString("0.0");
                        if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "TEST AGAIN";

                        if (TxtBtnIcon != null) TxtBtnIcon.Text = "▶ ";
                        if (TxtBtnLabel != null) TxtBtnLabel.Text = "Start Speed Test";
                        if (BtnToggleSpeedTest != null) BtnToggleSpeedTest.Background = StartBtnBrush;

                        // Only a positive final download is recorded. A completion with zero
                        // download updates the display but adds nothing to the history.
                        if (progress.FinalDownloadMbps > 0)
                        {
                            // The time is stored in UTC. A blank server falls back to "Auto
                            // (Fastest)", and download-only results get "(Upload N/A)" appended to
                            // the connection type. RowIndex 1 marks the new top row.
                            var result = new SpeedTestResultRecord
                            {
                                TestedAt = DateTime.UtcNow,
                                DownloadMbps = progress.FinalDownloadMbps,
                                UploadMbps = progress.FinalUploadMbps,
                                PingMs = progress.PingMs,
                                JitterMs = progress.JitterMs,
                                Server = string.IsNullOrWhiteSpace(progress.Server) ? "Auto (Fastest)" : progress.Server,
                                Notes = progress.ResultState == SpeedTestResultState.DownloadOnlySuccess
                                    ? $"{DetectActiveConnectionType()} (Upload N/A)"
                                    : DetectActiveConnectionType(),
                                RowIndex = 1
                            };

                            // Instant UI Insertion: Insert at the top of the collection directly without reloading to guarantee 100% responsive speed
                            _speedTestHistoryRecords.Insert(0, result);
                            // Both counters grow by one, so the next page's offset and the badge
                            // total include the inserted row. For example, "Showing 15 of 40"
                            // becomes "Showing 16 of 41".
                            _historyLoadedOffset++; _historyTotalCount++;
                            if (TxtHistoryCountBadge != null) TxtHistoryCountBadge.Text = $"Showing {_speedTestHistoryRecords.Count} of {_historyTotalCount}";
                            // Every older row moves down one place, so rows 2 to n are renumbered
                            // after the insert at index 0.
                            for (int i = 1; i < _speedTestHistoryRecords.Count; i++)
                            {
                                _speedTestHistoryRecords[i].RowIndex = i + 1;
                            }

                            if (TxtSpeedTestHistoryEmpty != null) TxtSpeedTestHistoryEmpty.Visibility = Visibility.Collapsed;
                            if (GridSpeedTestHistory != null)
                            {
                                // Selecting index 0 highlights the new result at the top of the
                                // grid.
                                GridSpeedTestHistory.SelectedIndex = 0;
                            }

                            // Background fire-and-forget database persistence with exception handling
                            if (_historyRepo != null)
                            {
                                // The row is already shown before saving starts. A save failure is
                                // only logged; the row stays in the grid until the next full
                                // reload, which shows only what the repository holds.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await _historyRepo.SaveSpeedTestAsync(result);
                                    }
                                    catch (Exception ex)
                                    {
                                        _log?.Error("Failed to save speed test result to database.", ex, nameof(SpeedTestPage));
                                    }
                                });
                            }
                        }
                        break;

                    // Mirrors the Cancelled reset, with three differences: step four reads "Test
                    // Failed", the GO and toggle labels offer a retry, and an alert shows the
                    // engine's status message plus any diagnostics.
                    case SpeedTestPhase.Failed:
                        SetStepWorkflowState(StepWorkflowState.Cancelled);
                        // This must follow SetStepWorkflowState, which has just written "Test
                        // Cancelled" into the same label.
                        if (StepText4 != null) StepText4.Text = "Test Failed";
                        
                        _speedLerpTimer.Stop();
                        _displaySpeedValue = 0;
                        _targetSpeedValue = 0;
                        if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Collapsed;
                        if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Visible;
                        if (PanelGoResult != null) PanelGoResult.Visibility = Visibility.Collapsed;
                        if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "RETRY TEST";
                        if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = "0.00";
                        if (_needleRotation != null) _needleRotation.Angle = -135;
                        if (GaugeSpeedArc != null) GaugeSpeedArc.Visibility = Visibility.Collapsed;
                        if (TxtBtnIcon != null) TxtBtnIcon.Text = "▶ ";
                        if (TxtBtnLabel != null) TxtBtnLabel.Text = "Retry Speed Test";
                        if (BtnToggleSpeedTest != null) BtnToggleSpeedTest.Background = StartBtnBrush;

                        // Show graceful diagnostics alert
                        if (_host != null && !string.IsNullOrWhiteSpace(progress.StatusMessage))
                        {
                            // Diagnostics are appended under a heading after a blank line only
                            // when present. Otherwise the status message is shown alone.
                            var message = !string.IsNullOrWhiteSpace(progress.DiagnosticSummary)
                                ? $"{progress.StatusMessage}\n\nDiagnostics:\n{progress.DiagnosticSummary}"
                                : progress.StatusMessage;

                            _host.ShowAlertModalAsync("Speed Test Unavailable", message, iconType: "warning");
                        }
                        break;

                    // Performs the same reset as CancelSpeedTest. It also covers runs that the
                    // engine stops on its own.
                    case SpeedTestPhase.Cancelled:
                        SetStepWorkflowState(StepWorkflowState.Cancelled);
                        if (StepText4 != null) StepText4.Text = "Test Cancelled";
                        
                        _speedLerpTimer.Stop();
                        _displaySpeedValue = 0;
                        _targetSpeedValue = 0;
                        if (DialGaugeContainer != null) DialGaugeContainer.Visibility = Visibility.Collapsed;
                        if (DialGoContainer != null) DialGoContainer.Visibility = Visibility.Visible;
                        if (PanelGoResult != null) PanelGoResult.Visibility = Visibility.Collapsed;
                        if (TxtGoActionLabel != null) TxtGoActionLabel.Text = "START TEST";
                        if (TxtSpeedTestValue != null) TxtSpeedTestValue.Text = "0.00";
                        if (_needleRotation != null) _needleRotation.Angle = -135;
                        if (GaugeSpeedArc != null) GaugeSpeedArc.Visibility = Visibility.Collapsed;
                        if (TxtBtnIcon != null) TxtBtnIcon.Text = "▶ ";
                        if (TxtBtnLabel != null) TxtBtnLabel.Text = "Start Speed Test";
                        if (BtnToggleSpeedTest != null) BtnToggleSpeedTest.Background = StartBtnBrush;
                        break;
                }
            });
        }

        private static void UpdateMiniWave(Path? path, double current, double peak, bool isDownload)
        {
        }

        private void UpdateQualitySummary(double dlMbps, double ulMbps, int pingMs)
        {
        }

        /// <summary>
        /// Opens the button's context menu on a normal click, placed against the button, instead of
        /// needing a right-click.
        /// </summary>
        private void BtnSelectServer_Click(object sender, RoutedEventArgs e)
        {
            if (BtnSelectServer.ContextMenu != null)
            {
                BtnSelectServer.ContextMenu.PlacementTarget = BtnSelectServer;
                BtnSelectServer.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The menu item's header becomes the shown server name and its Tag the id passed to the
        /// next run. A missing header or Tag falls back to "Auto (Fastest)" or "auto". Nothing
        /// changes if the server label is absent.
        /// </summary>
        private void MenuItemServer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && TxtSpeedTestSelectedServer != null)
            {
                TxtSpeedTestSelectedServer.Text = menuItem.Header?.ToString() ?? "Auto (Fastest)";
                _selectedServerId = menuItem.Tag?.ToString() ?? "auto";
            }
        }

        private void BtnLoadSpeedTestHistory_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadSpeedTestHistoryAsync();
        }

        private async void BtnClearSpeedTestHistory_Click(object sender, RoutedEventArgs e)
        {
            // Both the host, for the confirm modal, and the repository are required. Without
            // either, the click does nothing.
            if (_host == null || _historyRepo == null) return;
            
            var confirmed = await _host.ShowConfirmModalAsync(
                "Confirm Clear History",
                "Are you sure you want to permanently clear all speed test history records?",
                okText: "Clear All",
                cancelText: "Cancel",
                iconType: "trash");

            if (confirmed)
            {
                // The in-memory list is cleared only after the repository call returns. If the
                // clear throws, an error alert is shown and the grid keeps its rows.
                try
                {
                    await _historyRepo.ClearSpeedTestHistoryAsync();
                }
                catch (Exception ex)
                {
                    await _host.ShowAlertModalAsync("Clear History Error", $"Failed to clear speed test history: {ex.Message}", iconType: "error");
                    return;
                }
                // Pagination state is reset together with the rows. Setting _hasMoreHistory to
                // false stops scroll-triggered loads until a full reload works it out again.
                _speedTestHistoryRecords.Clear();
                
                _historyLoadedOffset = 0;
                _historyTotalCount = 0;
                _hasMoreHistory = false;

                if (TxtHistoryCountBadge != null) TxtHistoryCountBadge.Text = "0 results";
                if (BtnHistoryLoadMore != null) BtnHistoryLoadMore.Visibility = Visibility.Collapsed;
                if (TxtHistoryAllLoaded != null) TxtHistoryAllLoaded.Visibility = Visibility.Collapsed;
                if (TxtSpeedTestHistoryEmpty != null) TxtSpeedTestHistoryEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Exports the rows currently loaded in the grid, not the whole repository, to a CSV file
        /// the user picks. Write failures are reported in an error alert instead of being thrown.
        /// </summary>
        private async void BtnExportSpeedTestHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_speedTestHistoryRecords.Count == 0)
            {
                if (_host != null)
                    await _host.ShowAlertModalAsync("Export History", "No speed test records found to export.", iconType: "info");
                return;
            }

            // The default file name includes the local time in yyyyMMdd_HHmmss form, so repeated
            // exports suggest different names.
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Speed Test History to CSV",
                Filter = "CSV Spreadsheet (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = $"SpeedTest_History_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                DefaultExt = ".csv"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("#,DATE & TIME,DOWNLOAD (Mbps),UPLOAD (Mbps),PING (ms),JITTER (ms),SERVER,NETWORK,STATUS");
                    foreach (var r in _speedTestHistoryRecords)
                    {
                        // Rows are written in grid order with their shown row numbers. Speeds have
                        // one decimal, ping and jitter are rounded to whole ms, and the server
                        // name is wrapped in quotes.
                        sb.AppendLine($"{r.RowIndex},{r.FormattedDate},{r.DownloadMbps:0.0},{r.UploadMbps:0.0},{r.PingMs:0},{r.JitterMs:0},\"{r.Server}\",{r.NetworkDisplay},{r.DownloadQuality}");
                    }
                    // Encoding.UTF8 writes a byte-order mark before the text.
                    await System.IO.File.WriteAllTextAsync(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    
                    if (_host != null)
                        await _host.ShowAlertModalAsync("Export Completed", $"Successfully exported {_speedTestHistoryRecords.Count} test records to:\n{sfd.FileName}", iconType: "success");
                }
                catch (Exception ex)
                {
                    if (_host != null)
                        await _host.ShowAlertModalAsync("Export Error", $"Failed to save CSV file: {ex.Message}", iconType: "error");
                }
            }
        }

        /// <summary>
        /// Reloads the history from the start. It gets the total count, then the first page of 15,
        /// replaces the grid contents numbered from 1, and sets the empty, badge, load-more and
        /// all-loaded indicators. The grid is cleared only after both queries return, so if either
        /// throws, the error is logged and the existing rows stay.
        /// </summary>
        public async Task LoadSpeedTestHistoryAsync()
        {
            if (_historyRepo == null) return;
            try
            {
                _historyLoadedOffset = 0;
                _isLoadingMoreHistory = false;

                _historyTotalCount = await _historyRepo.GetSpeedTestHistoryCountAsync();
                
                var records = await _historyRepo.GetSpeedTestHistoryAsync(HistoryPageSize, 0);
                _speedTestHistoryRecords.Clear();
                int rowIndex = 1;
                foreach (var r in records)
                {
                    r.RowIndex = rowIndex++;
                    _speedTestHistoryRecords.Add(r);
                }

                _historyLoadedOffset = records.Count;
                // Example: with 40 stored rows and 15 loaded, more pages remain. With 10 stored,
                // all 10 load and the load-more button is hidden.
                _hasMoreHistory = _historyLoadedOffset < _historyTotalCount;

                // Rebinds only if the grid's ItemsSource was pointed somewhere else. Otherwise the
                // observable collection already updates the grid.
                if (GridSpeedTestHistory != null && GridSpeedTestHistory.ItemsSource != _speedTestHistoryRecords)
                {
                    GridSpeedTestHistory.ItemsSource = _speedTestHistoryRecords;
                }

                if (TxtSpeedTestHistoryEmpty != null)
                    TxtSpeedTestHistoryEmpty.Visibility = _speedTestHistoryRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                
                if (TxtHistoryCountBadge != null)
                {
                    TxtHistoryCountBadge.Text = _speedTestHistoryRecords.Count > 0 
                        ? $"Showing {_speedTestHistoryRecords.Count} of {_historyTotalCount}" 
                        : "0 results";
                }

                if (BtnHistoryLoadMore != null)
                    BtnHistoryLoadMore.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
                
                // "All loaded" shows only when nothing remains and at least one row exists. An
                // empty history shows the empty message instead.
                if (TxtHistoryAllLoaded != null)
                    TxtHistoryAllLoaded.Visibility = (!_hasMoreHistory && _speedTestHistoryRecords.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to load initial speed test history.", ex, nameof(SpeedTestPage));
            }
        }

        /// <summary>
        /// Appends the next page, starting at _historyLoadedOffset, and numbers the new rows after
        /// those already shown. The flag and _hasMoreHistory checks make overlapping scroll events
        /// produce a single request. The loading panel shows meanwhile, and finally hides it and
        /// clears the flag even if the query throws.
        /// </summary>
        public async Task LoadMoreHistoryRecordsAsync()
        {
            if (_isLoadingMoreHistory || !_hasMoreHistory || _historyRepo == null)
                return;

            _isLoadingMoreHistory = true;

            if (PanelHistoryLoading != null)
                PanelHistoryLoading.Visibility = Visibility.Visible;
            
            if (BtnHistoryLoadMore != null)
                BtnHistoryLoadMore.Visibility = Visibility.Collapsed;

            try
            {
                var records = await _historyRepo.GetSpeedTestHistoryAsync(HistoryPageSize, _historyLoadedOffset);
                if (records.Count > 0)
                {
                    int rowIndex = _speedTestHistoryRecords.Count + 1;
                    foreach (var r in records)
                    {
                        r.RowIndex = rowIndex++;
                        _speedTestHistoryRecords.Add(r);
                    }
                    _historyLoadedOffset += records.Count;
                }

                // Further pages are expected only when a full page came back and the offset is
                // still below the total. Example: with 40 stored rows the offset goes 15, 30, 40;
                // the third page returns 10 rows, fewer than 15, so loading stops.
                _hasMoreHistory = records.Count == HistoryPageSize && _historyLoadedOffset < _historyTotalCount;

                if (TxtHistoryCountBadge != null)
                    TxtHistoryCountBadge.Text = $"Showing {_speedTestHistoryRecords.Count} of {_historyTotalCount}";

                if (BtnHistoryLoadMore != null)
                    BtnHistoryLoadMore.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
                
                if (TxtHistoryAllLoaded != null)
                    TxtHistoryAllLoaded.Visibility = (!_hasMoreHistory && _speedTestHistoryRecords.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to lazy load more history records.", ex, nameof(SpeedTestPage));
            }
            finally
            {
                if (PanelHistoryLoading != null)
                    PanelHistoryLoading.Visibility = Visibility.Collapsed;
                _isLoadingMoreHistory = false;
            }
        }

        /// <summary>
        /// Starts a page load when the page is scrolled to within 140 units of its bottom.
        /// Requiring VerticalOffset above 0 stops it firing on a page that has not been scrolled.
        /// Example: with extent 2000 and viewport 600, it fires once the offset reaches 1260.
        /// </summary>
        private void SpeedTestScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalOffset > 0 &&
                e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 140 &&
                _hasMoreHistory &&
                !_isLoadingMoreHistory)
            {
                _ = LoadMoreHistoryRecordsAsync();
            }
        }

        /// <summary>
        /// Manual fallback for loading the next page. LoadMoreHistoryRecordsAsync applies the same
        /// guards as the scroll trigger.
        /// </summary>
        private void BtnHistoryLoadMore_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadMoreHistoryRecordsAsync();
        }
    }
}
