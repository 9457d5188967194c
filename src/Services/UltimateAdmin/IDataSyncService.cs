using System.Threading;
using System.Threading.Tasks;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Sends the speed-test results recorded since the last sync to the backend as telemetry.
/// </summary>
public interface IDataSyncService
{
    Task SyncAsync(CancellationToken ct = default);
    void StartPeriodicSync();
}
