using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Sends a sales or contact inquiry; null when it could not be submitted.
/// </summary>
public interface IInquiryService
{
    Task<InquiryDto?> SubmitInquiryAsync(CreateInquiryRequest request, CancellationToken ct = default);
}
