using System;
using System.Globalization;
using SpeedMonitor.Helpers;

namespace SpeedMonitor.Models
{
    /// <summary>
    /// How the desktop widget is shown: floating (optionally on top), pinned to the desktop, or not
    /// at all.
    /// </summary>
    public enum WidgetMode
    {
        Floating = 0,
        Desktop,
        Hidden
    }

    /// <summary>
    /// User settings. Each property is stored as one named value through RegistryManager, under the
    /// property's own name; doubles go through the invariant culture both ways.
    /// </summary>
    public class AppSettingsModel
    {
        public bool AlwaysOnTop { get; set; } = true;
        public bool LockPosition { get; set; }
        public bool StartWithWindows { get; set; } = true;
        public bool StartMinimized { get; set; }
        public bool MinimizeToCircle { get; set; }
        public bool CompactMode { get; set; }
        /// <summary>"System", "Light" or "Dark"; null falls back to the theme ThemeManager saved.</summary>
        public string? Theme { get; set; }
        public double WindowOpacity { get; set; } = 1.0;
        /// <summary>NaN means the position was never saved.</summary>
        public double WindowPositionX { get; set; } = double.NaN;
        public double WindowPositionY { get; set; } = double.NaN;
        public double CirclePositionX { get; set; } = double.NaN;
        public double CirclePositionY { get; set; } = double.NaN;
        public string? SelectedAdapterId { get; set; } = "AUTO";
        public string? LogLevel { get; set; } = "Info";
        public SpeedUnit SpeedDisplayUnit { get; set; } = SpeedUnit.AutoBytes;
        public int RefreshIntervalMs { get; set; } = 1000;
        public int SelectedWidgetIndex { get; set; }
        public WidgetMode WidgetDisplayMode { get; set; } = WidgetMode.Floating;
        public bool WidgetShowCpu { get; set; } = true;
        public bool WidgetShowRam { get; set; } = true;
        public bool WidgetShowTodayUsage { get; set; } = true;
        public bool WidgetShowLatency { get; set; } = true;
        public bool HasCompletedInitialSetup { get; set; }

        /// <summary>
        /// Writes every property; a null string is left out so the stored value stays.
        /// </summary>
        public void Save()
        {
            foreach (var prop in typeof(AppSettingsModel).GetProperties())
            {
                object? value = prop.GetValue(this);
                if (value == null) continue;
                RegistryManager.Set(prop.Name, value switch
                {
                    double d => d.ToString("R", CultureInfo.InvariantCulture),
                    bool b => b ? 1 : 0,
                    Enum e => e.ToString(),
                    _ => value
                });
            }
        }

        /// <summary>
        /// Reads every property, keeping the default for a value that is missing or unreadable.
        /// </summary>
        public static AppSettingsModel Load()
        {
            var settings = new AppSettingsModel();
            foreach (var prop in typeof(AppSettingsModel).GetProperties())
            {
                object? current = prop.GetValue(settings);
                Type type = prop.PropertyType;
                if (type == typeof(bool))
                    prop.SetValue(settings, RegistryManager.GetBool(prop.Name, (bool)current!));
                else if (type == typeof(int))
                    prop.SetValue(settings, RegistryManager.GetInt(prop.Name, (int)current!));
                else if (type == typeof(double))
                    prop.SetValue(settings, RegistryManager.GetDouble(prop.Name, (double)current!));
                else if (type.IsEnum)
                {
                    if (Enum.TryParse(type, RegistryManager.GetString(prop.Name), out object? parsed) && Enum.IsDefined(type, parsed!))
                        prop.SetValue(settings, parsed);
                }
                else
                    prop.SetValue(settings, RegistryManager.GetString(prop.Name, (string?)current));
            }
            return settings;
        }

        /// <summary>
        /// Reads the flag the setup wizard writes on completion, straight from the store, so it
        /// works before the service container exists.
        /// </summary>
        public static bool IsSetupAlreadyCompleted() => RegistryManager.GetBool(nameof(HasCompletedInitialSetup));
    }
}
