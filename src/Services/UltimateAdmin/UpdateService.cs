/*
 * Asks the server whether a newer client build exists and, on request, downloads the installer to
 * a temp folder, checks its SHA-256 against the server's hash, launches it elevated and shuts the
 * running app down. The two public methods work in sequence: the response from CheckForUpdateAsync
 * supplies the DownloadUrl, ChecksumSha256 and Version that DownloadAndInstallUpdateAsync
 * consumes. Each stage is reported to the server as a status event ("downloading", "downloaded",
 * "installing", "failed") through RecordEventAsync, which swallows its own errors. Both public
 * methods catch exceptions and return null or false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// App update service that verifies updates with Ultimate Admin, downloads the binary installer 
/// in background, verifies the SHA-256 checksum, and launches the elevated installer wizard.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Supplies the HTTP posting together with the device fingerprint and installation id used in
    /// requests.
    /// </summary>
    private readonly IUltimateAdminClient _client;
    /// <summary>
    /// Optional; every log call is null-conditional, so the service works without a logger.
    /// </summary>
    private readonly ILogService? _log;

    public UpdateService(IUltimateAdminClient client, ILogService? log = null)
    {
        _client = client;
        _log = log;
    }

    public async Task<CheckUpdateResponse?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            // Platform and channel are fixed values, and the device id is the client's
            // fingerprint.
            var req = new CheckUpdateRequest
            {
                CurrentVersion = DeviceIdentity.GetClientVersion(),
                Platform = "WINDOWS",
                Architecture = DeviceIdentity.GetArchitecture(),
                Channel = "stable",
                DeviceId = _client.DeviceFingerprint
            };

            var info = await _client.PostAsync<CheckUpdateRequest, CheckUpdateResponse>("updates/check", req, ct);
            if (info != null && info.UpdateAvailable)
            {
                // The server's flag is not taken alone: if Version is not newer than the running
                // version, UpdateAvailable is cleared on the returned object, so callers see no
                // update.
                bool isActuallyNewer = ApiRoutes.IsNewerVersion(info.Version, req.CurrentVersion);
                if (isActuallyNewer)
                {
                    _log?.Info($"Update available: v{info.Version} (current: {req.CurrentVersion})", "UpdateService");
                }
                else
                {
                    _log?.Info($"Server offered update v{info.Version}, but client is already running {req.CurrentVersion}. Skipping.", "UpdateService");
                    info.UpdateAvailable = false;
                }
            }
            return info;
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only and surface as null, the same result a null
            // server reply gives.
            _log?.Debug($"Update check failed: {ex.Message}", "UpdateService");
            return null;
        }
    }

    public async Task<bool> DownloadAndInstallUpdateAsync(CheckUpdateResponse updateInfo, Action<int>? progressCallback = null, CancellationToken ct = default)
    {
        // Both guards run before anything touches disk; a missing URL is only logged, while a
        // missing checksum is also reported to the server.
        if (string.IsNullOrEmpty(updateInfo.DownloadUrl))
        {
            _log?.Error("Update failed: DownloadUrl is missing.", null, "UpdateService");
            return false;
        }

        if (string.IsNullOrWhiteSpace(updateInfo.ChecksumSha256))
        {
            _log?.Error("Update failed: ChecksumSha256 is missing.", null, "UpdateService");
            await RecordEventAsync(updateInfo.Version ?? "unknown", "failed", "Checksum missing");
            return false;
        }

        // CreateDirectory does nothing if the folder exists. The file name embeds Version, so a
        // null Version yields "SpeedMonitor_Setup_v.exe", and FileMode.Create below overwrites any
        // earlier file with the same name.
        string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalvorixSpeedMonitorUpdate");
        System.IO.Directory.CreateDirectory(tempDir);
        string installerPath = System.IO.Path.Combine(tempDir, $"SpeedMonitor_Setup_v{updateInfo.Version}.exe");

        try
        {
            _log?.Info($"Downloading update package from: {updateInfo.DownloadUrl}", "UpdateService");
            await RecordEventAsync(updateInfo.Version ?? "unknown", "downloading", null);

            // 1. Stream download package
            string downloadUrl = updateInfo.DownloadUrl;
            // The scheme check ignores case; a relative URL such as "/files/setup.exe" has its
            // leading slashes trimmed and is joined to the active base URL B as
            // "B/files/setup.exe".
            if (!downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                downloadUrl = $"{ApiRoutes.GetActiveBaseUrl()}/{downloadUrl.TrimStart('/')}";
            }

            // A dedicated client with a ten-minute timeout, disposed when the method exits.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-success status throws into the catch below, which records "failed".
            response.EnsureSuccessStatusCode();

            // Null when the server sends no length; progress is then never reported.
            var totalBytes = response.Content.Headers.ContentLength;
            await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = new System.IO.FileStream(installerPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    totalRead += bytesRead;

                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 40,960,000 of
                        // 81,920,000 bytes gives 4,096,000,000 / 81,920,000 = 50. The callback
                        // fires once per chunk, so the same percent can repeat.
                        int percent = (int)((totalRead * 100L) / totalBytes.Value);
                        progressCallback?.Invoke(percent);
                    }
                }
            }

            // 2. Integrity Verification using SHA-256
            if (!string.IsNullOrEmpty(updateInfo.ChecksumSha256))
            {
                _log?.Info("Verifying SHA-256 package checksum...", "UpdateService");
                string computedHash;
                await using (var stream = System.IO.File.OpenRead(installerPath))
                {
                    // Hashes the file as written to disk, so the check covers exactly what will
                    // run; the comparison ignores case and trims the server's value.
                    var hashBytes = await SHA256.HashDataAsync(stream, ct);
                    computedHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                }

                if (!computedHash.Equals(updateInfo.ChecksumSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    _log?.Error($"Checksum mismatch! Expected: {updateInfo.ChecksumSha256}, Got: {computedHash}. Aborting update.", null, "UpdateService");
                    await RecordEventAsync(updateInfo.Version ?? "unknown", "failed", "Checksum mismatch");
                    // Deletion is best effort; a failure is ignored and false is returned either
                    // way.
                    try { System.IO.File.Delete(installerPath); } catch { }
                    return false;
                }
                _log?.Info("Checksum verified successfully.", "UpdateService");
            }

            await RecordEventAsync(updateInfo.Version ?? "unknown", "downloaded", null);

            // 3. Spawn Setup with elevation runas
            _log?.Info("Launching installer process in silent background mode.", "UpdateService");

            // UseShellExecute must be true for the "runas" verb, which asks Windows for elevation;
            // if the user declines, Process.Start throws and the catch records "failed".
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SILENT /NORESTART /CLOSEAPPLICATIONS",
                UseShellExecute = true,
                Verb = "runas"
            };

            // The installer is not awaited; this method continues as soon as it starts.
            Process.Start(startInfo);

            // Recorded before shutdown so the event is sent while the app is still running.
            await RecordEventAsync(updateInfo.Version ?? "unknown", "installing", null);

            // Close current app so installer can replace binaries
            ShutdownApplication();

            // True means the installer was launched and shutdown requested, not that installation
            // succeeded.
            return true;
        }
        catch (Exception ex)
        {
            _log?.Error($"Update installation failed: {ex.Message}", ex, "UpdateService");
            // The exception message becomes the error text reported to the server.
            await RecordEventAsync(updateInfo.Version ?? "unknown", "failed", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Kept out of the download method, so that method also runs where the WPF assemblies are
    /// absent (the tests).
    /// </summary>
    private static void ShutdownApplication()
    {
        // Invoke runs the shutdown synchronously on the UI thread, since the caller may be on a
        // pool thread; with no current Application nothing happens.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            System.Windows.Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// Exceptions are swallowed so reporting never breaks the update flow, and the default token
    /// lets a cancelled download still report its failure.
    /// </summary>
    private async Task RecordEventAsync(string version, string status, string? error = null)
    {
        try
        {
            await _client.PostAsync<UpdateEventRequest>("updates/event", new UpdateEventRequest
            {
                InstallationId = _client.InstallationId,
                Version = version,
                Status = status,
                ErrorMessage = error
            }, default);
        }
        catch { }
    }
}
