using System.Windows.Controls;
using SpeedMonitor.Widgets.Components;

namespace SpeedMonitor.Widgets.Variants;

public partial class DotCompactWidget : UserControl
{
    public DotCompactWidget()
    {
        // Theme resources are loaded before InitializeComponent, so resource lookups in the XAML
        // resolve.
        WidgetTheme.EnsureLoaded();
        InitializeComponent();
    }
}
