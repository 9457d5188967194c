using System.Threading;
using System.Threading.Tasks;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Authenticated HTTP access to the backend; calls after SetAccessToken carry that token as a
/// Bearer credential.
/// </summary>
public interface IUltimateAdminClient
{
    string BaseUrl { get; }
    string InstallationId { get; }
    string DeviceFingerprint { get; }

    /// <summary>
    /// Sets the API Bearer token for authenticated API requests.
    /// </summary>
    void SetAccessToken(string? token);

    /// <summary>
    /// Gets the currently configured API Bearer token (if any).
    /// </summary>
    string? GetAccessToken();

    Task<T?> GetAsync<T>(string endpoint, CancellationToken ct = default);
    Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken ct = default);
    /// <summary>
    /// Overload returns only success or failure, for endpoints whose response body is not needed.
    /// </summary>
    Task<bool> PostAsync<TRequest>(string endpoint, TRequest payload, CancellationToken ct = default);
}
