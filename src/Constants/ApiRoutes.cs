using System;
using System.Diagnostics;

namespace SpeedMonitor.Constants;

/// <summary>
/// Backend addresses and routes. The base address comes from the SPEEDMONITOR_API_BASE environment
/// variable, else the local stand-in server on loopback.
/// </summary>
public static class ApiRoutes
{
    public const string ApiBaseEnvironmentVariable = "SPEEDMONITOR_API_BASE";
    private const string DefaultBaseUrl = "http://127.0.0.1:5080";

    /// <summary>The host root without "/api/v1" and without a trailing slash.</summary>
    public static string GetActiveBaseUrl()
    {
        string? configured = Environment.GetEnvironmentVariable(ApiBaseEnvironmentVariable);
        return string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim().TrimEnd('/');
    }

    /// <summary>The API root, e.g. http://127.0.0.1:5080/api/v1, without a trailing slash.</summary>
    public static string GetActiveApiBase() => GetActiveBaseUrl() + "/api/v1";

    public static string InteractNotification(string notificationId) => $"notifications/{Uri.EscapeDataString(notificationId)}/interact";

    public static string SupportTicketMessages(string ticketId) => $"support/tickets/{Uri.EscapeDataString(ticketId)}/messages";

    /// <summary>
    /// True only when offered is a higher version than current; missing parts count as 0, so
    /// "1.0.4.0" equals "1.0.4". A missing or unreadable version gives false.
    /// </summary>
    public static bool IsNewerVersion(string? offered, string current)
    {
        return TryParseVersion(offered, out var offeredVersion)
            && TryParseVersion(current, out var currentVersion)
            && offeredVersion > currentVersion;
    }

    /// <summary>Opens the address in the default browser; null or blank does nothing.</summary>
    public static void OpenBrowserUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out var parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
