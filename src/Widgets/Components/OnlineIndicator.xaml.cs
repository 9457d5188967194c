/*
 * Online/offline indicator whose look comes from its markup. The code-behind makes the theme call
 * before building that markup and adds one ShowLabel switch, which defaults to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Components;

/// <summary>Online / offline indicator.</summary>
public partial class OnlineIndicator : UserControl
{
    public OnlineIndicator()
    {
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
    }

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(OnlineIndicator), new PropertyMetadata(true));
    public bool ShowLabel { get => (bool)GetValue(ShowLabelProperty); set => SetValue(ShowLabelProperty, value); }
}
