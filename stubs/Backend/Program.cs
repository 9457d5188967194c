// Local stand-in for the servers SpeedMonitor talks to: a speed-test server and the backend
// (installations, notifications, support, inquiries, sign-in, telemetry, updates). Not the real
// services; it keeps everything in memory and listens on loopback only.
// Usage: dotnet run --project stubs/Backend -- [port]   (default 5080)
using SpeedMonitor.Stubs.Backend;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
using var server = new BackendServer(port);
server.Start();
Console.WriteLine($"Stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
