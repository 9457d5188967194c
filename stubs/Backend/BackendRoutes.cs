using System.Net;

namespace SpeedMonitor.Stubs.Backend;

public sealed partial class BackendServer
{
    /// <summary>Backend API routes under /api/v1; returns false for a request it does not serve.</summary>
    private Task<bool> HandleBackendAsync(HttpListenerContext ctx) => Task.FromResult(false);
}
