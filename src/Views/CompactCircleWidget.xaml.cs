using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SpeedMonitor.Models;
using SpeedMonitor.Widgets;
using SpeedMonitor.Widgets.Services;

namespace SpeedMonitor.Views
{
    /// <summary>
    /// Borderless desktop widget window. Hosts one catalog variant bound to the shared
    /// NetworkMonitorService data, and holds that service while the window is shown.
    /// </summary>
    public partial class CompactCircleWidget : Window
    {
        /// <summary>Placement used by <see cref="DockToTaskbar"/>.</summary>
        public enum TaskbarDockAlignment
        {
            /// <summary>Inside the taskbar band of the primary screen, scaled down to its thickness.</summary>
            AutoFit
        }

        public event Action? RequestRestoreMainWindow;
        public event Action? RequestOpenMainWindowKeepWidget;
        public event Action? RequestPerformance;
        public event Action? RequestWidgetLibrary;
        public event Action? RequestPreferences;
        public event Action? RequestExit;
        public event Action<bool>? RequestToggleAlwaysOnTop;
        public event Action<double, double>? PositionChanged;
        public event Action<int>? WidgetVariantChanged;

        private bool _isLocked;
        private bool _alwaysOnTop;
        private bool _desktopPinned;
        private bool _monitorHeld;
        private int _variantIndex;

        public CompactCircleWidget()
        {
            InitializeComponent();

            foreach (var item in WidgetCatalog.Items)
            {
                var styleItem = new MenuItem { Header = $"{item.NumberPrefix} {item.Title}", IsCheckable = true, Tag = item.Index };
                styleItem.Click += MenuStyleItem_Click;
                MenuStyle.Items.Add(styleItem);
            }

            IsVisibleChanged += (s, e) => HoldMonitor(IsVisible);
            Closed += (s, e) => HoldMonitor(false);

            // A first variant gives the window a real Width and Height before the owner places it.
            SetWidgetVariant(0);
        }

        /// <summary>Replaces the hosted widget with a new instance of the catalog entry.</summary>
        public void SetWidgetVariant(int index)
        {
            var item = WidgetCatalog.GetByIndex(index);
            var widget = WidgetCatalog.CreateWidget(item.Index);
            widget.DataContext = NetworkMonitorService.Instance.Data;
            WidgetHost.LayoutTransform = Transform.Identity;
            WidgetHost.Content = widget;
            _variantIndex = item.Index;

            foreach (MenuItem styleItem in MenuStyle.Items)
                styleItem.IsChecked = (int)styleItem.Tag == item.Index;

            FitToContent();
        }

        /// <summary>
        /// A style picked from the dashboard. Asked for the style it already shows, the widget moves
        /// to the centre of the primary work area instead and reports the position as a drag does.
        /// </summary>
        public void SelectWidgetVariant(int index)
        {
            if (WidgetCatalog.GetByIndex(index).Index != _variantIndex)
            {
                SetWidgetVariant(index);
                return;
            }
            Rect work = SystemParameters.WorkArea;
            Left = work.Left + (work.Width - Width) / 2;
            Top = work.Top + (work.Height - Height) / 2;
            PositionChanged?.Invoke(Left, Top);
        }

        public void SetLockPosition(bool locked)
        {
            _isLocked = locked;
        }

        /// <summary>Ignored for Topmost while the widget is pinned to the desktop.</summary>
        public void SetAlwaysOnTop(bool topMost)
        {
            _alwaysOnTop = topMost;
            MenuAlwaysOnTop.IsChecked = topMost;
            Topmost = topMost && !_desktopPinned;
        }

        public void SetWidgetOpacity(double opacity)
        {
            // Kept at or above 0.2 so the widget cannot become invisible; the window stays clickable.
            WidgetHost.Opacity = Math.Clamp(opacity, 0.2, 1.0);
        }

        /// <summary>Pinned to the desktop the widget is never topmost; unpinned it follows always-on-top.</summary>
        public void SetDesktopPinned(bool pinned)
        {
            _desktopPinned = pinned;
            Topmost = _alwaysOnTop && !pinned;
        }

        /// <summary>The hosted widget binds the shared data; this only keeps the connection tooltip current.</summary>
        public void UpdateMetrics(SpeedMetricsModel metrics)
        {
            ToolTip = metrics.IsConnected
                ? $"Active: {metrics.ActiveAdapterName}"
                : "No Network Connection";
        }

        /// <summary>
        /// Moves the widget into the taskbar band of the primary screen (the part of the screen
        /// outside the work area), scaled down to the band's thickness and centred across it; along
        /// the band it keeps its current position. With an auto-hidden taskbar it sits on the
        /// bottom edge. Topmost, or the taskbar would cover it.
        /// </summary>
        public void DockToTaskbar(TaskbarDockAlignment alignment)
        {
            WidgetHost.LayoutTransform = Transform.Identity;
            FitToContent();

            Rect work = SystemParameters.WorkArea;
            double screenW = SystemParameters.PrimaryScreenWidth;
            double screenH = SystemParameters.PrimaryScreenHeight;
            Rect band;
            if (work.Bottom < screenH) band = new Rect(0, work.Bottom, screenW, screenH - work.Bottom);
            else if (work.Top > 0) band = new Rect(0, 0, screenW, work.Top);
            else if (work.Left > 0) band = new Rect(0, 0, work.Left, screenH);
            else if (work.Right < screenW) band = new Rect(work.Right, 0, screenW - work.Right, screenH);
            else band = new Rect(0, screenH - Height, screenW, Height);

            bool horizontal = band.Width >= band.Height;
            double thickness = horizontal ? band.Height : band.Width;
            double natural = horizontal ? Height : Width;
            if (natural > thickness && thickness > 0)
            {
                double scale = thickness / natural;
                WidgetHost.LayoutTransform = new ScaleTransform(scale, scale);
                FitToContent();
            }

            double left = double.IsNaN(Left) ? band.Left : Left;
            double top = double.IsNaN(Top) ? band.Top : Top;
            if (horizontal)
            {
                Left = Math.Clamp(left, band.Left, Math.Max(band.Left, band.Right - Width));
                Top = band.Top + (band.Height - Height) / 2;
            }
            else
            {
                Left = band.Left + (band.Width - Width) / 2;
                Top = Math.Clamp(top, band.Top, Math.Max(band.Top, band.Bottom - Height));
            }

            Topmost = true;
            PositionChanged?.Invoke(Left, Top);
        }

        /// <summary>
        /// Gives Width and Height the hosted widget's desired size, so the owner can place the window
        /// before it is shown; SizeToContent keeps the window following the content afterwards.
        /// </summary>
        private void FitToContent()
        {
            WidgetHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = WidgetHost.DesiredSize.Width;
            Height = WidgetHost.DesiredSize.Height;
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>Each Acquire is paired with exactly one Release.</summary>
        private void HoldMonitor(bool hold)
        {
            if (hold == _monitorHeld) return;
            if (hold) NetworkMonitorService.Instance.Acquire();
            else NetworkMonitorService.Instance.Release();
            _monitorHeld = hold;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                RequestRestoreMainWindow?.Invoke();
                return;
            }
            if (!_isLocked && e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    // DragMove blocks until the button is released, so this reports where the drag ended.
                    DragMove();
                    PositionChanged?.Invoke(Left, Top);
                }
                catch
                {
                    // Ignore drag errors if mouse button is released too fast
                }
            }
        }

        private void MenuOpenDashboard_Click(object sender, RoutedEventArgs e) => RequestRestoreMainWindow?.Invoke();
        private void MenuOpenKeepWidget_Click(object sender, RoutedEventArgs e) => RequestOpenMainWindowKeepWidget?.Invoke();
        private void MenuPerformance_Click(object sender, RoutedEventArgs e) => RequestPerformance?.Invoke();
        private void MenuWidgetLibrary_Click(object sender, RoutedEventArgs e) => RequestWidgetLibrary?.Invoke();
        private void MenuPreferences_Click(object sender, RoutedEventArgs e) => RequestPreferences?.Invoke();
        private void MenuExit_Click(object sender, RoutedEventArgs e) => RequestExit?.Invoke();

        /// <summary>Only the request is raised; the owner applies it through SetAlwaysOnTop.</summary>
        private void MenuAlwaysOnTop_Click(object sender, RoutedEventArgs e) => RequestToggleAlwaysOnTop?.Invoke(MenuAlwaysOnTop.IsChecked);

        private void MenuStyleItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Tag: int index })
            {
                SetWidgetVariant(index);
                WidgetVariantChanged?.Invoke(index);
            }
        }
    }
}
