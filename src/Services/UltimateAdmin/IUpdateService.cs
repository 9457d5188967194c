/*
 * Declares update handling in two steps: the check returns update details or null, and those
 * details are then passed to download and install.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

public interface IUpdateService
{
    Task<CheckUpdateResponse?> CheckForUpdateAsync(CancellationToken ct = default);
    Task<bool> DownloadAndInstallUpdateAsync(CheckUpdateResponse updateInfo, Action<int>? progressCallback = null, CancellationToken ct = default);
}
