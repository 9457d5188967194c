using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SpeedMonitor.Services.UltimateAdmin;

namespace SpeedMonitor.Constants;

/// <summary>
/// Identity of this installation and machine as reported to the backend.
/// </summary>
public static class DeviceIdentity
{
    private static readonly object IdLock = new();
    private static string? _installationId;

    /// <summary>
    /// Made once, kept in SecureStorage and read from there on later starts.
    /// </summary>
    public static string GetInstallationId()
    {
        lock (IdLock)
        {
            if (_installationId != null) return _installationId;
            string? stored = SecureStorage.GetString("InstallationId");
            if (string.IsNullOrEmpty(stored))
            {
                stored = Guid.NewGuid().ToString();
                SecureStorage.SaveString("InstallationId", stored);
            }
            return _installationId = stored;
        }
    }

    /// <summary>
    /// SHA-256 (hex) of the Windows machine GUID, machine name, processor count and architecture,
    /// so it stays the same across reinstalls on one machine.
    /// </summary>
    public static string GetDeviceFingerprint()
    {
        string machineGuid = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                machineGuid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? string.Empty;
            }
            catch { }
        }
        string identity = $"{machineGuid}|{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    /// <summary>The assembly version as major.minor.build, e.g. "1.0.4".</summary>
    public static string GetClientVersion()
    {
        var version = typeof(DeviceIdentity).Assembly.GetName().Version;
        return version == null ? "1.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    /// <summary>"x64", "arm64" or "x86".</summary>
    public static string GetArchitecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public static string GetDeviceName() => Environment.MachineName;

    /// <summary>"Windows 11" from build 22000 on, else "Windows 10"; the OS description elsewhere.</summary>
    public static string GetOsName()
    {
        if (!OperatingSystem.IsWindows()) return RuntimeInformation.OSDescription;
        return Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
    }

    public static string GetOsVersion() => Environment.OSVersion.Version.ToString();
}
