/*
 * Builds the ring speed widget after making sure the shared widget theme is loaded.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Ring Speed widget.</summary>
    public partial class RingSpeedWidget : UserControl
    {
        public RingSpeedWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
