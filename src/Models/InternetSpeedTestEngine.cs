/*
 * Runs one speed test at a time. RunTestAsync claims the _running flag, picks the endpoint list,
 * and hands each endpoint in turn to RunEndpointAsync until one of them completes. That method
 * runs latency, download and upload in a fixed order, each writing into one shared
 * SpeedTestProgress that Report copies to listeners after every step. Cancellation flows from the
 * run's token source, which CancelTest triggers, into linked sources that also carry each probe's
 * or phase's own deadline. Checking the run's token tells a phase timeout apart from the user
 * stopping the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Models
{
    /// <summary>
    /// Runs an internet speed test over HTTP against the endpoints of SpeedTestEndpointRegistry:
    /// ping, jitter and packet loss from timed requests, then a streamed download and a posted
    /// upload, in decimal Mbps. A failing endpoint hands over to the next fallback region. When the
    /// environment variable SPEEDMONITOR_SPEEDTEST_URL holds a base address, that one server is
    /// tested instead of the public endpoints.
    /// </summary>
    public class InternetSpeedTestEngine
    {
        private const string ServerUrlVariable = "SPEEDMONITOR_SPEEDTEST_URL";

        /// <summary>
        /// Probes cycle through PingUrls: with two URLs, probes 0, 2 and 4 hit the first URL and
        /// probes 1, 3 and 5 the second.
        /// </summary>
        private const int PingProbeCount = 6;
        /// <summary>
        /// Used only in the local server's download URL.
        /// </summary>
        private const long LocalDownloadBytes = 25_000_000;
        /// <summary>
        /// The upload stops when this many bytes are written or when PhaseTimeCap fires, whichever
        /// comes first.
        /// </summary>
        private const long UploadBytes = 10_000_000;
        /// <summary>
        /// Deadline for each single ping probe; a probe that exceeds it counts as lost.
        /// </summary>
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
        /// <summary>Download and upload each stop after this long and are measured on what moved.</summary>
        private static readonly TimeSpan PhaseTimeCap = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Minimum gap between live speed reports inside the download and upload loops.
        /// </summary>
        private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// One client serves every request. Its own timeout is switched off because each request
        /// takes its deadline from a linked token source; otherwise HttpClient's default timeout
        /// would also apply.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

        private readonly ILogService? _log;
        /// <summary>
        /// Token source of the current run, read by CancelTest; null whenever no test is running.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// 0 when idle and 1 while a run is active; it is an int so Interlocked can switch it
        /// atomically.
        /// </summary>
        private int _running;

        /// <summary>Raised from the test's background task for every step of a run.</summary>
        public event Action<SpeedTestProgress>? ProgressUpdated;

        public bool IsRunning => Volatile.Read(ref _running) == 1;

        public InternetSpeedTestEngine(ILogService? log = null)
        {
            _log = log;
        }

        /// <summary>
        /// Runs one full test against the endpoint chosen by serverId and its fallbacks. It ends
        /// with a Completed, Failed or Cancelled report; a call while a test runs does nothing.
        /// </summary>
        public async Task RunTestAsync(string serverId)
        {
            // Only the caller that turns 0 into 1 proceeds; a concurrent call returns a completed
            // task at once and sends no report.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;

            // The source is also kept in a local, so the finally block disposes this run's source
            // even though _cts is cleared.
            var cts = new CancellationTokenSource();
            _cts = cts;
            var token = cts.Token;
            // One mutable progress object lives for the whole run, across fallback endpoints;
            // TestedAt is fixed here, at the start.
            var progress = new SpeedTestProgress { TestedAt = DateTime.UtcNow };
            try
            {
                var localBase = Environment.GetEnvironmentVariable(ServerUrlVariable);
                // A blank or whitespace-only variable selects the public endpoints; otherwise the
                // list holds only the local server, so there is no fallback.
                var endpoints = string.IsNullOrWhiteSpace(localBase)
                    ? SpeedTestEndpointRegistry.GetEligibleEndpoints(serverId)
                    : new List<SpeedTestEndpoint> { CreateLocalEndpoint(localBase) };

                var diagnostics = new List<string>();
                foreach (var endpoint in endpoints)
                {
                    // Checked before each endpoint, so a cancel that lands while one endpoint is
                    // failing does not start the next.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // Upload URLs come from the registry only for the public endpoints, which
                        // is exactly the case when the variable is blank.
                        await RunEndpointAsync(endpoint, progress, string.IsNullOrWhiteSpace(localBase), token);
                        // The first endpoint that finishes ends the run; the remaining fallbacks
                        // are never tried.
                        return;
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        diagnostics.Add($"{endpoint.Name}: {ex.Message}");
                        _log?.Warn($"Speed test endpoint {endpoint.Id} failed: {ex.Message}", nameof(InternetSpeedTestEngine));
                    }
                }

                // Reached when every endpoint threw, or when the list was empty, in which case the
                // diagnostic text is empty.
                throw new AllServersUnavailableException(
                    "No speed test server could be reached. Check your internet connection and try again.",
                    string.Join(Environment.NewLine, diagnostics));
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                progress.Phase = SpeedTestPhase.Cancelled;
                progress.CurrentSpeedMbps = 0;
                progress.StatusMessage = "Test cancelled";
                Report(progress);
            }
            catch (AllServersUnavailableException ex)
            {
                _log?.Error(ex.Message + " " + ex.Diagnostics, null, nameof(InternetSpeedTestEngine));
                progress.Phase = SpeedTestPhase.Failed;
                progress.CurrentSpeedMbps = 0;
                progress.StatusMessage = ex.Message;
                progress.DiagnosticSummary = ex.Diagnostics;
                Report(progress);
            }
            finally
            {
                // _cts is cleared before disposal so CancelTest does not pick up a disposed
                // source; its ObjectDisposedException catch covers a call that read the field just
                // before. The flag is released last, so a new run cannot store its own _cts and
                // then have it nulled here.
                _cts = null;
                cts.Dispose();
                Volatile.Write(ref _running, 0);
            }
        }

        /// <summary>Stops a running test; it then reports Cancelled.</summary>
        public void CancelTest()
        {
            // With no test running, _cts is null and nothing happens.
            try { _cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private async Task RunEndpointAsync(SpeedTestEndpoint endpoint, SpeedTestProgress progress, bool usePublicUploads, CancellationToken token)
        {
            progress.Server = endpoint.Name;
            progress.ServerEndpointId = endpoint.Id;
            progress.ServerRegion = endpoint.Region;
            progress.ServerLocation = endpoint.LocationLabel;
            // Ping and loss go back to -1, which marks "no measurement yet", so values from a
            // failed endpoint do not carry into this one.
            progress.PingMs = -1;
            progress.JitterMs = 0;
            progress.PacketLossPercent = -1;
            progress.CurrentSpeedMbps = 0;
            progress.Phase = SpeedTestPhase.Preparing;
            progress.StatusMessage = $"Connecting to {endpoint.Name}";
            Report(progress);

            progress.Phase = SpeedTestPhase.TestingPing;
            progress.StatusMessage = "Measuring latency";
            Report(progress);
            await MeasurePingAsync(endpoint, progress, token);

            progress.Phase = SpeedTestPhase.TestingDownload;
            progress.StatusMessage = "Measuring download speed";
            Report(progress);
            // A download failure throws out of this method and moves the run to the next endpoint;
            // upload failures below never do.
            progress.FinalDownloadMbps = await MeasureDownloadAsync(endpoint, progress, token);

            progress.Phase = SpeedTestPhase.TestingUpload;
            progress.CurrentSpeedMbps = 0;
            progress.StatusMessage = "Measuring upload speed";
            Report(progress);
            // Upload URLs are tried in order until one succeeds, and errors are logged and
            // skipped. If none succeeds, or the list is empty, uploadMbps stays null and the
            // result is download-only with an upload of 0.
            var uploadUrls = usePublicUploads
                ? SpeedTestEndpointRegistry.GetEligibleUploadUrls(endpoint)
                : endpoint.UploadUrls.ToList();
            double? uploadMbps = null;
            foreach (var url in uploadUrls)
            {
                try
                {
                    uploadMbps = await MeasureUploadAsync(url, progress, token);
                    break;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    _log?.Warn($"Upload to {url} failed: {ex.Message}", nameof(InternetSpeedTestEngine));
                }
            }

            // Calculating is reported before the final upload figure is set, so listeners see this
            // step without it.
            progress.Phase = SpeedTestPhase.Calculating;
            progress.CurrentSpeedMbps = 0;
            progress.StatusMessage = "Calculating results";
            Report(progress);

            progress.FinalUploadMbps = uploadMbps ?? 0;
            progress.IsUploadSupported = uploadMbps.HasValue;
            progress.ResultState = uploadMbps.HasValue ? SpeedTestResultState.Success : SpeedTestResultState.DownloadOnlySuccess;
            // Nothing earlier in the run sets ProgressPercent; it changes only here.
            progress.ProgressPercent = 100;
            progress.Phase = SpeedTestPhase.Completed;
            progress.StatusMessage = uploadMbps.HasValue ? "Test completed" : "Test completed (upload unavailable)";
            _log?.Info($"Speed test on {endpoint.Id}: {progress.FinalDownloadMbps:0.0} down, {progress.FinalUploadMbps:0.0} up, {progress.PingMs} ms", nameof(InternetSpeedTestEngine));
            Report(progress);
        }

        /// <summary>
        /// Times several requests across the ping URLs. Ping is the mean round trip, jitter the mean
        /// difference between successive round trips, loss the share of probes that got no answer.
        /// </summary>
        private async Task MeasurePingAsync(SpeedTestEndpoint endpoint, SpeedTestProgress progress, CancellationToken token)
        {
            if (endpoint.PingUrls.Length == 0)
                throw new InvalidOperationException("no ping URL");

            var samples = new List<double>();
            string lastError = string.Empty;
            for (int i = 0; i < PingProbeCount; i++)
            {
                // Each probe gets its own linked source with a 3-second deadline, so a hung probe
                // is dropped while cancelling the run still stops it.
                using var probe = CancellationTokenSource.CreateLinkedTokenSource(token);
                probe.CancelAfter(ProbeTimeout);
                try
                {
                    // The clock runs from sending the request to receiving the response headers,
                    // because ResponseHeadersRead returns before the body; any status code counts
                    // as an answer.
                    var sw = Stopwatch.StartNew();
                    using var response = await Http.GetAsync(endpoint.PingUrls[i % endpoint.PingUrls.Length], HttpCompletionOption.ResponseHeadersRead, probe.Token);
                    samples.Add(sw.Elapsed.TotalMilliseconds);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // A probe that times out or fails adds no sample and so counts as lost; its
                    // message is kept for the error below.
                    lastError = ex.Message;
                }

                if (samples.Count > 0)
                {
                    // Samples of 20, 30 and 25 ms give a ping of 25 and a jitter of round(mean(10,
                    // 5)) = round(7.5) = 8. Math.Max keeps a sub-millisecond answer from showing
                    // as 0.
                    progress.PingMs = Math.Max(1, (int)Math.Round(samples.Average()));
                    progress.JitterMs = samples.Count > 1
                        ? (int)Math.Round(samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average())
                        : 0;
                }
                // Loss is recomputed after every probe over the probes so far: two failures in six
                // give 100 × 2 / 6 ≈ 33.3 percent.
                progress.PacketLossPercent = 100.0 * (i + 1 - samples.Count) / (i + 1);
                Report(progress);
            }

            // No answer at all makes the whole endpoint fail, so the run moves to the next
            // fallback.
            if (samples.Count == 0)
                throw new HttpRequestException($"no ping answer ({lastError})");
        }

        /// <summary>
        /// Streams the first download URL that answers and returns its throughput, reporting the
        /// running speed as it goes.
        /// </summary>
        private async Task<double> MeasureDownloadAsync(SpeedTestEndpoint endpoint, SpeedTestProgress progress, CancellationToken token)
        {
            string lastError = "no download URL";
            foreach (var url in endpoint.DownloadUrls)
            {
                // Each URL gets a fresh 10-second cap linked to the run's token, and total
                // restarts at zero.
                using var cap = CancellationTokenSource.CreateLinkedTokenSource(token);
                cap.CancelAfter(PhaseTimeCap);
                long total = 0;
                try
                {
                    using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cap.Token);
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content.ReadAsStreamAsync(cap.Token);
                    var buffer = new byte[81920];
                    // The stopwatch starts only after the headers and the stream are in hand, so
                    // connection setup is not part of the download time.
                    var sw = Stopwatch.StartNew();
                    var lastReport = TimeSpan.Zero;
                    try
                    {
                        int read;
                        while ((read = await stream.ReadAsync(buffer, cap.Token)) > 0)
                        {
                            total += read;
                            // Reports are throttled to one per ReportInterval. Handlers run inside
                            // this loop, so any time spent in them falls inside the measured
                            // interval.
                            if (sw.Elapsed - lastReport >= ReportInterval)
                            {
                                lastReport = sw.Elapsed;
                                progress.CurrentSpeedMbps = ToMbps(total, sw.Elapsed);
                                Report(progress);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested && total > 0)
                    {
                        // Time cap reached: the bytes so far are the measurement.
                    }

                    // If the cap fires before any byte arrives, the cancellation is not caught
                    // above and reaches the outer handler like any other error. A stream that ends
                    // with no bytes fails here instead. Either way, the next URL is tried.
                    if (total == 0)
                        throw new HttpRequestException("empty response");

                    progress.CurrentSpeedMbps = ToMbps(total, sw.Elapsed);
                    Report(progress);
                    // The returned value is the average over the whole read, not the last live
                    // sample.
                    return progress.CurrentSpeedMbps;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    lastError = ex.Message;
                    _log?.Warn($"Download from {url} failed: {ex.Message}", nameof(InternetSpeedTestEngine));
                }
            }

            // Every URL failed, or there were none; the message carries only the last error.
            throw new HttpRequestException($"download failed ({lastError})");
        }

        /// <summary>
        /// Posts generated bytes to url and returns the throughput up to the server's answer, or up
        /// to the time cap.
        /// </summary>
        private async Task<double> MeasureUploadAsync(string url, SpeedTestProgress progress, CancellationToken token)
        {
            using var cap = CancellationTokenSource.CreateLinkedTokenSource(token);
            cap.CancelAfter(PhaseTimeCap);
            // Unlike the download, the clock starts before the request, so connection setup and
            // the wait for the server's answer count toward upload time.
            var sw = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            // The callback runs on the writer after each chunk and throttles live reports the same
            // way the download loop does.
            var content = new GeneratedContent(UploadBytes, sent =>
            {
                if (sw.Elapsed - lastReport < ReportInterval) return;
                lastReport = sw.Elapsed;
                progress.CurrentSpeedMbps = ToMbps(sent, sw.Elapsed);
                Report(progress);
            });

            try
            {
                using var response = await Http.PostAsync(url, content, cap.Token);
                // An error status throws to the caller's loop, which moves on to the next upload
                // URL; so does a cap that fires before any byte is written.
                response.EnsureSuccessStatusCode();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && content.BytesSent > 0)
            {
                // Time cap reached: the bytes so far are the measurement.
            }

            // After a full upload BytesSent equals UploadBytes; after the cap it is whatever had
            // been written by then.
            progress.CurrentSpeedMbps = ToMbps(content.BytesSent, sw.Elapsed);
            Report(progress);
            return progress.CurrentSpeedMbps;
        }

        /// <summary>
        /// Decimal megabits per second: 12,500,000 bytes in 10 s give 100,000,000 bits / 10 /
        /// 1,000,000 = 10 Mbps. The 1 ms floor avoids dividing by zero when no time has passed.
        /// </summary>
        private static double ToMbps(long bytes, TimeSpan elapsed) =>
            bytes * 8 / Math.Max(elapsed.TotalSeconds, 0.001) / 1_000_000;

        private static SpeedTestEndpoint CreateLocalEndpoint(string baseUrl)
        {
            // Surrounding spaces and trailing slashes are removed so each path below joins with
            // exactly one slash. The ping URL asks for zero bytes, so a probe times only the round
            // trip.
            baseUrl = baseUrl.Trim().TrimEnd('/');
            return new SpeedTestEndpoint
            {
                Id = "local",
                Name = $"Local test server ({baseUrl})",
                Region = "Local",
                LocationLabel = baseUrl,
                PingUrls = new[] { $"{baseUrl}/__down?bytes=0" },
                DownloadUrls = new[] { $"{baseUrl}/__down?bytes={LocalDownloadBytes}" },
                UploadUrls = new[] { $"{baseUrl}/__up" },
                UploadProviderNote = "Local test server"
            };
        }

        /// <summary>Sends a snapshot, so listeners that read it later see this step's values.</summary>
        private void Report(SpeedTestProgress p)
        {
            // Handlers run synchronously on the test's task, before the test continues to its next
            // step.
            ProgressUpdated?.Invoke(new SpeedTestProgress
            {
                Phase = p.Phase,
                ResultState = p.ResultState,
                CurrentSpeedMbps = p.CurrentSpeedMbps,
                ProgressPercent = p.ProgressPercent,
                PingMs = p.PingMs,
                JitterMs = p.JitterMs,
                PacketLossPercent = p.PacketLossPercent,
                FinalDownloadMbps = p.FinalDownloadMbps,
                FinalUploadMbps = p.FinalUploadMbps,
                StatusMessage = p.StatusMessage,
                Server = p.Server,
                ServerEndpointId = p.ServerEndpointId,
                ServerRegion = p.ServerRegion,
                ServerLocation = p.ServerLocation,
                TestedAt = p.TestedAt,
                SignalQuality = p.SignalQuality,
                RatingBadge = p.RatingBadge,
                DiagnosticSummary = p.DiagnosticSummary,
                IsUploadSupported = p.IsUploadSupported
            });
        }

        /// <summary>A request body of random bytes that reports how much has been written.</summary>
        private sealed class GeneratedContent : HttpContent
        {
            private readonly long _length;
            private readonly Action<long> _onWritten;

            /// <summary>
            /// Never reset; each upload attempt creates a new instance.
            /// </summary>
            public long BytesSent { get; private set; }

            public GeneratedContent(long length, Action<long> onWritten)
            {
                _length = length;
                _onWritten = onWritten;
            }

            /// <summary>
            /// The overload without a token writes with CancellationToken.None, so only the
            /// token-taking overload can be stopped by the cap.
            /// </summary>
            protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
                SerializeToStreamAsync(stream, context, CancellationToken.None);

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
            {
                // One 64 KiB chunk is filled with random bytes once and written repeatedly, with
                // the last write cut short: 10,000,000 bytes are 152 full chunks (9,961,472 bytes)
                // plus 38,528.
                var chunk = new byte[65536];
                Random.Shared.NextBytes(chunk);
                while (BytesSent < _length)
                {
                    int count = (int)Math.Min(chunk.Length, _length - BytesSent);
                    await stream.WriteAsync(chunk.AsMemory(0, count), cancellationToken);
                    // BytesSent grows only after a write completes, so it counts bytes accepted by
                    // the stream, and the callback sees the new total.
                    BytesSent += count;
                    _onWritten(BytesSent);
                }
            }

            /// <summary>
            /// The length is known up front, so the request can carry a Content-Length header
            /// instead of using chunked encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = _length;
                return true;
            }
        }
    }
}
