/*
 * A bindable model holding network speeds, connection state, CPU/RAM percentages, today's byte
 * totals, latency, display toggles and a short speed history. Writers set raw numbers. Setters
 * clamp them, compare them with the stored value, then recompute stored formatted strings,
 * log-scale fractions and the prominent direction, notifying only members whose value really
 * changed. Every notification passes through Raise. PushSample is a separate call that adds the
 * current speeds to fixed 40-slot histories and publishes new normalized arrays.
 */
using System.ComponentModel;
using SpeedMonitor.Helpers;

namespace SpeedMonitor.Widgets.Models;

/// <summary>
/// Live snapshot of NETWORK PERFORMANCE shared by all widgets.
/// Widgets read the presentation they need from here.
/// </summary>
public sealed class NetworkWidgetData : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    // All raises marshal to the UI thread. Background threads write properties
    // that bindings on the UI thread read; raising notifications from a
    // background thread would race the dependency property system.
    private void Raise(string n)
    {
        var app = System.Windows.Application.Current;
        // With no Application (for example in tests) or on the UI thread already, the event fires
        // synchronously. BeginInvoke is asynchronous, so a subscriber's getter reads the latest
        // value, which may be newer than the one that raised.
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(new Action(() =>
                PropertyChanged?.Invoke(this, new(n))));
        }
        else
            PropertyChanged?.Invoke(this, new(n));
    }
    /// <summary>
    /// Returns whether a change happened, so callers can raise composite names such as
    /// DownloadSpeedText only when a part moved.
    /// </summary>
    private bool SetStr(ref string field, string value, string name)
    { if (field == value) return false; field = value; Raise(name); return true; }
    private bool SetVal<T>(ref T field, T value, string name)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Raise(name); return true; }

    // ----- speed ------------------------------------------------------------
    private double _down, _up;
    public double DownloadSpeed
    {
        get => _down;
        // Changes under 1e-6 bytes/s are ignored and negatives are stored as 0. Any accepted
        // change refreshes every derived speed member, because the total and prominent values
        // depend on both directions.
        set { if (Math.Abs(_down - value) < 1e-6) return; _down = Math.Max(0, value); Raise(nameof(DownloadSpeed)); RefreshSpeeds(); }
    }
    public double UploadSpeed
    {
        get => _up;
        set { if (Math.Abs(_up - value) < 1e-6) return; _up = Math.Max(0, value); Raise(nameof(UploadSpeed)); RefreshSpeeds(); }
    }
    /// <summary>
    /// Not stored; RefreshSpeeds raises it on every refresh.
    /// </summary>
    public double TotalSpeed => _down + _up;

    // Formatted strings & fractions are stored FIELDS recomputed only when a
    // source value changes (RefreshSpeeds). Returning computed instances would
    // recreate strings every getter call → XAML re-layout every tick. Stored
    // fields notify only on real change, so idle TextBlocks are no-ops and a
    // change repaints exactly once.
    private string _downVal = "0", _downUnit = "KB/s";
    private string _upVal = "0", _upUnit = "KB/s";
    private string _totVal = "0", _totUnit = "KB/s";
    private string _promVal = "0", _promUnit = "KB/s";
    private string _promLabel = "Download", _promShort = "DL", _promArrow = "↓";

    public string DownloadValueText => _downVal;
    public string DownloadUnit => _downUnit;
    /// <summary>
    /// Composed on each read; RefreshSpeeds raises it only when the value or unit string changed.
    /// </summary>
    public string DownloadSpeedText => _downVal + " " + _downUnit;
    public string UploadValueText => _upVal;
    public string UploadUnit => _upUnit;
    public string UploadSpeedText => _upVal + " " + _upUnit;
    public string TotalValueText => _totVal;
    public string TotalUnit => _totUnit;

    private double _downFrac, _upFrac, _totFrac;
    public double DownloadFraction => _downFrac;
    public double UploadFraction => _upFrac;
    public double TotalFraction => _totFrac;

    // Prominent direction: whichever of DL/UL is currently higher.
    // Stored fields like the others (recomputed only on change).
    public string ProminentSpeedValue => _promVal;
    public string ProminentSpeedUnit => _promUnit;
    public string ProminentSpeedText => _promVal + " " + _promUnit;
    public string ProminentDirectionLabel => _promLabel;
    public string ProminentDirectionShort => _promShort;
    public string ProminentDirectionArrow => _promArrow;
    private bool _promIsUpload;
    public bool ProminentIsUpload => _promIsUpload;
    private double _promFrac;
    public double ProminentFraction => _promFrac;

    private SpeedUnit _speedUnit = SpeedUnit.AutoBytes;
    public SpeedUnit SpeedUnit
    {
        get => _speedUnit;
        // A new unit reformats the current speeds right away; the fractions do not depend on the
        // unit.
        set { if (SetVal(ref _speedUnit, value, nameof(SpeedUnit))) RefreshSpeeds(); }
    }

    private void RefreshSpeeds()
    {
        Format(_down, _speedUnit, out var dv, out var du);
        Format(_up, _speedUnit, out var uv, out var uu);
        Format(_down + _up, _speedUnit, out var tv, out var tu);
        // The single | evaluates both sides. With || a changed value would short-circuit, and the
        // unit would never be stored or notified.
        if (SetStr(ref _downVal, dv, nameof(DownloadValueText)) |
            SetStr(ref _downUnit, du, nameof(DownloadUnit)))
            Raise(nameof(DownloadSpeedText));
        if (SetStr(ref _upVal, uv, nameof(UploadValueText)) |
            SetStr(ref _upUnit, uu, nameof(UploadUnit)))
            Raise(nameof(UploadSpeedText));
        // The total has no composite text, so the change results are not needed.
        SetStr(ref _totVal, tv, nameof(TotalValueText));
        SetStr(ref _totUnit, tu, nameof(TotalUnit));
        Frac(ref _downFrac, _down, nameof(DownloadFraction));
        Frac(ref _upFrac, _up, nameof(UploadFraction));
        Frac(ref _totFrac, _down + _up, nameof(TotalFraction));

        // Prominent direction = whichever side is currently higher.
        var isUp = _up > _down && _up > 0;
        var pv = isUp ? _upVal : _downVal;
        var pu = isUp ? _upUnit : _downUnit;
        var pl = isUp ? "Upload" : "Download";
        var ps = isUp ? "UL" : "DL";
        var ar = isUp ? "↑" : "↓";
        var pf = isUp ? _upFrac : _downFrac;
        // Again | rather than || so all seven fields are stored and notified before the composite
        // is raised.
        if (SetStr(ref _promVal, pv, nameof(ProminentSpeedValue)) |
            SetStr(ref _promUnit, pu, nameof(ProminentSpeedUnit)) |
            SetStr(ref _promLabel, pl, nameof(ProminentDirectionLabel)) |
            SetStr(ref _promShort, ps, nameof(ProminentDirectionShort)) |
            SetStr(ref _promArrow, ar, nameof(ProminentDirectionArrow)) |
            SetVal(ref _promIsUpload, isUp, nameof(ProminentIsUpload)) |
            SetVal(ref _promFrac, pf, nameof(ProminentFraction)))
            Raise(nameof(ProminentSpeedText));

        Raise(nameof(TotalSpeed));
    }

    private const double MaxScaleKb = 102400;

    /// <summary>
    /// Log scale, so low speeds stay visible: 10 KB/s gives log10(11)/log10(102401) ≈ 0.21, 1 MB/s
    /// (1024 KB) ≈ 0.60, and 100 MB/s or more clamps to 1.
    /// </summary>
    private void Frac(ref double field, double bytesPerSec, string name)
    {
        var kb = bytesPerSec / 1024.0;
        var f = Math.Log10(1 + kb) / Math.Log10(1 + MaxScaleKb); // 100 MB/s reference
        f = Math.Min(1.0, Math.Max(0, f));
        // Moves under 0.004 are dropped, so tick-to-tick noise raises no notification; the stored
        // fraction can lag the exact value by that much.
        if (Math.Abs(f - field) < 0.004) return;
        field = f;
        Raise(name);
    }

    // ----- connection -------------------------------------------------------
    private bool _isOnline = true;
    public bool IsOnline
    {
        get => _isOnline;
        // StatusText depends on this flag, so it is raised on the same change.
        set { if (SetVal(ref _isOnline, value, nameof(IsOnline))) Raise(nameof(StatusText)); }
    }
    public string StatusText => _isOnline ? "Online" : "Offline";

    private string _connName = "Internet", _connType = "Auto-Detect";
    public string ConnectionName { get => _connName; set => SetStr(ref _connName, value, nameof(ConnectionName)); }
    public string ConnectionType { get => _connType; set => SetStr(ref _connType, value, nameof(ConnectionType)); }

    // ----- system usage -----------------------------------------------------
    // Clamped to 0-100 and rounded to whole percent, so the changed/unchanged
    // gate below only fires on a whole-percent change.
    private double _cpu, _ram;
    public double CpuUsage
    {
        get => _cpu;
        set
        {
            // Rounding happens before the comparison: 42.3 followed by 42.4 both store 42 and
            // notify nothing. Math.Round rounds halves to even, so 42.5 gives 42 and 43.5 gives
            // 44.
            if (SetVal(ref _cpu, Math.Round(Math.Min(100, Math.Max(0, value))), nameof(CpuUsage)))
            { Raise(nameof(CpuFraction)); Raise(nameof(CpuUsageText)); }
        }
    }
    public double RamUsage
    {
        get => _ram;
        set
        {
            if (SetVal(ref _ram, Math.Round(Math.Min(100, Math.Max(0, value))), nameof(RamUsage)))
            { Raise(nameof(RamFraction)); Raise(nameof(RamUsageText)); }
        }
    }
    public double CpuFraction => _cpu / 100.0;
    public double RamFraction => _ram / 100.0;
    /// <summary>
    /// The cast is exact because the stored value is already whole.
    /// </summary>
    public string CpuUsageText => $"{(int)_cpu}%";
    public string RamUsageText => $"{(int)_ram}%";

    // ----- today's network usage -------------------------------------------
    // Cumulative bytes recorded TODAY, not current speed.
    private double _tDown, _tUp;
    /// <summary>
    /// No change gate and no notification for the raw totals themselves; each write reformats all
    /// three texts, and SetStr notifies only the texts that differ.
    /// </summary>
    public double TodayDownload { get => _tDown; set { _tDown = Math.Max(0, value); RefreshToday(); } }
    public double TodayUpload { get => _tUp; set { _tUp = Math.Max(0, value); RefreshToday(); } }
    public double TodayTotal => _tDown + _tUp;
    private string _tDownTxt = "0 KB", _tUpTxt = "0 KB", _tTotTxt = "0 KB";
    public string TodayDownloadText => _tDownTxt;
    public string TodayUploadText => _tUpTxt;
    public string TodayTotalText => _tTotTxt;
    private void RefreshToday()
    {
        SetStr(ref _tDownTxt, FormatBytes(_tDown), nameof(TodayDownloadText));
        SetStr(ref _tUpTxt, FormatBytes(_tUp), nameof(TodayUploadText));
        SetStr(ref _tTotTxt, FormatBytes(_tDown + _tUp), nameof(TodayTotalText));
    }

    // ----- latency ----------------------------------------------------------
    private int _ping, _jitter;
    /// <summary>
    /// PingText is raised only when the ping value itself changes.
    /// </summary>
    public int Ping { get => _ping; set { if (SetVal(ref _ping, value, nameof(Ping))) Raise(nameof(PingText)); } }
    public int Jitter { get => _jitter; set { if (SetVal(ref _jitter, value, nameof(Jitter))) Raise(nameof(JitterText)); } }
    public string PingText => _ping + " ms";
    public string JitterText => _jitter + " ms";

    // ----- toggles ----------------------------------------------------------
    private bool _showCpu = true, _showRam = true, _showToday = true, _showLatency = true;
    public bool ShowCpu { get => _showCpu; set => SetVal(ref _showCpu, value, nameof(ShowCpu)); }
    public bool ShowRam { get => _showRam; set => SetVal(ref _showRam, value, nameof(ShowRam)); }
    public bool ShowTodayUsage { get => _showToday; set => SetVal(ref _showToday, value, nameof(ShowTodayUsage)); }
    public bool ShowLatency { get => _showLatency; set => SetVal(ref _showLatency, value, nameof(ShowLatency)); }

    // Raw sample history per direction plus the normalized wave the graph draws.
    public const int WavePoints = 40;
    /// <summary>
    /// Histories are shifted in place. The published wave arrays are replaced on each push, so an
    /// array a reader already holds is never altered later.
    /// </summary>
    private readonly double[] _dh = new double[WavePoints], _uh = new double[WavePoints];
    private double[] _dw = new double[WavePoints], _uw = new double[WavePoints];
    public double[] DownWave => _dw;
    public double[] UpWave => _uw;

    /// <summary>
    /// Samples whatever speeds are stored at call time, independent of the setters. The histories
    /// start as zeros, so after the first push only the last slot is non-zero.
    /// </summary>
    public void PushSample()
    {
        Shift(_dh, _down);
        Shift(_uh, _up);
        _dw = Normalize(_dh);
        _uw = Normalize(_uh);
        Raise(nameof(DownWave)); Raise(nameof(UpWave));
    }

    private static void Shift(double[] a, double v)
    {
        // Drops the oldest sample at index 0 and appends the newest at the end.
        Array.Copy(a, 1, a, 0, a.Length - 1);
        a[^1] = v;
    }

    /// <summary>
    /// Auto-scale the trend to its peak, with a 10 KB/s floor so that
    /// near-idle traffic is not blown up to full height.
    /// </summary>
    private static double[] Normalize(double[] a)
    {
        // With a 50 KB/s peak the scale is 51200, so a 25 KB/s sample draws 0.5. If no sample
        // exceeds 10 KB/s, the scale stays at 10240, so 5 KB/s also draws 0.5. Speeds are clamped
        // to ≥0, so results stay within 0 to 1.
        double scale = 10 * 1024;
        foreach (var v in a) if (v > scale) scale = v;
        var n = new double[a.Length];
        for (int i = 0; i < a.Length; i++) n[i] = a[i] / scale;
        return n;
    }

    // ----- formatting -------------------------------------------------------
    /// <summary>Speed as value + unit (value has no unit suffix).</summary>
    public static void Format(double bytesPerSec, SpeedUnit speedUnit, out string value, out string unit)
    {
        (value, unit) = FormatHelper.FormatSpeedParts(bytesPerSec, speedUnit);
    }

    public static void Format(double bytesPerSec, out string value, out string unit)
    {
        // Shorthand for the automatic byte-based unit.
        Format(bytesPerSec, SpeedUnit.AutoBytes, out value, out unit);
    }

    public static string FormatBytes(double bytes)
    {
        return FormatHelper.FormatDataSize(bytes);
    }
}
