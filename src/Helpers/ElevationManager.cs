using System.Diagnostics;
using System.Security.Principal;
using SpeedMonitor.Models;

namespace SpeedMonitor.Helpers
{
    /// <summary>
    /// Administrator checks and the elevated logon task that lets later starts skip the UAC prompt.
    /// </summary>
    public static class ElevationManager
    {
        public const string ElevatedStartupTaskName = "SpeedMonitorElevatedStartup";

        public static bool IsElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs a program with no window and waits for it; returns its exit code, or -1 when it
        /// could not be started.
        /// </summary>
        public static int RunHiddenProcess(string fileName, string arguments)
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(psi);
            if (process == null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// While elevated, brings the elevated logon task in step with the saved StartWithWindows
        /// setting: created when it is on, removed when it is off.
        /// </summary>
        public static void EnsurePermanentElevationSetup()
        {
            if (!IsElevated()) return;
            StartupManager.SetRunOnStartup(AppSettingsModel.Load().StartWithWindows);
        }

        /// <summary>
        /// Stand-in: no companion Windows service is part of this project, so there is nothing to
        /// install or start.
        /// </summary>
        public static void EnsureServiceInstalledAndRunning()
        {
        }
    }
}
