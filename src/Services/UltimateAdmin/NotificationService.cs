/*
 * Polls the server for notifications on a timer and raises each one to subscribers at most once
 * per send time. It also carries out the action URLs attached to notifications. The seen
 * dictionary maps a notification id to the latest send time already raised. It is loaded from
 * SecureStorage in the constructor, then updated and saved under a lock during each poll, so a
 * restart does not replay old notifications. A notification re-sent with a later time is raised
 * again. Each raised notification is reported to the server as delivered without waiting for the
 * reply. ExecuteAction routes listed in-app links to AppActionRequested and passes certain URL
 * schemes to the shell.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Concurrent;
using SpeedMonitor.Constants;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services.UltimateAdmin
{
    public class NotificationService : INotificationService, IDisposable
    {
        private readonly IUltimateAdminClient _client;
        private readonly ILogService? _log;
        private Timer? _pollTimer;
        public event Action<NotificationDto>? NotificationReceived;
        /// <summary>
        /// Raised with the trimmed URL when ExecuteAction matches one of the listed in-app actions.
        /// </summary>
        public event Action<string>? AppActionRequested;

        /// <summary>
        /// Keys compare case-insensitively, so ids that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _seenNotificationDates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only these exact strings, after trimming and ignoring case, become in-app actions;
        /// anything else falls through to the scheme checks in ExecuteAction.
        /// </summary>
        private static readonly HashSet<string> AllowedAppActions = new(StringComparer.OrdinalIgnoreCase)
        {
            "app://support",
            "app://update",
            "app://settings",
            "app://dashboard"
        };

        public NotificationService(IUltimateAdminClient client, ILogService? log = null)
        {
            _client = client;
            _log = log;

            // Load seen notification IDs from secure storage to prevent duplicate toasts across app restarts
            var dictJson = SecureStorage.GetString("SeenNotificationsWithTimestamps");
            // Missing, undecryptable or malformed data leaves the dictionary empty, so every
            // notification in the first poll is treated as new.
            if (!string.IsNullOrEmpty(dictJson))
            {
                try
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(dictJson);
                    if (dict != null)
                    {
                        foreach (var kvp in dict)
                        {
                            _seenNotificationDates[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch { }
            }
        }

        public async Task CheckNotificationsAsync(CancellationToken ct = default)
        {
            try
            {
                _log?.Info("[NotificationService] Polling notifications from Ultimate Admin...", "NotificationService");
                var notifications = await _client.GetAsync<List<NotificationDto>>("notifications", ct);
                if (notifications == null || notifications.Count == 0)
                {
                    _log?.Info("[NotificationService] No pending notifications received from server.", "NotificationService");
                    return;
                }

                _log?.Info($"[NotificationService] Retrieved {notifications.Count} notification(s) from server.", "NotificationService");

                foreach (var notif in notifications)
                {
                    // Falls back to the creation time when no send time is given. For example, an
                    // id last seen at 10:00 and now sent at 10:05 passes the check below and is
                    // raised again, while one still at 10:00 is skipped.
                    var lastSent = notif.SentAt ?? notif.CreatedAt;

                    // Overlapping polls check and record under one lock, so each send time is
                    // raised once.
                    lock (_seenNotificationDates)
                    {
                        if (_seenNotificationDates.TryGetValue(notif.Id, out var lastSeenDate) && lastSent <= lastSeenDate)
                        {
                            _log?.Info($"[NotificationService] Notification '{notif.Title}' ({notif.Id}) already processed at {lastSeenDate:yyyy-MM-dd HH:mm:ss}. Skipping.", "NotificationService");
                            continue;
                        }

                        // Update or register the notification with latest timestamp
                        _seenNotificationDates[notif.Id] = lastSent;
                        // Saving inside the lock keeps serialization from reading the dictionary
                        // while another poll changes it; the whole dictionary is rewritten for
                        // each newly raised notification.
                        SaveSeenNotifications();
                    }

                    _log?.Info($"[NotificationService] Broadcasting notification to UI/OS: '{notif.Title}' (ID: {notif.Id}, Sent: {lastSent:yyyy-MM-dd HH:mm:ss})", "NotificationService");
                    // The delivered report is started and not awaited; InteractAsync catches its
                    // own errors, so the discarded task does not fault.
                    _ = InteractAsync(notif.Id, "delivered");
                    // Handlers run outside the lock on whichever thread runs the poll. An
                    // exception from a handler ends this loop and is logged. The current id is
                    // already recorded, so it is not raised again. Later items in the batch were
                    // not recorded, so they come back on the next poll.
                    NotificationReceived?.Invoke(notif);
                }
            }
            catch (Exception ex)
            {
                _log?.Error("Notification check error: " + ex.Message, ex, "NotificationService");
            }
        }

        public async Task InteractAsync(string notificationId, string eventType)
        {
            try
            {
                // A default token is used, so the caller cannot cancel this post, and the success
                // flag it returns is ignored.
                await _client.PostAsync(ApiRoutes.InteractNotification(notificationId), new { eventType, installationId = _client.InstallationId }, ct: default);
            }
            catch { }
        }

        public bool ExecuteAction(string actionUrl)
        {
            if (string.IsNullOrWhiteSpace(actionUrl)) return false;

            var url = actionUrl.Trim();

            if (AllowedAppActions.Contains(url))
            {
                _log?.Info($"Executing internal app action: {url}", "NotificationService");
                AppActionRequested?.Invoke(url);
                return true;
            }

            // Web, store and mail links are matched by a prefix test on the trimmed string and
            // opened by the shell's registered handler.
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("ms-windows-store:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    };
                    // UseShellExecute makes the shell open the URL with its associated handler
                    // instead of treating it as a program path.
                    Process.Start(psi);
                    _log?.Info($"Successfully launched external notification action: {url}", "NotificationService");
                    return true;
                }
                catch (Exception ex)
                {
                    _log?.Error($"Failed to open notification URL: {url}", ex, "NotificationService");
                    return false;
                }
            }

            // Anything not matched above, including other schemes and plain paths, is refused and
            // logged as a warning.
            _log?.Warn($"Blocked unverified notification action: {url}", "NotificationService");
            return false;
        }

        public void StartPolling()
        {
            StopPolling();
            // Polls after 2 seconds and then every 30 seconds; ticks can overlap if a poll takes
            // longer than the interval, so the seen dictionary is locked.
            _pollTimer = new Timer(async _ => await CheckNotificationsAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
            _log?.Info("Notification polling scheduled (30s interval, 2s initial).", "NotificationService");
        }

        public void StopPolling()
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        public void ClearSeenCache()
        {
            // The lock keeps the clear from landing inside a poll's check-and-record step. After
            // this, every current notification is raised again on the next poll.
            lock (_seenNotificationDates) _seenNotificationDates.Clear();
            SecureStorage.Remove("SeenNotifications");
            SecureStorage.Remove("SeenNotificationsWithTimestamps");
            _log?.Info("Notification seen cache cleared.", "NotificationService");
        }

        private void SaveSeenNotifications()
        {
            try
            {
                // Called while the poll loop holds the lock; a failed save is ignored, leaving
                // only the in-memory record up to date.
                var json = JsonSerializer.Serialize(_seenNotificationDates);
                SecureStorage.SaveString("SeenNotificationsWithTimestamps", json);
            }
            catch { }
        }

        public void Dispose()
        {
            StopPolling();
        }
    }
}
