/*
 * Builds the minimal card widget after making sure the shared widget theme is loaded.
 */
using System.Windows.Controls;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Minimal Card widget.</summary>
    public partial class MinimalCardWidget : UserControl
    {
        public MinimalCardWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
        }
    }
}
