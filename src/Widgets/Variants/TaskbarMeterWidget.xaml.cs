using System.Windows;
using System.Windows.Controls;
using SpeedMonitor.Widgets.Models;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Widgets.Variants
{
    /// <summary>Taskbar Meter widget; binds the shared live data itself when its host supplies none.</summary>
    public partial class TaskbarMeterWidget : UserControl
    {
        public TaskbarMeterWidget()
        {
            Components.WidgetTheme.EnsureLoaded();
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// True only while this control holds a reference on the shared service, so each Acquire is
        /// paired with exactly one Release.
        /// </summary>
        private bool _acquired;

        /// <summary>Binds the live shared data when no widget data was supplied by the host.</summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after re-parenting; the flag stops a second Acquire, and
            // host-supplied data is left alone.
            if (_acquired || DataContext is NetworkWidgetData) return;
            DataContext = NetworkMonitorService.Instance.Data;
            NetworkMonitorService.Instance.Acquire();
            _acquired = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_acquired) return;
            NetworkMonitorService.Instance.Release();
            // ClearValue rather than null so an inherited DataContext from the host can apply
            // again.
            ClearValue(DataContextProperty);
            _acquired = false;
        }
    }
}
