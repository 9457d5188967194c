/*
 * Starts SystemPerformanceEngine with a 100 ms refresh, waits for it to raise two metrics samples,
 * and checks the second against bounds any running machine meets.
 */
using SpeedMonitor.Models;
using Xunit;

namespace SpeedMonitor.Tests;

public class SystemPerformanceEngineTests
{
    [Fact]
    public async Task RaisesMetricsWithThisMachinesProcessCount()
    {
        using var engine = new SystemPerformanceEngine(refreshMs: 100);
        var samples = new List<SystemMetricsModel>();
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.MetricsUpdated += m =>
        {
            lock (samples)
            {
                samples.Add(m);
                // Samples may arrive on another thread, so the list is locked, and the wait ends
                // once the second sample is recorded.
                if (samples.Count == 2) second.TrySetResult();
            }
        };

        engine.Start();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var metrics = samples[1];
        Assert.True(metrics.TotalProcessCount > 1);
        // Every process has at least one thread, so the thread total can never be lower than the
        // process count.
        Assert.True(metrics.TotalThreadCount >= metrics.TotalProcessCount);
        // The CPU and memory readings come from kernel32, which exists only on Windows.
        if (OperatingSystem.IsWindows())
        {
            Assert.InRange(metrics.MemoryUsagePercent, 0.1, 100);
            Assert.True(metrics.TotalMemoryGb > metrics.UsedMemoryGb);
        }
    }
}
