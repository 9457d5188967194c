/*
 * Sends a support inquiry to the server's inquiries endpoint using its own short-lived HttpClient
 * instead of the shared client's request pipeline. Before sending, it sets fixed source and
 * application values on the request. The shared client contributes only the bearer token; none of
 * its installation headers are added. A successful call returns the parsed inquiry, while a
 * non-success status or any exception is logged and yields null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services.UltimateAdmin
{
    public class InquiryService : IInquiryService
    {
        private readonly IUltimateAdminClient _client;
        private readonly ILogService? _log;

        public InquiryService(IUltimateAdminClient client, ILogService? log = null)
        {
            _client = client;
            _log = log;
        }

        public async Task<InquiryDto?> SubmitInquiryAsync(CreateInquiryRequest request, CancellationToken ct = default)
        {
            try
            {
                // The caller's request object is modified in place, so it still carries these
                // values after the call returns.
                request.Source = "application";
                request.ApplicationId = "speed-monitor";

                // The URL is built from ApiRoutes plus the full versioned path, independent of the
                // shared client's BaseUrl.
                var fullUrl = $"{ApiRoutes.GetActiveBaseUrl()}/api/v1/inquiries";

                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(15);

                var accessToken = _client.GetAccessToken();
                // Without a token the request goes out with no Authorization header at all.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                }

                var response = await http.PostAsJsonAsync(fullUrl, request, ct);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<InquiryDto>(cancellationToken: ct);
                    _log?.Info("Inquiry submitted successfully: " + result?.InquiryNumber, "InquiryService");
                    return result;
                }
                else
                {
                    // The error body is read only so it can be logged; the caller still gets null.
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    _log?.Warn($"Inquiry submission returned {(int)response.StatusCode}: {errorContent}", "InquiryService");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log?.Error("SubmitInquiryAsync error: " + ex.Message, ex, "InquiryService");
                return null;
            }
        }
    }
}
