/*
 * Each accepted loopback request runs on its own task through the speed-test routes, then the
 * backend routes; an unclaimed request gets 404 and one that throws gets 500.
 */
using System.Net;

namespace SpeedMonitor.Stubs.Backend;

/// <summary>
/// Stand-in server on 127.0.0.1: an HttpListener loop that hands each request to the speed-test
/// routes, then the backend routes; anything neither handles gets 404.
/// </summary>
public sealed partial class BackendServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public BackendServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            if (!await HandleSpeedTestAsync(ctx) && !await HandleBackendAsync(ctx))
                ctx.Response.StatusCode = 404;
        }
        catch
        {
            try { ctx.Response.StatusCode = 500; } catch { }
        }
        finally
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
