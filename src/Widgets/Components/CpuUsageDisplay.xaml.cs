/*
 * Shows CPU usage; the markup supplies the visuals, while the code-behind only prepares the theme,
 * binds the control's own Visibility and declares the switches the markup can read. ShowLabel,
 * ShowIcon, ShowBar, Divider and BarWidth are plain dependency properties with no change
 * callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SpeedMonitor.Widgets.Converters;
using SpeedMonitor.Widgets.Models;

namespace SpeedMonitor.Widgets.Components;

/// <summary>CPU% — icon + label + number.</summary>
public partial class CpuUsageDisplay : UserControl
{
    public CpuUsageDisplay()
    {
        // Runs before InitializeComponent, so whatever it sets up already exists when the markup
        // is built.
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
        // Hidden when the ShowCpu toggle is off
        SetBinding(VisibilityProperty, new Binding(nameof(NetworkWidgetData.ShowCpu))
        { Converter = new SpeedMonitor.Widgets.Converters.BooleanToVisibilityConverter() });
    }

    /// <summary>
    /// Label and icon default to on; bar and divider default to off.
    /// </summary>
    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(CpuUsageDisplay), new PropertyMetadata(true));
    public bool ShowLabel     { get => (bool)GetValue(ShowLabelProperty);     set => SetValue(ShowLabelProperty, value); }

    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(CpuUsageDisplay), new PropertyMetadata(true));
    public bool ShowIcon      { get => (bool)GetValue(ShowIconProperty);      set => SetValue(ShowIconProperty, value); }

    public static readonly DependencyProperty ShowBarProperty =
        DependencyProperty.Register(nameof(ShowBar), typeof(bool), typeof(CpuUsageDisplay), new PropertyMetadata(false));
    public bool ShowBar       { get => (bool)GetValue(ShowBarProperty);       set => SetValue(ShowBarProperty, value); }

    public static readonly DependencyProperty DividerProperty =
        DependencyProperty.Register(nameof(Divider), typeof(bool), typeof(CpuUsageDisplay), new PropertyMetadata(false));
    public bool Divider       { get => (bool)GetValue(DividerProperty);       set => SetValue(DividerProperty, value); }

    // Bar track width per element.
    public static readonly DependencyProperty BarWidthProperty =
        DependencyProperty.Register(nameof(BarWidth), typeof(double), typeof(CpuUsageDisplay), new PropertyMetadata(38.0));
    /// <summary>
    /// Default bar width is 38 device-independent units.
    /// </summary>
    public double BarWidth    { get => (double)GetValue(BarWidthProperty);    set => SetValue(BarWidthProperty, value); }
}
