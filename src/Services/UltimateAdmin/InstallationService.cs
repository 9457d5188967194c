/*
 * Registers this installation with the server and keeps it current with periodic heartbeats, all
 * through the shared client. Registration sends device identity details. On a success reply it
 * marks the instance registered and stores any install token and installation credential in
 * SecureStorage, where the client reads the credential back for its request headers. Each timer
 * tick first retries registration until it has succeeded, then sends a heartbeat. Network failures
 * are swallowed and reported as false. A new instance always starts unregistered, because
 * _isRegistered lives only in memory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services.UltimateAdmin
{
    public class InstallationService : IInstallationService, IDisposable
    {
        private readonly IUltimateAdminClient _client;
        private readonly ILogService? _log;
        private Timer? _heartbeatTimer;
        /// <summary>
        /// Set only by a successful RegisterAsync and never cleared, so once true the timer stops
        /// re-registering.
        /// </summary>
        private bool _isRegistered;

        public InstallationService(IUltimateAdminClient client, ILogService? log = null)
        {
            _client = client;
            _log = log;
        }

        public async Task<bool> RegisterAsync(CancellationToken ct = default)
        {
            try
            {
                var request = new RegisterInstallRequest
                {
                    InstallationId = _client.InstallationId,
                    DeviceFingerprint = _client.DeviceFingerprint,
                    DeviceName = DeviceIdentity.GetDeviceName(),
                    Platform = "Windows",
                    Architecture = DeviceIdentity.GetArchitecture(),
                    OsName = DeviceIdentity.GetOsName(),
                    OsVersion = DeviceIdentity.GetOsVersion(),
                    ClientVersion = DeviceIdentity.GetClientVersion()
                };

                var result = await _client.PostAsync<RegisterInstallRequest, RegisterInstallResponse>("installations/register", request, ct);
                // A null result covers a non-success status, an unparseable body and transport
                // errors inside the client, and all of these return false without a log entry
                // here.
                if (result != null && result.Success)
                {
                    _isRegistered = true;
                    // Empty values are skipped, so an earlier stored token or credential is not
                    // overwritten with nothing.
                    if (!string.IsNullOrEmpty(result.InstallToken))
                    {
                        SecureStorage.SaveString("InstallToken", result.InstallToken);
                    }
                    if (!string.IsNullOrEmpty(result.InstallationCredential))
                    {
                        SecureStorage.SaveString("InstallationCredential", result.InstallationCredential);
                    }
                    _log?.Info("Installation registered successfully (ID: " + _client.InstallationId + ").", "InstallationService");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Logged at debug level because a failure here is treated as being offline; the
                // heartbeat timer retries on its next tick.
                _log?.Debug("Installation registration deferred (offline): " + ex.Message, "InstallationService");
                return false;
            }
        }

        public async Task<bool> SendHeartbeatAsync(CancellationToken ct = default)
        {
            try
            {
                var request = new HeartbeatRequest
                {
                    InstallationId = _client.InstallationId,
                    DeviceFingerprint = _client.DeviceFingerprint,
                    ClientVersion = DeviceIdentity.GetClientVersion(),
                    OsVersion = DeviceIdentity.GetOsVersion()
                };

                var result = await _client.PostAsync<HeartbeatRequest, HeartbeatResponse>("installations/heartbeat", request, ct);
                // A null response, from a failed or unparseable post, counts as a failed
                // heartbeat.
                return result?.Success ?? false;
            }
            catch (Exception ex)
            {
                _log?.Debug("Heartbeat skip: " + ex.Message, "InstallationService");
                return false;
            }
        }

        public void StartHeartbeatTimer()
        {
            // Disposing any existing timer first means a second call replaces the schedule rather
            // than adding another timer.
            StopHeartbeatTimer();
            // The first tick fires two minutes after scheduling and then every fifteen minutes.
            // The timer does not wait for a tick's awaits, so a slow tick can overlap the next
            // one.
            _heartbeatTimer = new Timer(async _ =>
            {
                if (!_isRegistered)
                {
                    await RegisterAsync();
                }
                await SendHeartbeatAsync();
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(15));
            _log?.Info("Heartbeat background timer scheduled (15 min interval).", "InstallationService");
        }

        public void StopHeartbeatTimer()
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        public void Dispose()
        {
            StopHeartbeatTimer();
        }
    }
}
