using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using SpeedMonitor.Services;

namespace SpeedMonitor.Helpers;

/// <summary>
/// Each setting is a named value, read from the first of three keys that has it and written to all
/// three.
/// </summary>
public static class RegistryManager
{
    /// <summary>
    /// CreateSubKey opens the key if it exists, so repeated calls never fail on an existing key.
    /// </summary>
    public static RegistryKey? OpenProtection()
    {
        string userKeyPath = "SOFTWARE\\SpeedMonitor";
        return Registry.CurrentUser.CreateSubKey(userKeyPath);
    }

    /// <summary>
    /// Returns null both when the value is absent everywhere and when every read fails.
    /// </summary>
    public static object? Get(string key)
    {
        try
        {
            // Try SpeedMonitor on CurrentUser first (PERMANENT storage)
            string userKeyPath = "SOFTWARE\\SpeedMonitor";
            using (var subKey = Registry.CurrentUser.OpenSubKey(userKeyPath))
            {
                var val = subKey?.GetValue(key);
                if (val != null) return val;
            }

            // Try the legacy protection key on CurrentUser
            string? legacyKeyPath = "Software\\Internet_Speed_Monito\\Protection";
            // Lookup order matters: a value in the first key shadows older copies in the legacy
            // and machine-wide keys.
            if (!string.IsNullOrEmpty(legacyKeyPath))
            {
                using (var subKey = Registry.CurrentUser.OpenSubKey(legacyKeyPath))
                {
                    var val = subKey?.GetValue(key);
                    if (val != null) return val;
                }
            }

            // Fallback to LocalMachine (Machine-wide settings)
            try
            {
                string machineKeyPath = "SOFTWARE\\SpeedMonitor";
                using (var subKey = Registry.LocalMachine.OpenSubKey(machineKeyPath))
                {
                    var val = subKey?.GetValue(key);
                    if (val != null) return val;
                }
            }
            catch { /* LocalMachine may not be readable */ }
        }
        catch { /* Safe read boundaries */ }
        return null;
    }

    public static string? GetString(string key, string? defaultValue = null)
    {
        try
        {
            var val = Get(key);
            // ToString is used for every registry type, so DWord values come back as decimal text.
            return val?.ToString() ?? defaultValue;
        }
        catch { /* Safe read boundaries */ }
        return defaultValue;
    }

    public static int GetInt(string key, int defaultValue = 0)
    {
        try
        {
            var val = Get(key);
            // Parsing uses the current culture, while GetDouble uses the invariant culture.
            if (val != null && int.TryParse(val.ToString(), out int parsed))
            {
                return parsed;
            }
        }
        catch { /* Safe read boundaries */ }
        return defaultValue;
    }

    public static bool GetBool(string key, bool defaultValue = false)
    {
        try
        {
            var val = Get(key);
            if (val != null)
            {
                string s = val.ToString() ?? "";
                if (bool.TryParse(s, out bool bResult)) return bResult;
                // Accepts both "True"/"False" text and numeric flags, where any non-zero number is
                // true.
                if (int.TryParse(s, out int iResult)) return iResult != 0;
            }
        }
        catch { /* Safe read boundaries */ }
        return defaultValue;
    }

    public static double GetDouble(string key, double defaultValue = 0.0)
    {
        try
        {
            var val = Get(key);
            // Invariant culture means "1.5" always parses the same, whatever the user's locale.
            if (val != null && double.TryParse(val.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
            {
                return parsed;
            }
        }
        catch { /* Safe read boundaries */ }
        return defaultValue;
    }

    /// <summary>
    /// Each of the three writes is tried on its own, so one failed key does not stop the others.
    /// </summary>
    public static void Set(string key, object value)
    {
        // Write to SpeedMonitor on CurrentUser (PERMANENT STORAGE)
        try
        {
            string userKeyPath = "SOFTWARE\\SpeedMonitor";
            using (var subKey = Registry.CurrentUser.CreateSubKey(userKeyPath))
            {
                subKey.SetValue(key, value);
            }
        }
        catch { /* Silent write failure if key locked */ }

        // Write to the legacy protection key on CurrentUser (BACKUP PERSISTENCE)
        try
        {
            string? legacyKeyPath = "Software\\Internet_Speed_Monito\\Protection";
            if (!string.IsNullOrEmpty(legacyKeyPath))
            {
                using (var subKey = Registry.CurrentUser.CreateSubKey(legacyKeyPath))
                {
                    subKey.SetValue(key, value);
                }
            }
        }
        catch { /* Silent write failure if key locked */ }

        // Attempt to write to LocalMachine (Machine-wide settings), graceful without Admin rights
        try
        {
            string machineKeyPath = "SOFTWARE\\SpeedMonitor";
            // Without administrator rights both calls throw and the catch below keeps the user
            // writes.
            using (var subKey = Registry.LocalMachine.OpenSubKey(machineKeyPath, true) ?? Registry.LocalMachine.CreateSubKey(machineKeyPath))
            {
                subKey?.SetValue(key, value);
            }
        }
        catch { /* Silent write failure if key locked */ }
    }

    /// <summary>
    /// Clears the value from all three keys that Set writes, each tried on its own, so Get no
    /// longer finds an older copy.
    /// </summary>
    public static void Delete(string key)
    {
        try
        {
            string userKeyPath = "SOFTWARE\\SpeedMonitor";
            using (var subKey = Registry.CurrentUser.OpenSubKey(userKeyPath, true))
            {
                subKey?.DeleteValue(key, false);
            }
        }
        catch { /* Silent deletion boundaries */ }

        try
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey("Software\\Internet_Speed_Monito\\Protection", true))
            {
                subKey?.DeleteValue(key, false);
            }
        }
        catch { /* Silent deletion boundaries */ }

        try
        {
            // Without administrator rights the machine-wide copy stays, as it does for Set.
            using (var subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SpeedMonitor", true))
            {
                subKey?.DeleteValue(key, false);
            }
        }
        catch { /* Silent deletion boundaries */ }
    }

    public static bool Exists(string key)
    {
        return Get(key) != null;
    }

    /// <summary>
    /// Notifications show the display name and icon recorded under these IDs.
    /// </summary>
    public static void RegisterAumid()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1. Locate icon in Assets
            string iconPath = Path.Combine(baseDir, "Assets", "icon.ico");
            if (!File.Exists(iconPath))
            {
                iconPath = Path.Combine(baseDir, "Assets", "logo.ico");
            }
            if (!File.Exists(iconPath))
            {
                // As a last resort the executable is used as the icon source; if it is also
                // missing, no IconUri is written.
                iconPath = Path.Combine(baseDir, "Internet Speed Monitor Lite.exe");
            }

            // 2. Register Windows AppUserModelIDs on CurrentUser\Software\Classes\AppUserModelId
            // Both IDs are registered so the Notification Center listing is updated whichever one is in use
            string[] aumids = new[] { "Talvorix.InternetSpeedMonitorLite", "TalvorixSpeedMonitor" };
            
            foreach (var aumid in aumids)
            {
                try
                {
                    using (var classesKey = Registry.CurrentUser.CreateSubKey($"Software\\Classes\\AppUserModelId\\{aumid}"))
                    {
                        if (classesKey != null)
                        {
                            classesKey.SetValue("DisplayName", "Internet Speed Monitor Lite", RegistryValueKind.String);
                            
                            if (File.Exists(iconPath))
                            {
                                classesKey.SetValue("IconUri", iconPath, RegistryValueKind.String);
                                classesKey.SetValue("IconBackgroundColor", "0", RegistryValueKind.String);
                            }
                            
                            // A value of 1 makes the app appear in the Windows notification
                            // settings list.
                            classesKey.SetValue("ShowInSettings", 1, RegistryValueKind.DWord);
                        }
                    }
                }
                catch
                {
                    // Skip if write blocked
                }
            }
        }
        catch
        {
            // Ignore registry failures
        }
    }
}
