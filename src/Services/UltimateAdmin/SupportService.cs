/*
 * Lists, opens and replies to support tickets by forwarding each call to the shared client, which
 * adds the identity headers and the bearer token. Each method builds its request body where one is
 * needed and uses either a fixed path or one built by ApiRoutes. Any exception it catches is
 * logged under its own source name before returning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services.UltimateAdmin
{
    /// <summary>
    /// Thin wrapper over the shared client for support tickets; every failure becomes null instead
    /// of an exception.
    /// </summary>
    public class SupportService : ISupportService
    {
        private readonly IUltimateAdminClient _client;
        private readonly ILogService? _log;

        public SupportService(IUltimateAdminClient client, ILogService? log = null)
        {
            _client = client;
            _log = log;
        }

        public async Task<List<TicketDto>?> GetTicketsAsync(CancellationToken ct = default)
        {
            try
            {
                // A null from the client, meaning a non-success status or an empty body, is
                // passed on, so callers can tell a failed load from a user with no tickets.
                return await _client.GetAsync<List<TicketDto>>("support/tickets", ct);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to fetch support tickets: " + ex.Message, ex, "SupportService");
                return null;
            }
        }

        /// <summary>
        /// The category and priority defaults are sent exactly as given; no check against accepted
        /// values happens here.
        /// </summary>
        public async Task<TicketDto?> CreateTicketAsync(string subject, string message, string category = "General", string priority = "medium", CancellationToken ct = default)
        {
            try
            {
                var request = new CreateTicketRequest
                {
                    Subject = subject,
                    Message = message,
                    Category = category,
                    Priority = priority
                };
                // The client unwraps a "data" envelope when one is present, so the result is the
                // ticket object whether or not the server wraps it.
                return await _client.PostAsync<CreateTicketRequest, TicketDto>("support/tickets", request, ct);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to create ticket: " + ex.Message, ex, "SupportService");
                return null;
            }
        }

        /// <summary>
        /// ticketId goes into the route builder as given, so an empty id still produces a request.
        /// </summary>
        public async Task<TicketMessageDto?> SendMessageAsync(string ticketId, string message, CancellationToken ct = default)
        {
            try
            {
                var request = new AddMessageRequest { Message = message };
                // Returns null when the server rejects the message or the reply cannot be parsed
                // as a message.
                return await _client.PostAsync<AddMessageRequest, TicketMessageDto>(ApiRoutes.SupportTicketMessages(ticketId), request, ct);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to send ticket message: " + ex.Message, ex, "SupportService");
                return null;
            }
        }
    }
}
