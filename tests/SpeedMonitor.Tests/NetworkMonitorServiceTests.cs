/*
 * Runs NetworkMonitorService against the real adapters of the machine and waits for a single speed
 * sample, so the test needs at least one network adapter to be present.
 */
using SpeedMonitor.Helpers;
using SpeedMonitor.Models;
using SpeedMonitor.Services;
using Xunit;

namespace SpeedMonitor.Tests;

public class NetworkMonitorServiceTests
{
    [Fact]
    public async Task RaisesASpeedSampleFromThisMachinesAdapters()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sm-net-" + Guid.NewGuid().ToString("N"));
        var log = new FileLogService(dir, "test");
        using var service = new NetworkMonitorService(log);
        // Continuations run off the thread that raises the event, and TrySetResult ignores every
        // sample after the first.
        var sample = new TaskCompletionSource<SpeedMetricsModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.SpeedUpdated += m => sample.TrySetResult(m);

        Assert.NotEmpty(service.GetAllAdapters());
        service.Configure("AUTO", 200, SpeedUnit.AutoBytes);
        service.Start();
        // The timeout makes the test fail instead of hanging if no sample ever arrives.
        var metrics = await sample.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(metrics.DownloadBytesPerSec >= 0);
        Assert.False(string.IsNullOrEmpty(metrics.DownloadUnit));
        log.Dispose();
        Directory.Delete(dir, true);
    }
}
