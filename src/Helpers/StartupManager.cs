/*
 * Turns launch at sign-in on or off in two ways together: a scheduled task that runs with highest
 * privileges, whose name comes from ElevationManager, and a value under the current user's Run
 * registry key. Both public methods catch every exception and report it as false.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SpeedMonitor.Helpers
{
    public static class StartupManager
    {
        private const string AppRegistryName = "TalvorixSpeedMonitor";

        /// <summary>
        /// Reports enabled if the task query exits with code zero, or failing that if the Run value
        /// exists. Any exception counts as disabled.
        /// </summary>
        public static bool IsRunOnStartupEnabled()
        {
            try
            {
                // Check for the elevated scheduled task first
                int taskExitCode = ElevationManager.RunHiddenProcess("schtasks.exe", $"/query /tn \"{ElevationManager.ElevatedStartupTaskName}\"");
                if (taskExitCode == 0)
                {
                    return true;
                }

                // Fallback to HKCU Run key
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false);
                return key?.GetValue(AppRegistryName) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SetRunOnStartup(bool enable)
        {
            try
            {
                // Falls back to the main module's file name when the process path is unavailable.
                // An empty path, or one whose file does not exist, makes enabling return false.
                string? exePath = Environment.ProcessPath;
                if (exePath == null)
                {
                    exePath = Process.GetCurrentProcess().MainModule?.FileName;
                }

                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                if (enable)
                {
                    if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    {
                        // Register elevated startup task in Task Scheduler
                        string fullArgs = $"/create /tn \"{ElevationManager.ElevatedStartupTaskName}\" /tr \"\\\"{exePath}\\\" --startup --minimized\" /sc onlogon /rl HIGHEST /f";
                        ElevationManager.RunHiddenProcess("schtasks.exe", fullArgs);

                        // Always write to HKCU Run (unwrapped) to ensure startup is reliable if scheduler fails
                        string regPathValue = $"\"{exePath}\" --startup --minimized";
                        key?.SetValue(AppRegistryName, regPathValue);
                        
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Delete elevated startup task
                    ElevationManager.RunHiddenProcess("schtasks.exe", $"/delete /tn \"{ElevationManager.ElevatedStartupTaskName}\" /f");

                    if (key?.GetValue(AppRegistryName) != null)
                    {
                        key.DeleteValue(AppRegistryName, false);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
