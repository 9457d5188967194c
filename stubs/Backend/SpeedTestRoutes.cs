using System.Net;

namespace SpeedMonitor.Stubs.Backend;

public sealed partial class BackendServer
{
    /// <summary>Speed-test routes; returns false for a request it does not serve.</summary>
    private Task<bool> HandleSpeedTestAsync(HttpListenerContext ctx) => Task.FromResult(false);
}
