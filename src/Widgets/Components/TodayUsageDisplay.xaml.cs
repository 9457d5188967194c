/*
 * Displays today's traffic usage and exposes four boolean layout options. Label and icon are on by
 * default; split layout and divider are off. The only logic is in the constructor. It merges the
 * widget theme, builds the markup, then binds the control's own Visibility to ShowTodayUsage on
 * the inherited data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SpeedMonitor.Widgets.Components;

/// <summary>
/// Today's traffic usage, hidden when the shared ShowTodayUsage toggle is off.
/// Options: label / icons / split layout / divider.
/// </summary>
public partial class TodayUsageDisplay : UserControl
{
    public bool ShowLabel
    {
        get => (bool)GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }

    public bool ShowIcon
    {
        get => (bool)GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public bool ShowSplit
    {
        get => (bool)GetValue(ShowSplitProperty);
        set => SetValue(ShowSplitProperty, value);
    }

    public bool Divider
    {
        get => (bool)GetValue(DividerProperty);
        set => SetValue(DividerProperty, value);
    }

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(TodayUsageDisplay), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(TodayUsageDisplay), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowSplitProperty =
        DependencyProperty.Register(nameof(ShowSplit), typeof(bool), typeof(TodayUsageDisplay), new PropertyMetadata(false));

    public static readonly DependencyProperty DividerProperty =
        DependencyProperty.Register(nameof(Divider), typeof(bool), typeof(TodayUsageDisplay), new PropertyMetadata(false));

    public TodayUsageDisplay()
    {
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
        // The binding has only a path, so without a data context or that property it fails and
        // Visibility stays at its default Visible. Binding it here means every instance over the
        // same data follows one toggle.
        SetBinding(VisibilityProperty, new Binding("ShowTodayUsage")
        {
            Converter = new SpeedMonitor.Widgets.Converters.BooleanToVisibilityConverter()
        });
    }
}
