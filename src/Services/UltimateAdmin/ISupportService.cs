using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Contract for support tickets held by the backend service; every call is asynchronous and can be
/// cancelled through the token.
/// </summary>
public interface ISupportService
{
    /// <summary>
    /// Gets the list of support tickets for the current installation/user, or null when it could
    /// not be loaded.
    /// </summary>
    Task<List<TicketDto>?> GetTicketsAsync(CancellationToken ct = default);

    /// <summary>
    /// Submits a new support ticket to the Ultimate Admin backend.
    /// </summary>
    Task<TicketDto?> CreateTicketAsync(string subject, string message, string category = "General", string priority = "medium", CancellationToken ct = default);

    /// <summary>
    /// Sends a reply message in an existing ticket.
    /// </summary>
    Task<TicketMessageDto?> SendMessageAsync(string ticketId, string message, CancellationToken ct = default);
}
