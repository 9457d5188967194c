/*
 * Wraps one HttpClient for calls to the admin server and attaches device identity, the stored
 * installation credential and the user's bearer token to every request. Identity values are read
 * once in the constructor. The credential is re-read from SecureStorage on each request, so one
 * saved by registration takes effect without a restart. Response bodies pass through
 * UnwrapAndDeserialize, which accepts either a bare payload or one wrapped in a "data" property.
 * On any non-success status or exception, the typed methods return default and the bare POST
 * returns false, so callers never receive transport exceptions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services.UltimateAdmin
{
    public class UltimateAdminClient : IUltimateAdminClient, IDisposable
    {
        private readonly HttpClient _http;
        private readonly ILogService? _log;
        /// <summary>
        /// Loaded from SecureStorage at construction and replaced by SetAccessToken; CreateRequest
        /// and GetAccessToken both read it.
        /// </summary>
        private string? _accessToken;

        public string BaseUrl { get; }
        public string InstallationId => _installationId;
        public string DeviceFingerprint => _deviceFingerprint;

        private readonly string _installationId;
        private readonly string _deviceFingerprint;
        private readonly string _clientVersion;
        private readonly string _architecture;

        public UltimateAdminClient(ILogService? log = null, string? baseUrl = null)
        {
            _log = log;
            // Trailing slashes are trimmed from a supplied base URL; otherwise ApiRoutes' active
            // API base is used as it comes.
            BaseUrl = baseUrl?.TrimEnd('/') ?? ApiRoutes.GetActiveApiBase();

            _installationId = DeviceIdentity.GetInstallationId();
            _deviceFingerprint = DeviceIdentity.GetDeviceFingerprint();
            _clientVersion = DeviceIdentity.GetClientVersion();
            _architecture = DeviceIdentity.GetArchitecture();

            // The trailing slash added here, together with trimming leading slashes from
            // endpoints, makes endpoints append to the base path. For example, a base ending in
            // /api with endpoint "/notifications" resolves to /api/notifications, not
            // /notifications.
            _http = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(15)
            };

            _accessToken = SecureStorage.GetString("UserAccessToken");
        }

        public void SetAccessToken(string? token)
        {
            // The in-memory token changes immediately. For null or empty, the stored copy is
            // removed, so a later start also begins without a token.
            _accessToken = token;
            if (string.IsNullOrEmpty(token))
            {
                SecureStorage.Remove("UserAccessToken");
            }
            else
            {
                SecureStorage.SaveString("UserAccessToken", token);
            }
        }

        public string? GetAccessToken() => _accessToken;

        private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            // Leading slashes are dropped because a rooted relative URI would resolve against the
            // host and lose the base path.
            var url = endpoint.TrimStart('/');
            var request = new HttpRequestMessage(method, url);

            request.Headers.Add("x-application-id", "speed-monitor");
            request.Headers.Add("x-application-version", _clientVersion);
            request.Headers.Add("x-platform", "WINDOWS");
            request.Headers.Add("x-architecture", _architecture);
            request.Headers.Add("x-installation-id", _installationId);
            request.Headers.Add("x-device-id", _deviceFingerprint);

            // Read on every request rather than cached, which means a storage decrypt per call but
            // picks up a credential saved after construction.
            var credential = SecureStorage.GetString("InstallationCredential");
            if (!string.IsNullOrEmpty(credential))
            {
                request.Headers.Add("x-installation-credential", credential);
            }

            if (!string.IsNullOrEmpty(_accessToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
            }
            return request;
        }

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON fill PascalCase properties; it is used
        /// only for reading responses, while request bodies use default options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// When the root is an object with a "data" property, that property is tried first; for
        /// example, {"data":[...]} yields the list. If "data" is null or fails to deserialize, the
        /// whole body is tried instead. A bare array, or an object without "data", is deserialized
        /// whole. Invalid JSON falls to the catch, where the second attempt throws to the caller.
        /// Empty or whitespace content returns default.
        /// </summary>
        private static T? UnwrapAndDeserialize<T>(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return default;
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var dataEl))
                {
                    var dataRaw = dataEl.GetRawText();
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<T>(dataRaw, JsonOptions);
                        if (parsed != null) return parsed;
                    }
                    catch { }
                }
                return JsonSerializer.Deserialize<T>(content, JsonOptions);
            }
            catch
            {
                return JsonSerializer.Deserialize<T>(content, JsonOptions);
            }
        }

        public async Task<T?> GetAsync<T>(string endpoint, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Get, endpoint);
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                // GET failures are logged as warnings, while POST failures below are logged only
                // at debug level.
                if (!response.IsSuccessStatusCode)
                {
                    _log?.Warn($"GET {endpoint} returned {(int)response.StatusCode}", "UltimateAdminClient");
                    return default;
                }
                var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var result = UnwrapAndDeserialize<T>(content);
                _log?.Info($"GET {endpoint} succeeded (parsed: {result != null})", "UltimateAdminClient");
                return result;
            }
            catch (Exception ex)
            {
                _log?.Error("GET " + endpoint + " failed: " + ex.Message, ex, "UltimateAdminClient");
                return default;
            }
        }

        public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Post, endpoint);
                var json = JsonSerializer.Serialize(payload);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _log?.Debug($"POST {endpoint} returned {(int)response.StatusCode}", "UltimateAdminClient");
                    return default;
                }
                var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A success with an empty body also returns default, which callers cannot tell
                // apart from a failed call.
                return UnwrapAndDeserialize<TResponse>(content);
            }
            catch (Exception ex)
            {
                _log?.Debug("POST " + endpoint + " failed: " + ex.Message, "UltimateAdminClient");
                return default;
            }
        }

        /// <summary>
        /// Sends the payload and reports only whether the status was a success; the response body
        /// is never read.
        /// </summary>
        public async Task<bool> PostAsync<TRequest>(string endpoint, TRequest payload, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Post, endpoint);
                var json = JsonSerializer.Serialize(payload);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(request, ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _log?.Debug("POST " + endpoint + " failed: " + ex.Message, "UltimateAdminClient");
                return false;
            }
        }

        public void Dispose()
        {
            // The HttpClient is owned by this instance, so disposing it ends all further requests
            // through this client.
            _http.Dispose();
        }
    }
}
