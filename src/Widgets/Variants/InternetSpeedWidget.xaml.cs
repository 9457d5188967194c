/*
 * Builds the internet speed widget after making sure the shared widget theme is loaded.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Internet Speed widget.</summary>
    public partial class InternetSpeedWidget : UserControl
    {
        public InternetSpeedWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
