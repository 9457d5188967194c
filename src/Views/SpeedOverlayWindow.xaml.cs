/*
 * Shows live download and upload figures with a connection status dot in a window the user can
 * drag, and turns user actions into events instead of acting on them. The host pushes state in
 * through UpdateMetrics, SetAlwaysOnTop, SetOpacityLevel, SetLocked and PopulateAdapters, and
 * handles the Request events and PositionChanged. The _isLocked flag, set only by SetLocked,
 * decides whether the mouse handlers move the window and report its position.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpeedMonitor.Models;

namespace SpeedMonitor.Views
{
    public partial class SpeedOverlayWindow : Window
    {
        private bool _isLocked = false;

        public event Action? RequestOpenSettings;
        public event Action? RequestOpenDetails;
        public event Action? RequestResetStats;
        public event Action<bool>? RequestToggleAlwaysOnTop;
        public event Action<bool>? RequestToggleLock;
        public event Action<string>? RequestSelectAdapter;
        public event Action? RequestMinimizeToTray;
        public event Action? RequestExit;
        /// <summary>
        /// Carries the window's Left and Top after a drag, so the host can store where the overlay
        /// sits.
        /// </summary>
        public event Action<double, double>? PositionChanged;

        public SpeedOverlayWindow()
        {
            InitializeComponent();
        }

        public void UpdateMetrics(SpeedMetricsModel metrics)
        {
            TxtDownloadValue.Text = metrics.DownloadValue;
            TxtDownloadUnit.Text = metrics.DownloadUnit;
            TxtUploadValue.Text = metrics.UploadValue;
            TxtUploadUnit.Text = metrics.UploadUnit;

            // A new brush is built on each update; the dot colour and tooltip follow only
            // IsConnected.
            StatusDot.Fill = metrics.IsConnected
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));

            StatusDot.ToolTip = metrics.IsConnected
                ? $"Active: {metrics.ActiveAdapterName}"
                : "No Network Connection";
        }

        public void SetAlwaysOnTop(bool topMost)
        {
            Topmost = topMost;
            MenuAlwaysOnTop.IsChecked = topMost;
        }

        public void SetOpacityLevel(double opacity)
        {
            // Fades the border, not the window itself, and keeps it visible: 0.05 becomes 0.2, and
            // 1.5 becomes 1.0.
            MainBorder.Opacity = Math.Clamp(opacity, 0.2, 1.0);
        }

        public void SetLocked(bool locked)
        {
            // Changes only local state and the menu check; RequestToggleLock is not raised here,
            // so calling this from the host's toggle handler does not loop.
            _isLocked = locked;
            MenuLockPosition.IsChecked = locked;
        }

        public void PopulateAdapters(List<NetworkAdapterModel> adapters, string selectedId)
        {
            // Rebuilds the submenu from scratch so that repeated calls do not stack duplicate
            // entries.
            MenuAdapters.Items.Clear();

            var autoItem = new MenuItem
            {
                Header = "Auto-Detect Active Adapter",
                IsCheckable = true,
                IsChecked = selectedId == "AUTO",
                Tag = "AUTO"
            };
            autoItem.Click += (s, e) => RequestSelectAdapter?.Invoke("AUTO");
            MenuAdapters.Items.Add(autoItem);
            MenuAdapters.Items.Add(new Separator());

            foreach (var adapter in adapters)
            {
                var item = new MenuItem
                {
                    Header = $"{adapter.Name} ({adapter.TypeName})",
                    IsCheckable = true,
                    IsChecked = adapter.Id == selectedId,
                    Tag = adapter.Id,
                    ToolTip = $"{adapter.Description}\nStatus: {adapter.Status}\nIP: {adapter.IpAddress}"
                };
                item.Click += (s, e) =>
                {
                    // Reads the id back from the clicked item's Tag rather than from the loop
                    // variable.
                    if (s is MenuItem mi && mi.Tag is string id)
                    {
                        RequestSelectAdapter?.Invoke(id);
                    }
                };
                MenuAdapters.Items.Add(item);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isLocked && e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    // DragMove returns only when the button is released, so the position reported
                    // next is the final one.
                    DragMove();
                    PositionChanged?.Invoke(Left, Top);
                }
                catch
                {
                    // Ignore drag errors if mouse button is released too fast
                }
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isLocked)
            {
                // This also runs after a drag, so one drag can report the same position twice.
                PositionChanged?.Invoke(Left, Top);
            }
        }

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RequestOpenDetails?.Invoke();
        }

        private void MenuDetails_Click(object sender, RoutedEventArgs e) => RequestOpenDetails?.Invoke();
        private void MenuSettings_Click(object sender, RoutedEventArgs e) => RequestOpenSettings?.Invoke();
        private void MenuResetStats_Click(object sender, RoutedEventArgs e) => RequestResetStats?.Invoke();
        /// <summary>
        /// Passes the menu item's check state; Topmost changes only once the host calls
        /// SetAlwaysOnTop.
        /// </summary>
        private void MenuAlwaysOnTop_Click(object sender, RoutedEventArgs e) => RequestToggleAlwaysOnTop?.Invoke(MenuAlwaysOnTop.IsChecked);
        private void MenuLockPosition_Click(object sender, RoutedEventArgs e) => RequestToggleLock?.Invoke(MenuLockPosition.IsChecked);
        private void MenuMinimizeToTray_Click(object sender, RoutedEventArgs e) => RequestMinimizeToTray?.Invoke();
        private void MenuExit_Click(object sender, RoutedEventArgs e) => RequestExit?.Invoke();
    }
}
