/*
 * Checks how an attribution string becomes an app name and a friendly name, and how a usage row
 * derives its display name, its byte shares and its formatted texts.
 */
using SpeedMonitor.Models;
using Xunit;

namespace SpeedMonitor.Tests;

public class AppUsageTests
{
    /// <summary>
    /// A path gives its file name, a package family loses its prefix and underscore suffix, a full
    /// package name keeps its dotted name, and an empty string gives the system label for both
    /// names.
    /// </summary>
    [Theory]
    [InlineData("C:/Program Files/Tools/sync-agent.exe", "sync-agent.exe", "sync-agent")]
    [InlineData("Microsoft.WindowsStore_8wekyb3d8bbwe", "WindowsStore.exe", "WindowsStore")]
    [InlineData("Contoso.Notes_1.0.0.0_x64__abc123", "Contoso.Notes.exe", "Contoso.Notes")]
    [InlineData("_odd_id", "_odd_id.exe", "_odd_id")]
    [InlineData("", "System and Windows Update", "System and Windows Update")]
    public void AnAttributionPathOrPackageBecomesAnAppName(string raw, string appName, string friendlyName)
    {
        Assert.Equal(appName, AppNetworkUsageEngine.CleanAppNameFromPath(raw, out var friendly));
        Assert.Equal(friendlyName, friendly);
    }

    [Fact]
    public void AppRowTextsComeFromItsBytesAndNames()
    {
        // 3 MB down plus 1 MB up makes 4 MB, so the shares are 3/4 = 0.75 and 1/4 = 0.25.
        var app = new AppNetworkUsageModel { AppName = "sync-agent.exe", DownloadBytes = 3 * 1024 * 1024, UploadBytes = 1024 * 1024, PercentageOfTotal = 24.4 };
        Assert.Equal("sync-agent.exe", app.DisplayName);
        Assert.Equal((0.75, 0.25), (app.DownloadRatio, app.UploadRatio));
        Assert.Equal(("3.0 MB", "1.0 MB", "4.0 MB", "24.4"), (app.FormattedDownload, app.FormattedUpload, app.FormattedTotal, app.FormattedPercentage));

        // With no bytes both shares are expected to be 0, and FriendlyName is shown in place of
        // AppName.
        var idle = new AppNetworkUsageModel { AppName = "idle.exe", FriendlyName = "Idle Tool" };
        Assert.Equal("Idle Tool", idle.DisplayName);
        Assert.Equal((0.0, 0.0), (idle.DownloadRatio, idle.UploadRatio));
    }
}
