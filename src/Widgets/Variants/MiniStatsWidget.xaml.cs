/*
 * Builds the mini stats widget after making sure the shared widget theme is loaded.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Mini Stats widget.</summary>
    public partial class MiniStatsWidget : UserControl
    {
        public MiniStatsWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
