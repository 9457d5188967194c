using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SpeedMonitor.Widgets.Components;
using SpeedMonitor.Widgets.Models;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Widgets;

/// <summary>
/// Interactive showcase for the widget library: a data-source panel + a
/// grid of every widget rendering the same metrics at once.
/// </summary>
public partial class WidgetGalleryWindow : Window
{
    /// <summary>
    /// Simulated data shown while live mode is off. Today totals are in bytes; 1.8 GiB matches the
    /// initial download slider of 1843 MB.
    /// </summary>
    private readonly NetworkWidgetData _sim = new()
    {
        CpuUsage = 25,
        RamUsage = 68,
        TodayDownload = 1.8 * 1024 * 1024 * 1024,
        TodayUpload = 0.6 * 1024 * 1024 * 1024,
        Ping = 26,
        Jitter = 3
    };
    /// <summary>
    /// Ticks once per second to push a sample into the simulated data. It keeps running even while
    /// live mode is on.
    /// </summary>
    private readonly DispatcherTimer _simTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _live;

    public WidgetGalleryWindow()
    {
        WidgetTheme.EnsureLoaded();
        InitializeComponent();

        // Speeds are in bytes per second. 1.24 × 1024 × 1024 ≈ 1,300,234 B/s, which is about 1270
        // KB/s, the value set on the download slider.
        _sim.DownloadSpeed = 1.24 * 1024 * 1024;
        _sim.UploadSpeed = 328 * 1024;
        // Setting the sliders fires the ValueChanged handlers, which overwrite the speeds set just
        // above with slider value × 1024.
        DownSlider.Value = 1270;
        UpSlider.Value = 328;
        TodayDownSlider.Value = 1843;
        TodayUpSlider.Value = 614;
        SetContext(_sim);

        _simTimer.Tick += (_, _) => _sim.PushSample();
        _simTimer.Start();

        // The live service is reference-counted, so release only if this window acquired it.
        Closed += (_, _) =>
        {
            _simTimer.Stop();
            if (_live) NetworkMonitorService.Instance.Release();
        };
    }

    private void SetContext(NetworkWidgetData d)
    {
        ControlPanel.DataContext = d;
        WidgetPanel.DataContext = d;
    }

    private void LiveToggle_Changed(object sender, RoutedEventArgs e)
    {
        var live = LiveToggle.IsChecked == true;
        // Guards against unbalanced Acquire/Release calls if the event fires without an actual
        // state change.
        if (live == _live) return;
        _live = live;

        SimPanel.IsEnabled = !_live;
        if (_live)
        {
            // Copies the visibility flags first, so switching the source does not change which
            // rows are shown.
            var d = NetworkMonitorService.Instance.Data;
            d.ShowCpu = _sim.ShowCpu;
            d.ShowRam = _sim.ShowRam;
            d.ShowTodayUsage = _sim.ShowTodayUsage;
            d.ShowLatency = _sim.ShowLatency;

            NetworkMonitorService.Instance.Acquire();
            SetContext(d);
        }
        else
        {
            NetworkMonitorService.Instance.Release();
            SetContext(_sim);
        }
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // A preset Tag is "down,up" in KB/s. Parsing uses the current culture and throws on
        // malformed tags.
        var parts = ((string)((Button)sender).Tag).Split(',');
        DownSlider.Value = double.Parse(parts[0]);
        UpSlider.Value = double.Parse(parts[1]);
    }

    private void Down_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handlers can fire during InitializeComponent, before field initialisers are
        // guaranteed visible to readers; this null check covers that.
        if (_sim is not null) _sim.DownloadSpeed = e.NewValue * 1024;
    }

    private void Up_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_sim is not null) _sim.UploadSpeed = e.NewValue * 1024;
    }

    private void TodayDown_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider is in MB and the data is in bytes. For example, 614 MB becomes 643,825,664
        // bytes.
        if (_sim is not null) _sim.TodayDownload = e.NewValue * 1024 * 1024;
    }

    private void TodayUp_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_sim is not null) _sim.TodayUpload = e.NewValue * 1024 * 1024;
    }
}
