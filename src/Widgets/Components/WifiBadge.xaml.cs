using System.Windows;
using System.Windows.Controls;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Square badge with a Wi-Fi glyph, bound to the shared network data.
/// </summary>
public partial class WifiBadge : UserControl
{
    /// <summary>Square side in px; the glyph size follows at 58%.</summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(WifiBadge),
            new PropertyMetadata(20.0, (d, e) => d.SetValue(GlyphSizeProperty, (double)e.NewValue * 0.58)));

    /// <summary>
    /// Derived from Size by its change callback; the default 11.6 equals 20 × 0.58 because the
    /// callback does not run for the default Size.
    /// </summary>
    public static readonly DependencyProperty GlyphSizeProperty =
        DependencyProperty.Register(nameof(GlyphSize), typeof(double), typeof(WifiBadge), new PropertyMetadata(11.6));

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double GlyphSize
    {
        get => (double)GetValue(GlyphSizeProperty);
        set => SetValue(GlyphSizeProperty, value);
    }

    public WifiBadge()
    {
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
        // Standalone use (no host pushing a DataContext): bind to the shared data.
        Loaded += (s, e) =>
        {
            // Only fills in a missing DataContext; inherited or host data is kept. Unlike
            // WidgetBase, no Acquire happens here, so the monitor runs only if something else
            // holds it.
            if (DataContext == null && NetworkMonitorService.Instance?.Data != null)
                DataContext = NetworkMonitorService.Instance.Data;
        };
    }
}
