using System;
using System.Threading;
using System.Windows;
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;

namespace SpeedMonitor.Controllers
{
    /// <summary>
    /// Owns the one shared settings instance: loaded once, edited by reference, persisted on save.
    /// Window positions are kept in memory at once and written shortly after moves stop.
    /// </summary>
    public class SettingsController
    {
        private const int PositionWriteDelayMs = 500;
        private const double WidgetMargin = 16;
        private readonly Timer _positionTimer;

        public AppSettingsModel Settings { get; }

        public SettingsController()
        {
            Settings = AppSettingsModel.Load();
            _positionTimer = new Timer(_ => WritePositions());
        }

        /// <summary>
        /// Copies a model that is not the shared instance into it, so every holder sees the new
        /// values, then persists it.
        /// </summary>
        public void SaveSettings(AppSettingsModel settings)
        {
            if (!ReferenceEquals(settings, Settings))
            {
                foreach (var prop in typeof(AppSettingsModel).GetProperties())
                    prop.SetValue(Settings, prop.GetValue(settings));
            }
            Settings.Save();
        }

        public void SavePosition(double left, double top)
        {
            Settings.WindowPositionX = left;
            Settings.WindowPositionY = top;
            _positionTimer.Change(PositionWriteDelayMs, Timeout.Infinite);
        }

        public void SaveCirclePosition(double left, double top)
        {
            Settings.CirclePositionX = left;
            Settings.CirclePositionY = top;
            _positionTimer.Change(PositionWriteDelayMs, Timeout.Infinite);
        }

        /// <summary>The saved dashboard position when it is on screen, else centred in the work area.</summary>
        public (double Left, double Top) CalculateInitialPosition(double width, double height)
        {
            if (IsOnScreen(Settings.WindowPositionX, Settings.WindowPositionY))
                return (Settings.WindowPositionX, Settings.WindowPositionY);
            var area = SystemParameters.WorkArea;
            return (area.Left + (area.Width - Size(width)) / 2, area.Top + (area.Height - Size(height)) / 2);
        }

        /// <summary>The saved widget position when it is on screen, else the bottom right of the work area.</summary>
        public (double Left, double Top) CalculateInitialCirclePosition(double width, double height)
        {
            if (IsOnScreen(Settings.CirclePositionX, Settings.CirclePositionY))
                return (Settings.CirclePositionX, Settings.CirclePositionY);
            var area = SystemParameters.WorkArea;
            return (area.Right - Size(width) - WidgetMargin, area.Bottom - Size(height) - WidgetMargin);
        }

        public void ApplyStartupRegistry() => StartupManager.SetRunOnStartup(Settings.StartWithWindows);

        private void WritePositions()
        {
            RegistryManager.Set(nameof(AppSettingsModel.WindowPositionX), Settings.WindowPositionX.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            RegistryManager.Set(nameof(AppSettingsModel.WindowPositionY), Settings.WindowPositionY.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            RegistryManager.Set(nameof(AppSettingsModel.CirclePositionX), Settings.CirclePositionX.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            RegistryManager.Set(nameof(AppSettingsModel.CirclePositionY), Settings.CirclePositionY.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>A width or height that is NaN (SizeToContent) counts as zero.</summary>
        private static double Size(double value) => double.IsNaN(value) ? 0 : value;

        private static bool IsOnScreen(double left, double top)
        {
            if (double.IsNaN(left) || double.IsNaN(top)) return false;
            return left >= SystemParameters.VirtualScreenLeft
                && top >= SystemParameters.VirtualScreenTop
                && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
        }
    }
}
