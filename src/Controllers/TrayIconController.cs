/*
 * Puts a tray icon with a fixed context menu on screen as soon as it is constructed. Every menu
 * click, double-click and balloon click becomes a parameterless event, or a theme-tag event, for
 * the owning code to handle. The owner pushes state back through the Set and Update methods, which
 * relabel or check menu items, recolor both menu strips, shorten the tooltip, or redraw the icon
 * from live speed values. Redrawn icons come from raw icon handles that this class frees itself,
 * one at a time, and Dispose frees the last one.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Controllers
{
    /// <summary>
    /// Notification-area icon and its menu. Menu clicks only raise events; the controller decides
    /// what each one does.
    /// </summary>
    public class TrayIconController : IDisposable
    {
        /// <summary>
        /// Longest text ever assigned to NotifyIcon.Text; UpdateTooltip cuts its string to this
        /// length because the property rejects longer text.
        /// </summary>
        private const int MaxTooltipLength = 127;

        private readonly ILogService _log;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripMenuItem _dashboardItem;
        private readonly ToolStripMenuItem _widgetItem;
        private readonly ToolStripMenuItem _themeItem;
        /// <summary>
        /// Icon currently drawn by UpdateDynamicSpeedIcon, or null while the file icon or the stock
        /// fallback is shown; only icons held here are ever passed to DestroyIcon.
        /// </summary>
        private Icon? _dynamicIcon;
        private bool _disposed;

        /// <summary>
        /// Each event is raised synchronously from a click handler, on the thread handling that
        /// click; with no subscriber the click does nothing.
        /// </summary>
        public event Action? RequestOpenMainWindow;
        public event Action? RequestToggleCircleWidget;
        public event Action? RequestSpeedTest;
        public event Action? RequestPerformance;
        public event Action? RequestOpenWidgetStyles;
        public event Action? RequestHelpSupport;
        public event Action? RequestContactUs;
        public event Action? RequestExit;
        public event Action? RequestBalloonClicked;
        /// <summary>Carries the theme tag: "System", "Light" or "Dark".</summary>
        public event Action<string>? RequestChangeTheme;

        public TrayIconController(ILogService log)
        {
            _log = log;

            // The dashboard and widget items are kept in fields so SetDashboardVisibleState and
            // SetFloatingWidgetVisibleState can relabel them later.
            _dashboardItem = new ToolStripMenuItem("Open Dashboard", null, (s, e) => RequestOpenMainWindow?.Invoke());
            _widgetItem = new ToolStripMenuItem("Show Desktop Widget", null, (s, e) => RequestToggleCircleWidget?.Invoke());
            _themeItem = new ToolStripMenuItem("Theme");
            foreach (var theme in new[] { "System", "Light", "Dark" })
            {
                var tag = theme;
                // Tag holds the same string the event carries, and UpdateThemeCheckedState matches
                // against it.
                _themeItem.DropDownItems.Add(new ToolStripMenuItem(theme, null, (s, e) => RequestChangeTheme?.Invoke(tag)) { Tag = tag });
            }

            _menu = new ContextMenuStrip();
            _menu.Items.Add(_dashboardItem);
            _menu.Items.Add(_widgetItem);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Speed Test", null, (s, e) => RequestSpeedTest?.Invoke());
            _menu.Items.Add("Performance", null, (s, e) => RequestPerformance?.Invoke());
            _menu.Items.Add("Widget Styles", null, (s, e) => RequestOpenWidgetStyles?.Invoke());
            _menu.Items.Add(_themeItem);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Help & Support", null, (s, e) => RequestHelpSupport?.Invoke());
            _menu.Items.Add("Contact Us", null, (s, e) => RequestContactUs?.Invoke());
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Exit", null, (s, e) => RequestExit?.Invoke());

            // Visible is assigned last in the initializer, after Icon, Text and the menu, so the
            // icon appears with all of them in place.
            _notifyIcon = new NotifyIcon
            {
                Icon = LoadBaseIcon(),
                Text = "Speed Monitor",
                ContextMenuStrip = _menu,
                Visible = true
            };
            // Double-clicking the icon raises the same event as the dashboard menu item.
            _notifyIcon.DoubleClick += (s, e) => RequestOpenMainWindow?.Invoke();
            _notifyIcon.BalloonTipClicked += (s, e) => RequestBalloonClicked?.Invoke();
        }

        private Icon LoadBaseIcon()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
            try
            {
                return new Icon(path);
            }
            catch (Exception ex)
            {
                // Any failure to read the file, whether it is missing or unreadable, is logged and
                // replaced by the stock application icon, so construction always continues.
                _log.Warn($"Tray icon not loaded from {path}: {ex.Message}", "TrayIconController");
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// With the dashboard visible the item reads Show Dashboard and carries a check mark;
        /// otherwise it reads Open Dashboard, unchecked. Both labels raise RequestOpenMainWindow.
        /// </summary>
        public void SetDashboardVisibleState(bool visible)
        {
            _dashboardItem.Text = visible ? "Show Dashboard" : "Open Dashboard";
            _dashboardItem.Checked = visible;
        }

        /// <summary>
        /// Only the label changes; the item always raises RequestToggleCircleWidget, and the owner
        /// decides whether that shows or hides the widget.
        /// </summary>
        public void SetFloatingWidgetVisibleState(bool visible)
        {
            _widgetItem.Text = visible ? "Hide Desktop Widget" : "Show Desktop Widget";
        }

        public void UpdateThemeCheckedState(string theme)
        {
            foreach (ToolStripMenuItem item in _themeItem.DropDownItems)
            {
                // Case is ignored, so "dark" checks the Dark item; a value that matches no tag
                // unchecks all three.
                item.Checked = string.Equals(item.Tag as string, theme, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void ApplyThemeColors(bool isDark)
        {
            var back = isDark ? Color.FromArgb(43, 43, 43) : Color.White;
            var fore = isDark ? Color.White : Color.Black;
            // The theme submenu is its own drop-down strip, so it is colored separately from the
            // main menu; separators are items too and get the same colors.
            foreach (var strip in new ToolStrip[] { _menu, _themeItem.DropDown })
            {
                strip.BackColor = back;
                strip.ForeColor = fore;
                foreach (ToolStripItem item in strip.Items)
                {
                    item.BackColor = back;
                    item.ForeColor = fore;
                }
            }
        }

        public void UpdateTooltip(SpeedMetricsModel metrics)
        {
            string text = $"Speed Monitor\n↓ {metrics.DownloadValue} {metrics.DownloadUnit}\n↑ {metrics.UploadValue} {metrics.UploadUnit}";
            // Example: a 140-character string keeps only its first 127 characters; shorter text is
            // assigned whole.
            _notifyIcon.Text = text.Length > MaxTooltipLength ? text.Substring(0, MaxTooltipLength) : text;
        }

        /// <summary>
        /// Draws the download value over the upload value. Icon.FromHandle does not own its handle,
        /// so the previous icon's handle is destroyed once the new one is shown.
        /// </summary>
        public void UpdateDynamicSpeedIcon(SpeedMetricsModel metrics)
        {
            // The bitmap can be disposed at the end of the method because GetHicon builds a
            // separate icon handle from its pixels.
            using var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var downBrush = new SolidBrush(Color.FromArgb(0, 200, 83)))
            using (var upBrush = new SolidBrush(Color.FromArgb(41, 121, 255)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // Each value gets a 16-pixel row, download on top and upload below. The boxes run
                // from x = -4 to 36, so their centre is 16, the bitmap's middle, and a string
                // wider than 32 pixels is clipped evenly at both edges.
                g.DrawString(metrics.DownloadValue, font, downBrush, new RectangleF(-4, 0, 40, 16), format);
                g.DrawString(metrics.UploadValue, font, upBrush, new RectangleF(-4, 16, 40, 16), format);
            }

            // Keeping the old icon until the tray points at the new one means the tray never shows
            // a destroyed handle.
            var previous = _dynamicIcon;
            _dynamicIcon = Icon.FromHandle(bitmap.GetHicon());
            _notifyIcon.Icon = _dynamicIcon;
            ReleaseIcon(previous);
        }

        public void ShowNotification(string? title, string? message, int timeoutMs, ToolTipIcon icon)
        {
            // A balloon with empty text is refused, so the title stands in for a missing message.
            _notifyIcon.ShowBalloonTip(timeoutMs, title ?? string.Empty, string.IsNullOrEmpty(message) ? (title ?? " ") : message, icon);
        }

        private static void ReleaseIcon(Icon? icon)
        {
            // Null is accepted so callers can pass the field before any icon has been drawn.
            if (icon == null) return;
            // DestroyIcon frees the native handle; Dispose then releases the managed wrapper.
            DestroyIcon(icon.Handle);
            icon.Dispose();
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public void Dispose()
        {
            // Repeat calls return at once, so no handle is ever destroyed twice.
            if (_disposed) return;
            _disposed = true;

            // Hiding first removes the icon from the notification area at once, so no ghost icon
            // stays behind until the mouse passes over it.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
            // The drawn icon is freed only after the NotifyIcon is gone, so nothing still displays
            // it; the file icon and the stock icon never reach DestroyIcon.
            ReleaseIcon(_dynamicIcon);
            _dynamicIcon = null;
        }
    }
}
