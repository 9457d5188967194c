/*
 * Builds the vertical traffic widget once the shared widget theme has been loaded for its markup.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Vertical Traffic widget.</summary>
    public partial class VerticalTrafficWidget : UserControl
    {
        public VerticalTrafficWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
