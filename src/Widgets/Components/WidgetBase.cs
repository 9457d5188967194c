using System.Windows;
using System.Windows.Controls;
using SpeedMonitor.Widgets.Models;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Base class for the control-based widgets.
/// Points the content at the shared <see cref="NetworkWidgetData"/> through
/// <c>NetworkMonitorService.Instance.Data</c>, and acquires the network monitor for exactly
/// as long as this widget is loaded — so multiple widgets share one update thread.
/// </summary>
public class WidgetBase : ContentControl
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(WidgetBase),
            new PropertyMetadata(new CornerRadius(10)));

    /// <summary>
    /// Per-instance corner radius for the card surface.
    /// </summary>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    static WidgetBase()
    {
        // Make sure this assembly's widget resources are loaded
        // so the templates resolve (no effect when already present).
        WidgetTheme.EnsureLoaded();
    }

    public WidgetBase()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private bool _acquired;

    /// <summary>
    /// The guard keeps a repeated Loaded from acquiring twice; a DataContext set by the host means
    /// the host owns the monitor lease.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Hosts already push the shared block; keep an explicit DataContext untouched.
        if (_acquired || DataContext is NetworkWidgetData) return;
        DataContext = NetworkMonitorService.Instance.Data;
        // Each Acquire is paired with exactly one Release in OnUnloaded, guarded by _acquired.
        NetworkMonitorService.Instance.Acquire();
        _acquired = true;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (!_acquired) return;
        NetworkMonitorService.Instance.Release();
        // Clears only the local value so the widget falls back to inherited data, and a reload
        // takes the acquire path again.
        ClearValue(DataContextProperty);   // do not leak borrowed data past Unload
        _acquired = false;
    }
}
