using System;
using System.Threading;
using System.Threading.Tasks;
using SpeedMonitor.Services.UltimateAdmin.Models;

namespace SpeedMonitor.Services.UltimateAdmin;

/// <summary>
/// Backend notifications: polling, interaction reports and the notification's action link.
/// </summary>
public interface INotificationService
{
    /// <summary>Raised once per notification send time.</summary>
    event Action<NotificationDto>? NotificationReceived;

    /// <summary>
    /// Raised by ExecuteAction with an in-app link (app://support, app://update, app://settings or
    /// app://dashboard) for the program to open that page or run the update.
    /// </summary>
    event Action<string>? AppActionRequested;

    Task CheckNotificationsAsync(CancellationToken ct = default);

    /// <summary>Reports "delivered", "clicked" or "dismissed"; failures are ignored.</summary>
    Task InteractAsync(string notificationId, string eventType);

    /// <summary>Runs a notification's action link; false when it is refused or fails.</summary>
    bool ExecuteAction(string actionUrl);

    void StartPolling();
}
