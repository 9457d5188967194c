using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// User sign-in through the backend's browser (OAuth) flow, the session check at startup and the
/// mobile-number step.
/// </summary>
public interface IAuthService
{
    bool IsAuthenticated { get; }
    UserDto? CurrentUser { get; }

    /// <summary>True after a sign-in when the backend still needs the user's mobile number.</summary>
    bool NeedsPhone { get; }

    /// <summary>Raised with the new signed-in state; may be raised off the UI thread.</summary>
    event Action<bool>? AuthStateChanged;

    /// <summary>False on timeout, failure or cancellation; never throws.</summary>
    Task<bool> LoginWithOAuthAsync(string provider, CancellationToken ct = default);

    /// <summary>Validates the restored token and fills CurrentUser, or clears the token.</summary>
    Task CheckCurrentSessionAsync(CancellationToken ct = default);

    /// <summary>Never null; empty when the list could not be loaded.</summary>
    Task<List<CountryDto>> GetActiveCountriesAsync(CancellationToken ct = default);

    Task<bool> UpdatePhoneAsync(string phoneDigits, string phoneCode, string countryIso, CancellationToken ct = default);
}
