/*
 * Drives InternetSpeedTestEngine against a BackendServer on a free loopback port and checks the
 * progress reports it raises. The cases are a full run's phase order, a cancel during download, a
 * server that refuses uploads, and a base URL with nothing listening. xUnit runs the constructor
 * and Dispose around each test, so every test gets its own server and engine. Clearing the
 * variable afterwards keeps the setting from leaking into later tests.
 */
using System.Net;
using System.Net.Sockets;
using SpeedMonitor.Models;
using SpeedMonitor.Stubs.Backend;
using Xunit;

namespace SpeedMonitor.Tests;

/// <summary>
/// Every test here points the engine at a stand-in on loopback through the process-wide
/// SPEEDMONITOR_SPEEDTEST_URL, so they all live in this one class and run one after another.
/// </summary>
public class SpeedTestEngineTests : IDisposable
{
    private readonly BackendServer _server = new(FreePort());
    private readonly InternetSpeedTestEngine _engine = new(null);
    /// <summary>
    /// Filled from engine events, which may arrive on other threads, so each addition takes a lock
    /// on the list.
    /// </summary>
    private readonly List<SpeedTestProgress> _reports = new();

    public SpeedTestEngineTests()
    {
        _server.Start();
        Environment.SetEnvironmentVariable("SPEEDMONITOR_SPEEDTEST_URL", _server.BaseUrl);
        _engine.ProgressUpdated += p => { lock (_reports) _reports.Add(p); };
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SPEEDMONITOR_SPEEDTEST_URL", null);
        _server.Dispose();
    }

    [Fact]
    public async Task FullRunCompletesWithDownloadAndUploadThroughEveryPhaseInOrder()
    {
        await _engine.RunTestAsync("auto").WaitAsync(TimeSpan.FromSeconds(60));

        // Collapses runs of the same phase, so repeated reports within one phase count once and
        // only the order of phases is compared.
        var phases = _reports.Select(r => r.Phase).Where((p, i) => i == 0 || _reports[i - 1].Phase != p);
        Assert.Equal(new[]
        {
            SpeedTestPhase.Preparing, SpeedTestPhase.TestingPing, SpeedTestPhase.TestingDownload,
            SpeedTestPhase.TestingUpload, SpeedTestPhase.Calculating, SpeedTestPhase.Completed
        }, phases);
        var done = _reports[^1];
        Assert.Equal(SpeedTestResultState.Success, done.ResultState);
        Assert.True(done.FinalDownloadMbps > 0);
        Assert.True(done.FinalUploadMbps > 0);
        Assert.True(done.PingMs > 0);
        Assert.Equal(0, done.PacketLossPercent);
        // Live speeds must have been reported during both transfer phases, not only in the final
        // figures.
        Assert.Contains(_reports, r => r.Phase == SpeedTestPhase.TestingDownload && r.CurrentSpeedMbps > 0);
        Assert.Contains(_reports, r => r.Phase == SpeedTestPhase.TestingUpload && r.CurrentSpeedMbps > 0);
        Assert.False(_engine.IsRunning);
    }

    [Fact]
    public async Task CancelDuringDownloadEndsCancelled()
    {
        _engine.ProgressUpdated += p =>
        {
            // Cancels as soon as a download report arrives, so neither an upload phase nor a
            // completed result should follow.
            if (p.Phase == SpeedTestPhase.TestingDownload) _engine.CancelTest();
        };

        await _engine.RunTestAsync("auto").WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(SpeedTestPhase.Cancelled, _reports[^1].Phase);
        Assert.DoesNotContain(_reports, r => r.Phase is SpeedTestPhase.TestingUpload or SpeedTestPhase.Completed);
        Assert.False(_engine.IsRunning);
    }

    [Fact]
    public async Task ServerRefusingUploadsGivesDownloadOnlySuccess()
    {
        // With uploads refused, the run still completes, but it reports download-only success and
        // marks upload as unsupported.
        _server.RefuseUploads = true;

        await _engine.RunTestAsync("auto").WaitAsync(TimeSpan.FromSeconds(60));

        var done = _reports[^1];
        Assert.Equal(SpeedTestPhase.Completed, done.Phase);
        Assert.Equal(SpeedTestResultState.DownloadOnlySuccess, done.ResultState);
        Assert.False(done.IsUploadSupported);
        Assert.True(done.FinalDownloadMbps > 0);
    }

    [Fact]
    public async Task NoReachableServerEndsFailedWithDiagnostics()
    {
        // A port just released by a listener has nothing bound to it, so every connection to it
        // fails.
        var unusedBase = $"http://127.0.0.1:{FreePort()}";
        Environment.SetEnvironmentVariable("SPEEDMONITOR_SPEEDTEST_URL", unusedBase);

        await _engine.RunTestAsync("auto").WaitAsync(TimeSpan.FromSeconds(60));

        var failed = _reports[^1];
        Assert.Equal(SpeedTestPhase.Failed, failed.Phase);
        Assert.False(string.IsNullOrWhiteSpace(failed.StatusMessage));
        // The diagnostics must name the base URL that was tried.
        Assert.Contains(unusedBase, failed.DiagnosticSummary);
        Assert.DoesNotContain(_reports, r => r.Phase == SpeedTestPhase.TestingDownload);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener releases that
        // number for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
