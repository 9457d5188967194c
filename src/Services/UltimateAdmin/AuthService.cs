/*
 * Runs a loopback OAuth sign-in. A one-shot local HTTP listener catches the browser's redirect,
 * and the code in its query is traded for a bearer token. The result sets IsAuthenticated,
 * CurrentUser and NeedsPhone before AuthStateChanged fires. CheckCurrentSessionAsync checks again
 * a token that the client already holds, and UpdatePhoneAsync clears NeedsPhone once the backend
 * accepts a number. Every call goes through the shared IUltimateAdminClient, which keeps the token
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin
{
    /// <summary>
    /// Signs the user in through the backend's OAuth start page: the browser is sent there with a
    /// loopback redirect address, the returned code is exchanged for a bearer token, and the token
    /// is kept by the shared client.
    /// </summary>
    public class AuthService : IAuthService
    {
        /// <summary>
        /// How long the listener waits for the browser's redirect. After that, WaitAsync throws
        /// TimeoutException, which the general catch logs and turns into false, not the
        /// cancellation branch.
        /// </summary>
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);

        private readonly IUltimateAdminClient _client;
        private readonly ILogService? _log;
        private readonly Action<string> _openBrowser;

        /// <summary>
        /// These three are written only by the methods below, and a failed sign-in attempt leaves
        /// their previous values untouched.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        public UserDto? CurrentUser { get; private set; }
        public bool NeedsPhone { get; private set; }
        public event Action<bool>? AuthStateChanged;

        /// <summary>
        /// openBrowser opens the sign-in start page; it defaults to the system browser.
        /// </summary>
        public AuthService(IUltimateAdminClient client, ILogService? log = null, Action<string>? openBrowser = null)
        {
            _client = client;
            _log = log;
            _openBrowser = openBrowser ?? ApiRoutes.OpenBrowserUrl;
        }

        public async Task<bool> LoginWithOAuthAsync(string provider, CancellationToken ct = default)
        {
            HttpListener? listener = null;
            try
            {
                string redirectUri = $"http://127.0.0.1:{GetFreeLoopbackPort()}/";
                listener = new HttpListener();
                listener.Prefixes.Add(redirectUri);
                // The listener is started before the browser is opened, so the redirect cannot
                // arrive before anything is listening on the port.
                listener.Start();

                _openBrowser($"{_client.BaseUrl}/auth/oauth/{Uri.EscapeDataString(provider)}/start" +
                    $"?installationId={Uri.EscapeDataString(_client.InstallationId)}&redirectUri={Uri.EscapeDataString(redirectUri)}");

                // Only the first request that reaches the listener is read. If that request
                // carries no code, the sign-in ends with false.
                var context = await listener.GetContextAsync().WaitAsync(LoginTimeout, ct);
                string? code = context.Request.QueryString["code"];
                // The page is written before the code is checked, so the browser gets an answer on
                // both outcomes.
                await WritePageAsync(context.Response, string.IsNullOrEmpty(code)
                    ? "Sign-in was not completed. You can close this window."
                    : "Sign-in complete. You can close this window and return to the app.");
                if (string.IsNullOrEmpty(code)) return false;

                var result = await _client.PostAsync<ExchangeCodeRequest, ExchangeResponse>("auth/exchange", new ExchangeCodeRequest
                {
                    AuthorizationCode = code,
                    InstallationId = _client.InstallationId,
                    Credential = SecureStorage.GetString("InstallationCredential")
                }, ct);
                // On a failed exchange no property changes and no event fires.
                if (result == null || string.IsNullOrEmpty(result.AccessToken))
                {
                    _log?.Warn($"Sign-in with {provider}: the code exchange failed.", "AuthService");
                    return false;
                }

                // The token and properties are set before the event is raised, so handlers already
                // see the new session.
                _client.SetAccessToken(result.AccessToken);
                CurrentUser = result.User;
                NeedsPhone = result.NeedsPhone;
                IsAuthenticated = true;
                _log?.Info($"Signed in with {provider}.", "AuthService");
                AuthStateChanged?.Invoke(true);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation through ct ends the attempt quietly, with no log entry.
                return false;
            }
            catch (Exception ex)
            {
                _log?.Warn($"Sign-in with {provider} failed: {ex.Message}", "AuthService");
                return false;
            }
            finally
            {
                // Runs on every path, including timeout and cancellation, so the port is freed
                // each time.
                listener?.Close();
            }
        }

        public async Task CheckCurrentSessionAsync(CancellationToken ct = default)
        {
            // With no stored token the method returns before any change, and no event fires.
            if (string.IsNullOrEmpty(_client.GetAccessToken())) return;

            // The client gives null for a rejected token and for no connection alike; both clear
            // the session.
            var user = await _client.GetAsync<UserDto>("auth/me", ct);
            // Clearing the client's token means later calls go out without it, and the next check
            // returns at once.
            if (user == null) _client.SetAccessToken(null);
            CurrentUser = user;
            IsAuthenticated = user != null;
            _log?.Info(IsAuthenticated ? "Stored session is valid." : "Stored session could not be confirmed and was cleared.", "AuthService");
            // Fires on both outcomes, unlike a failed sign-in, which raises nothing.
            AuthStateChanged?.Invoke(IsAuthenticated);
        }

        public async Task<List<CountryDto>> GetActiveCountriesAsync(CancellationToken ct = default)
        {
            // Never returns null: a null from the client becomes an empty list.
            return await _client.GetAsync<List<CountryDto>>("countries", ct) ?? new List<CountryDto>();
        }

        public async Task<bool> UpdatePhoneAsync(string phoneDigits, string phoneCode, string countryIso, CancellationToken ct = default)
        {
            // NeedsPhone is cleared only when the backend accepts the number. IsAuthenticated is
            // not checked here.
            bool ok = await _client.PostAsync("auth/phone", new { phone = phoneDigits, phoneCode, countryIso }, ct);
            if (ok) NeedsPhone = false;
            return ok;
        }

        private static int GetFreeLoopbackPort()
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped so that
            // HttpListener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static async Task WritePageAsync(HttpListenerResponse response, string text)
        {
            // The text is HTML-encoded before it goes into the page. ContentLength64 must be set
            // before the body is written, and Close ends the response.
            var body = Encoding.UTF8.GetBytes($"<html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
            response.Close();
        }
    }
}
