/*
 * Builds the wave traffic widget after making sure the shared widget theme is loaded.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Wave Traffic widget.</summary>
    public partial class WaveTrafficWidget : UserControl
    {
        public WaveTrafficWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
