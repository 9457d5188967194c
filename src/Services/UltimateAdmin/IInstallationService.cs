using System.Threading;
using System.Threading.Tasks;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Registration of this installation with the backend and its periodic heartbeat.
/// </summary>
public interface IInstallationService
{
    Task<bool> RegisterAsync(CancellationToken ct = default);
    void StartHeartbeatTimer();
}
