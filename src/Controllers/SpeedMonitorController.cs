/*
 * Coordinates the app's windows, tray icon and background services around a shared settings
 * object. The constructor receives the network, app usage, history and log services and builds the
 * settings controller, tray controller, compact widget and performance engine itself, while the
 * dashboard is built on first use by GetOrCreateMainWindow. Initialize subscribes the handlers,
 * restores the widget from saved settings, starts monitoring, and then picks the setup wizard, a
 * silent tray start or the dashboard; adapter scanning and the admin, sync and notification
 * services start on background tasks. Each speed sample goes from the network service's
 * SpeedUpdated event into OnSpeedUpdated, which feeds app usage and the shared widget data on a
 * background task and updates visible windows and the tray on the UI dispatcher. Until setup is
 * complete, the open and navigate requests send the user to the wizard instead of the dashboard.
 * Dispose flushes session usage to history and tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Views;

namespace SpeedMonitor.Controllers
{
    /// <summary>
    /// Master coordinator: owns the NetworkMonitorService, MainWindow, and TrayIconController.
    /// Handles speed events, settings persistence, and cross-component wiring.
    /// </summary>
    public class SpeedMonitorController : IDisposable
    {
        private readonly INetworkMonitorService _networkService;
        private readonly IAppUsageService _appUsageService;
        private readonly IHistoryRepository _historyRepo;
        private readonly ILogService _log;
        /// <summary>
        /// Owns the persisted settings; many handlers below change its Settings object in place and
        /// then call SaveSettings with that same object.
        /// </summary>
        private readonly SettingsController _settingsController;
        private readonly TrayIconController _trayController;
        /// <summary>
        /// A single widget instance lives as long as the controller; handlers only hide and show
        /// it, and Dispose is what closes it.
        /// </summary>
        private readonly CompactCircleWidget _compactWidget;
        private readonly SystemPerformanceEngine _perfEngine;
        /// <summary>
        /// Null until GetOrCreateMainWindow runs; from then on every caller reuses the same
        /// instance, because closing the dashboard only hides it.
        /// </summary>
        private MainWindow? _mainWindow;
        /// <summary>
        /// Non-null while a wizard is open. The open and restore methods bring it forward instead
        /// of showing the dashboard, and the Completed and Closed handlers clear it.
        /// </summary>
        private StartupWindow? _activeStartupWizard;
        /// <summary>
        /// Starts empty, so a dashboard built before the background scan in Initialize finishes is
        /// loaded with no adapters; that scan and RefreshAdapters later replace the list.
        /// </summary>
        private List<NetworkAdapterModel> _cachedAdapters = new();
        /// <summary>
        /// Latest pushed notification; RestoreMainWindow and a tray balloon click show it again
        /// inside the dashboard.
        /// </summary>
        private NotificationDto? _activeNotification;
        /// <summary>
        /// Stays null until the background init in Initialize resolves the service, so every ?.
        /// call on it before then does nothing.
        /// </summary>
        private INotificationService? _notificationService;
        /// <summary>
        /// Makes a second Dispose call, such as one after ExitApplication, return at once.
        /// </summary>
        private bool _disposed;

        public SpeedMonitorController(
            INetworkMonitorService networkService,
            IAppUsageService appUsageService,
            IHistoryRepository historyRepo,
            ILogService log)
        {
            _networkService = networkService;
            _appUsageService = appUsageService;
            _historyRepo = historyRepo;
            _log = log;
            _settingsController = new SettingsController();
            _trayController = new TrayIconController(log);
            _compactWidget = new CompactCircleWidget();
            // The engine's MetricsUpdated handler is attached in Initialize, and Start is also
            // called there.
            _perfEngine = new SystemPerformanceEngine(refreshMs: 1000);
        }

        /// <summary>Gets the lazily-created MainWindow.</summary>
        public MainWindow GetOrCreateMainWindow()
        {
            // Built once; the event wiring below runs only the first time, so handlers are never
            // attached twice to the same window.
            if (_mainWindow != null) return _mainWindow;

            _mainWindow = new MainWindow(_appUsageService, _historyRepo, _log, _perfEngine);

            // Restarting the session also moves _sessionStartUtc, which Dispose uses as
            // PeriodStart for the usage it flushes.
            _mainWindow.RequestResetSession += () =>
            {
                _sessionStartUtc = DateTime.UtcNow;
                _networkService.ResetSession();
                _appUsageService.ResetSession();
            };
            _mainWindow.RequestRefreshAdapters += RefreshAdapters;
            // Closing the dashboard only hides it, so the tray follows its visibility.
            _mainWindow.IsVisibleChanged += (s, e) => _trayController.SetDashboardVisibleState(_mainWindow.IsVisible);
            _mainWindow.RequestMinimizeToCompactCircle += ShowCompactCircle;
            _mainWindow.RequestSaveSettings += OnSettingsSaved;
            _mainWindow.PreviewOpacityChanged += OnPreviewOpacityChanged;
            // Moves are saved only while the window is Normal and visible, so coordinates from a
            // minimized, maximized or hidden window never overwrite the stored position.
            _mainWindow.LocationChanged += (s, e) =>
            {
                if (_mainWindow.WindowState == WindowState.Normal && _mainWindow.IsVisible)
                {
                    _settingsController.SavePosition(_mainWindow.Left, _mainWindow.Top);
                }
            };
            // The widget switches first, then the choice is written into the shared Settings
            // object and saved at once.
            _mainWindow.RequestChangeWidgetVariant += (idx) =>
            {
                _compactWidget.SelectWidgetVariant(idx);
                var s = _settingsController.Settings;
                s.SelectedWidgetIndex = idx;
                _settingsController.SaveSettings(s);
            };
            _mainWindow.RequestToggleDesktopWidget += (show) =>
            {
                if (show)
                {
                    _compactWidget.Show();
                    _compactWidget.Activate();
                    _trayController.SetFloatingWidgetVisibleState(true);
                }
                else
                {
                    _compactWidget.Hide();
                    _trayController.SetFloatingWidgetVisibleState(false);
                }
            };
            // Assigned rather than subscribed: the dashboard calls this delegate to ask whether
            // the widget is showing, and a later assignment would replace it.
            _mainWindow.RequestIsDesktopWidgetVisible = () => _compactWidget.IsVisible;
            _mainWindow.RequestDockWidgetToTaskbar += () =>
            {
                // DockToTaskbar runs on a hidden widget too, so it is shown first.
                if (!_compactWidget.IsVisible) _compactWidget.Show();
                _compactWidget.DockToTaskbar(CompactCircleWidget.TaskbarDockAlignment.AutoFit);
            };
            _mainWindow.RequestOpenStartupWizard += () => OpenStartupWizard();

            // Uses whatever adapters are cached now, possibly none yet; the background scan
            // reloads the window when it finishes.
            _mainWindow.LoadSettings(_settingsController.Settings, _cachedAdapters);

            // The position depends on the window's size, so it is worked out only after settings
            // have been loaded into the window.
            var (calcLeft, calcTop) = _settingsController.CalculateInitialPosition(_mainWindow.Width, _mainWindow.Height);
            _mainWindow.Left = calcLeft;
            _mainWindow.Top = calcTop;

            return _mainWindow;
        }

        /// <summary>
        /// forceSetup can also be turned on from inside the method by the ForceSetupWizard registry
        /// flag.
        /// </summary>
        public void Initialize(bool forceSetup = false, bool startMinimized = false)
        {
            // This same reference is used again by the background adapter callback at the end of
            // the method.
            AppSettingsModel settings = _settingsController.Settings;

            // 1. Apply startup registry
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Writing the startup registry runs off the UI thread, and any failure is
                    // dropped without logging.
                    _settingsController.ApplyStartupRegistry();
                }
                catch
                {
                    // Ignore registry errors
                }
            });

            // 2. Wire up network service
            _networkService.Configure(settings.SelectedAdapterId, settings.RefreshIntervalMs, settings.SpeedDisplayUnit);
            // Subscribed before _networkService.Start below, so the first sample already reaches
            // OnSpeedUpdated.
            _networkService.SpeedUpdated += OnSpeedUpdated;

            // Wire up compact widget events
            _compactWidget.RequestRestoreMainWindow += RestoreMainWindow;
            _compactWidget.RequestOpenMainWindowKeepWidget += OpenMainWindowKeepWidget;
            _compactWidget.RequestPerformance += OpenPerformanceFromCircle;
            // Until setup is complete, widget requests for the library or preferences open the
            // wizard instead of the dashboard.
            _compactWidget.RequestWidgetLibrary += () =>
            {
                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }
                OpenMainWindowKeepWidget();
                _mainWindow?.NavigateToWidgetLibrary();
            };
            _compactWidget.RequestPreferences += () =>
            {
                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }
                OpenMainWindowKeepWidget();
                _mainWindow?.NavigateToSettings(selectWidgetTab: true);
            };
            _compactWidget.RequestExit += ExitApplication;
            _compactWidget.RequestToggleAlwaysOnTop += OnToggleAlwaysOnTop;
            // Each position the widget reports is saved straight away, with no batching.
            _compactWidget.PositionChanged += (l, t) =>
            {
                _settingsController.SaveCirclePosition(l, t);
            };
            _compactWidget.WidgetVariantChanged += (idx) =>
            {
                var s = _settingsController.Settings;
                s.SelectedWidgetIndex = idx;
                _settingsController.SaveSettings(s);
            };

            // 3. Wire up tray events
            _trayController.RequestOpenMainWindow += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(RestoreMainWindow);
            // Like the handler above it, each tray request is queued on the WPF dispatcher with
            // InvokeAsync, so window code runs on the UI thread whatever thread raises the tray
            // event.
            _trayController.RequestToggleCircleWidget += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(ToggleCircleWidget);
            _trayController.RequestSpeedTest += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(OpenSpeedTestFromTray);
            _trayController.RequestPerformance += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(OpenPerformanceFromCircle);
            _trayController.RequestOpenWidgetStyles += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(OpenWidgetStylesFromTray);
            _trayController.RequestHelpSupport += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RestoreMainWindow();
                    _mainWindow?.NavigateToSupport();
                });
            _trayController.RequestContactUs += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    RestoreMainWindow();
                    _mainWindow?.NavigateToContactUs();
                });
            // Applies the theme, stores the tag in settings and saves, then moves the tray's check
            // mark to the chosen theme.
            _trayController.RequestChangeTheme += (themeTag) =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Helpers.ThemeManager.ApplyTheme(themeTag);
                    var s = _settingsController.Settings;
                    s.Theme = themeTag;
                    _settingsController.SaveSettings(s);
                    _trayController.UpdateThemeCheckedState(themeTag);
                });
            _trayController.RequestExit += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(ExitApplication);
            _trayController.RequestBalloonClicked += () =>
                System.Windows.Application.Current.Dispatcher.InvokeAsync(OnTrayBalloonClicked);

            // 4b. Initialize tray theme styling
            Helpers.ThemeManager.ThemeChanged += (isDark) =>
            {
                // Keeps the tray menu in step with later theme changes; the two calls just below
                // apply the current theme once, because this handler fires only on a change.
                _trayController.ApplyThemeColors(isDark);
                _trayController.UpdateThemeCheckedState(Helpers.ThemeManager.CurrentThemeSetting);
            };
            _trayController.ApplyThemeColors(Helpers.ThemeManager.IsDarkTheme);
            _trayController.UpdateThemeCheckedState(Helpers.ThemeManager.CurrentThemeSetting);

            // 5. Restore compact widget position and state (apply persisted custom style)
            _compactWidget.SetWidgetVariant(settings.SelectedWidgetIndex);
            _compactWidget.SetLockPosition(settings.LockPosition);
            _compactWidget.SetAlwaysOnTop(settings.AlwaysOnTop);
            _compactWidget.SetWidgetOpacity(settings.WindowOpacity);
            // Copies the unit and the CPU, RAM, today-usage and latency toggles into the shared
            // widget data before the widget starts showing values.
            ApplyWidgetVisibilitySettings(settings);

            // Perf samples are written into the same singleton data object that OnSpeedUpdated
            // fills with speed, so widgets read CPU, RAM and throughput from one place.
            _perfEngine.MetricsUpdated += (sysMetrics) =>
            {
                var networkData = Widgets.Services.NetworkMonitorService.Instance.Data;
                networkData.CpuUsage = sysMetrics.CpuUsagePercent;
                networkData.RamUsage = sysMetrics.MemoryUsagePercent;
            };
            _perfEngine.Start();

            // The widget position comes from settings and the widget's own size, after its variant
            // has been applied.
            var (calcLeft, calcTop) = _settingsController.CalculateInitialCirclePosition(_compactWidget.Width, _compactWidget.Height);
            _compactWidget.Left = calcLeft;
            _compactWidget.Top = calcTop;

            // 6. Start monitoring
            _networkService.Start();
            _log.Info("Network monitoring engine started.", "SpeedMonitorController");

            // Runs after monitoring starts; Hidden mode hides the widget that OpenStartupWizard
            // may show again a few lines later.
            ApplyWidgetDisplayMode(settings.WidgetDisplayMode, settings.AlwaysOnTop);

            // A second source can report setup as done even when settings say otherwise; the flag
            // is then set and saved, so the wizard is skipped.
            if (!settings.HasCompletedInitialSetup && AppSettingsModel.IsSetupAlreadyCompleted())
            {
                settings.HasCompletedInitialSetup = true;
                _settingsController.SaveSettings(settings);
            }

            // Check for a pending forced setup wizard flag
            bool pendingForceSetup = Helpers.RegistryManager.GetInt("ForceSetupWizard", 0) == 1;
            // The registry flag works only once: it is reset to 0 right away, so the next launch
            // does not force the wizard again.
            if (pendingForceSetup)
            {
                forceSetup = true;
                Helpers.RegistryManager.Set("ForceSetupWizard", 0);
            }

            // 7. Show appearance setup on first run or if forced (command line or registry flag)
            if (!settings.HasCompletedInitialSetup || forceSetup)
            {
                // The wizard takes the place of the dashboard, so the tray is marked as having no
                // dashboard showing.
                OpenStartupWizard();
                _trayController.SetDashboardVisibleState(false);
            }
            else if (startMinimized)
            {
                // A silent start (start with Windows) leaves only the tray and the widget.
                _trayController.SetDashboardVisibleState(false);
            }
            else
            {
                // Bring dashboard to front
                Helpers.WindowHelper.BringToForeground(GetOrCreateMainWindow());
                _trayController.SetDashboardVisibleState(true);
            }

            // 8. Background enumeration of adapters and cached data load to avoid blocking the main UI thread
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Enumerating adapters can be slow, so it runs on the thread pool; the result
                    // is applied on the dispatcher at Background priority, after more urgent UI
                    // work.
                    var adapters = _networkService.GetAllAdapters();
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The cache is updated even when no dashboard exists yet, so
                        // GetOrCreateMainWindow later starts with the scanned list.
                        _cachedAdapters = adapters;
                        if (_mainWindow != null)
                        {
                            _mainWindow.SetAdapters(adapters);
                            _mainWindow.LoadSettings(settings, adapters);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    // Scan failures are logged only at Debug level, and the cache keeps its
                    // previous contents.
                    _log.Debug("Background adapter scan error: " + ex.Message, "SpeedMonitorController");
                }
            });

            // 10. Initialize Ultimate Admin Dashboard Services in background
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // GetService returns null for a service that is not registered, and each step
                    // below is then skipped on its own.
                    var installService = App.Services.GetService<IInstallationService>();
                    var syncService = App.Services.GetService<IDataSyncService>();
                    var notifService = App.Services.GetService<INotificationService>();
                    var authService = App.Services.GetService<IAuthService>();

                    // The steps are awaited in order: session check, registration and heartbeat,
                    // periodic and immediate sync, then notification polling. An exception in any
                    // step skips the rest and is logged at Debug.
                    if (authService != null)
                        await authService.CheckCurrentSessionAsync();

                    if (installService != null)
                    {
                        await installService.RegisterAsync();
                        installService.StartHeartbeatTimer();
                    }

                    if (syncService != null)
                    {
                        syncService.StartPeriodicSync();
                        await syncService.SyncAsync();
                    }

                    if (notifService != null)
                    {
                        // Stored before polling starts, so the toast and balloon handlers can
                        // report interactions through it.
                        _notificationService = notifService;
                        notifService.NotificationReceived += OnNotificationReceived;
                        // Action requests are moved to the UI thread here; NotificationReceived is
                        // not, because OnNotificationReceived does its own dispatching.
                        notifService.AppActionRequested += (url) =>
                            System.Windows.Application.Current.Dispatcher.InvokeAsync(() => OnAppActionRequested(url));
                        notifService.StartPolling();
                    }

                    _log.Info("Ultimate Admin services background initialization complete.", "SpeedMonitorController");
                }
                catch (Exception ex)
                {
                    _log.Debug($"Ultimate Admin background init deferred: {ex.Message}", "SpeedMonitorController");
                }
            });
        }

        /// <summary>
        /// Set when the controller is created and reset by the dashboard's RequestResetSession;
        /// Dispose uses it as the start of the flushed usage period.
        /// </summary>
        private DateTime _sessionStartUtc = DateTime.UtcNow;

        // ─── Speed Event Handler ──────────────────────────────────────────────────

        private void OnSpeedUpdated(SpeedMetricsModel metrics)
        {
            // Offload CPU-bound and disk-bound app usage attribution to a background task
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Runs off the UI thread. Attributing traffic to apps and writing the shared
                    // widget data do not wait for the window updates queued below, and failures
                    // are logged only at Debug.
                    _appUsageService.IngestTrafficSample(
                        metrics.DownloadBytesDelta,
                        metrics.UploadBytesDelta,
                        metrics.ElapsedSeconds,
                        metrics.DownloadBytesPerSec,
                        metrics.UploadBytesPerSec);
                        
                    var networkData = SpeedMonitor.Widgets.Services.NetworkMonitorService.Instance.Data;
                    networkData.SpeedUnit = metrics.SpeedDisplayUnit;
                    networkData.DownloadSpeed = metrics.DownloadBytesPerSec;
                    networkData.UploadSpeed = metrics.UploadBytesPerSec;
                    networkData.IsOnline = metrics.IsConnected;
                }
                catch (Exception ex)
                {
                    _log.Debug("Background app usage ingestion error: " + ex.Message, "SpeedMonitorController");
                }
            });

            // UI thread dispatched updates
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Hidden windows are skipped to save work, while the tray tooltip and icon are
                    // always updated so they stay current while only the tray is showing.
                    if (_mainWindow != null && _mainWindow.IsVisible)
                        _mainWindow.UpdateMetrics(metrics);
                    if (_compactWidget.IsVisible)
                        _compactWidget.UpdateMetrics(metrics);
                    _trayController.UpdateTooltip(metrics);
                    _trayController.UpdateDynamicSpeedIcon(metrics);
                }
                catch (Exception ex)
                {
                    _log.Error("Error in OnSpeedUpdated dispatch.", ex, "SpeedMonitorController");
                }
            });
        }

        private void RefreshAdapters()
        {
            // Runs synchronously on the caller's thread, unlike the background scan in Initialize,
            // then pushes the new list and a settings reload into the dashboard.
            _cachedAdapters = _networkService.GetAllAdapters();
            if (_mainWindow != null)
            {
                _mainWindow.SetAdapters(_cachedAdapters);
                _mainWindow.LoadSettings(_settingsController.Settings, _cachedAdapters);
            }
        }

        // ─── Window Lifecycle ─────────────────────────────────────────────────────

        /// <summary>Shows the compact widget and hides the main window.</summary>
        public void ShowCompactCircle()
        {
            try
            {
                // Hides the dashboard without closing it, so later restores reuse the same window.
                if (_mainWindow != null)
                {
                    _mainWindow.Hide();
                }

                // The position is worked out again from saved settings each time, so the widget
                // reopens where it was last saved.
                var (calcLeft, calcTop) = _settingsController.CalculateInitialCirclePosition(_compactWidget.Width, _compactWidget.Height);
                _compactWidget.Left = calcLeft;
                _compactWidget.Top = calcTop;
                _compactWidget.Show();
                _compactWidget.Activate();
                _trayController.SetDashboardVisibleState(false);
                _trayController.SetFloatingWidgetVisibleState(true);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to show compact circle widget.", ex, "SpeedMonitorController");
            }
        }

        /// <summary>Opens Dashboard without hiding the compact widget.</summary>
        public void OpenMainWindowKeepWidget()
        {
            try
            {
                // An open wizard takes priority: it is restored and focused, and the dashboard
                // stays closed.
                if (_activeStartupWizard != null && _activeStartupWizard.IsVisible)
                {
                    if (_activeStartupWizard.WindowState == WindowState.Minimized)
                        _activeStartupWizard.WindowState = WindowState.Normal;
                    _activeStartupWizard.Activate();
                    _activeStartupWizard.Focus();
                    return;
                }

                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }

                var win = GetOrCreateMainWindow();
                win.Show();
                if (win.WindowState == WindowState.Minimized)
                    win.WindowState = WindowState.Normal;
                win.Activate();
                _trayController.SetDashboardVisibleState(true);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to open main window (keep widget).", ex, "SpeedMonitorController");
            }
        }

        /// <summary>Restores and brings the main window to foreground.</summary>
        public void RestoreMainWindow()
        {
            try
            {
                if (_activeStartupWizard != null && _activeStartupWizard.IsVisible)
                {
                    if (_activeStartupWizard.WindowState == WindowState.Minimized)
                        _activeStartupWizard.WindowState = WindowState.Normal;
                    _activeStartupWizard.Activate();
                    // Turning Topmost on and off again lifts the wizard above other windows
                    // without leaving it pinned on top.
                    _activeStartupWizard.Topmost = true;
                    _activeStartupWizard.Topmost = false;
                    _activeStartupWizard.Focus();
                    return;
                }

                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }

                var win = GetOrCreateMainWindow();
                Helpers.WindowHelper.BringToForeground(win);
                _trayController.SetDashboardVisibleState(true);

                // The last notification is shown again every time the dashboard is restored, not
                // only the first time.
                if (_activeNotification != null)
                {
                    win.DisplayNotification(_activeNotification);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to restore main window.", ex, "SpeedMonitorController");
            }
        }

        // ─── Notifications & Tray Exits ───────────────────────────────────────────

        private void OnNotificationReceived(NotificationDto notif)
        {
            // Recorded at once on the thread that raised the event, before the banner download, so
            // a restore during the download can already show it.
            _activeNotification = notif;
            _log.Info($"[Push Notification] New broadcast arrived: '{notif.Title}' (ID: {notif.Id})", "SpeedMonitorController");

            // Cache banner image and trigger WinRT toast on background thread
            System.Threading.Tasks.Task.Run(async () =>
            {
                // The path can be null, and the toast, popup and dashboard code below each handle
                // a missing banner.
                string? localBannerPath = await Helpers.BannerCacheHelper.GetLocalBannerPathAsync(notif.BannerUrl);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Show legacy tray balloon notification first (universal fallback)
                    _trayController.ShowNotification(notif.Title, notif.Message, 8000, System.Windows.Forms.ToolTipIcon.Info);

                    // Post a rich native WinRT toast with label, body text, and banner image
                    TryShowWinRtToast(notif, localBannerPath);

                    // If main window is visible, display the notification inside the Dashboard
                    if (_mainWindow != null && _mainWindow.IsVisible)
                    {
                        _mainWindow.DisplayNotification(notif, localBannerPath);
                    }
                    else
                    {
                        // If backgrounded, show a floating desktop popup notification
                        ShowDesktopToastPopup(notif, localBannerPath);
                    }
                });
            });
        }

        /// <summary>
        /// Answers the app:// links of notification actions: app://update runs the update check,
        /// download and install; the others open their page.
        /// </summary>
        private void OnAppActionRequested(string url)
        {
            // An update request runs without restoring the dashboard. The returned task is
            // discarded, so the UI thread does not wait on the download.
            if (url == "app://update")
            {
                _ = RunUpdateAsync();
                return;
            }

            // Any other link restores the dashboard first; a link that matches none of the three
            // pages leaves it on its current page.
            RestoreMainWindow();
            if (url == "app://support") _mainWindow?.NavigateToSupport();
            else if (url == "app://settings") _mainWindow?.NavigateToSettings();
            else if (url == "app://dashboard") _mainWindow?.NavigateToDashboard();
        }

        private async System.Threading.Tasks.Task RunUpdateAsync()
        {
            // With no update service registered, the request ends silently.
            var updateService = App.Services.GetService<IUpdateService>();
            if (updateService == null) return;

            var info = await updateService.CheckForUpdateAsync();
            // A null result and a result with no update available both end in the same log line.
            if (info != null && info.UpdateAvailable)
                await updateService.DownloadAndInstallUpdateAsync(info);
            else
                _log.Info("Update requested, but no newer version is available.", "SpeedMonitorController");
        }

        /// <summary>
        /// At most one popup is kept; showing a new one closes the previous one first.
        /// </summary>
        private ToastAlertWindow? _activeToastWindow;

        private void ShowDesktopToastPopup(NotificationDto notif, string? localBannerPath = null)
        {
            try
            {
                _activeToastWindow?.Close();
                // The first callback handles a click: restore the dashboard, show the
                // notification, report "clicked" and run its action link if it has one. The second
                // only reports "dismissed".
                _activeToastWindow = new ToastAlertWindow(notif, n =>
                {
                    RestoreMainWindow();
                    if (_mainWindow != null)
                    {
                        _mainWindow.DisplayNotification(n, localBannerPath);
                        _notificationService?.InteractAsync(n.Id, "clicked");
                        if (!string.IsNullOrWhiteSpace(n.ActionUrl))
                        {
                            _notificationService?.ExecuteAction(n.ActionUrl);
                        }
                    }
                }, n =>
                {
                    _notificationService?.InteractAsync(n.Id, "dismissed");
                }, localBannerPath);
                _activeToastWindow.Show();
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to display desktop toast window: " + ex.Message, "SpeedMonitorController");
            }
        }

        /// <summary>
        /// Shows the stored notification and runs its action only after the dashboard is restored;
        /// with no notification stored, only the restore happens.
        /// </summary>
        private void OnTrayBalloonClicked()
        {
            RestoreMainWindow();
            if (_activeNotification != null && _mainWindow != null)
            {
                _mainWindow.DisplayNotification(_activeNotification);
                _notificationService?.InteractAsync(_activeNotification.Id, "clicked");
                if (!string.IsNullOrWhiteSpace(_activeNotification.ActionUrl))
                {
                    _notificationService?.ExecuteAction(_activeNotification.ActionUrl);
                }
            }
        }

        private void TryShowWinRtToast(NotificationDto notif, string? localBannerPath = null)
        {
            try
            {
                // Title and message are XML-escaped because they are put straight into the toast
                // markup; a null title falls back to a fixed app name.
                string escapedTitle = System.Security.SecurityElement.Escape(notif.Title ?? "Internet Speed Monitor");
                string escapedMessage = System.Security.SecurityElement.Escape(notif.Message ?? string.Empty);

                string imageTag = string.Empty;
                if (!string.IsNullOrWhiteSpace(localBannerPath) && System.IO.File.Exists(localBannerPath))
                {
                    var uri = new Uri(System.IO.Path.GetFullPath(localBannerPath));
                    string localUri = uri.AbsoluteUri;
                    imageTag = $"<image placement=\"hero\" src=\"{System.Security.SecurityElement.Escape(localUri)}\" />";
                }

                string actionsXml;
                if (!string.IsNullOrEmpty(notif.ActionUrl))
                {
                    string actionLabel = notif.ActionUrl.Contains("update", StringComparison.OrdinalIgnoreCase) ? "Update Now" :
                                         notif.ActionUrl.Contains("support", StringComparison.OrdinalIgnoreCase) ? "Open Support" :
                                         "View Details";
                    actionsXml = $@"<actions>
                        <action content=""{actionLabel}"" arguments=""action=view"" activationType=""foreground""/>
                        <action content=""Dismiss"" arguments=""action=dismiss"" activationType=""background""/>
                    </actions>";
                }
                else
                {
                    actionsXml = @"<actions>
                        <action content=""Open App"" arguments=""action=view"" activationType=""foreground""/>
                        <action content=""Dismiss"" arguments=""action=dismiss"" activationType=""background""/>
                    </actions>";
                }

                // Both action sets share the view and dismiss arguments, which the Activated
                // handler below uses to tell the buttons apart.
                string toastXmlString = $@"<toast scenario=""reminder"">
                    <visual>
                        <binding template=""ToastGeneric"">
                            <text>{escapedTitle}</text>
                            <text>{escapedMessage}</text>
                            {imageTag}
                        </binding>
                    </visual>
                    {actionsXml}
                </toast>";

                var doc = new Windows.Data.Xml.Dom.XmlDocument();
                doc.LoadXml(toastXmlString);

                var toast = new Windows.UI.Notifications.ToastNotification(doc);
                // The Activated event can arrive off the UI thread, so any work beyond reporting a
                // dismissal is queued on the dispatcher.
                toast.Activated += (s, args) =>
                {
                    // The Dismiss button activates the toast too; its arguments tell it apart.
                    if (args is Windows.UI.Notifications.ToastActivatedEventArgs { Arguments: "action=dismiss" })
                    {
                        _notificationService?.InteractAsync(notif.Id, "dismissed");
                        return;
                    }
                    // With an action link, only the action runs and the dashboard is not restored
                    // here; without one, the dashboard is restored and shows the notification.
                    _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _notificationService?.InteractAsync(notif.Id, "clicked");
                        if (!string.IsNullOrWhiteSpace(notif.ActionUrl))
                        {
                            _notificationService?.ExecuteAction(notif.ActionUrl);
                        }
                        else
                        {
                            RestoreMainWindow();
                            if (_mainWindow != null)
                            {
                                _mainWindow.DisplayNotification(notif, localBannerPath);
                            }
                        }
                    });
                };
                // Dismissals that do not come from the Dismiss button are reported here as well.
                toast.Dismissed += (s, args) =>
                {
                    _notificationService?.InteractAsync(notif.Id, "dismissed");
                };

                // A notifier is created for each toast, bound to a fixed application identifier.
                var notifier = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier("Talvorix.InternetSpeedMonitorLite");
                notifier.Show(toast);

                _log.Info($"[WinRT Toast] Successfully posted native toast notification: '{notif.Title}'", "SpeedMonitorController");
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings; the tray balloon shown before this call
                // stays as the fallback.
                _log.Warn("WinRT Toast failed: " + ex.Message, "SpeedMonitorController");
            }
        }

        /// <summary>Toggles circle widget visibility without closing dashboard.</summary>
        private void ToggleCircleWidget()
        {
            try
            {
                // Hiding keeps the widget's current position; showing moves it back to the saved
                // circle position before activating it.
                if (_compactWidget.IsVisible)
                {
                    _compactWidget.Hide();
                    _trayController.SetFloatingWidgetVisibleState(false);
                }
                else
                {
                    var (calcLeft, calcTop) = _settingsController.CalculateInitialCirclePosition(_compactWidget.Width, _compactWidget.Height);
                    _compactWidget.Left = calcLeft;
                    _compactWidget.Top = calcTop;
                    _compactWidget.Show();
                    _compactWidget.Activate();
                    _trayController.SetFloatingWidgetVisibleState(true);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to toggle desktop widget.", ex, "SpeedMonitorController");
            }
        }

        /// <summary>Opens the main app with the Speed Test panel.</summary>
        private void OpenSpeedTestFromTray()
        {
            try
            {
                // Unlike RestoreMainWindow, an open wizard is only activated here, without being
                // restored from minimized.
                if (_activeStartupWizard != null && _activeStartupWizard.IsVisible)
                {
                    _activeStartupWizard.Activate();
                    return;
                }

                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }

                var win = GetOrCreateMainWindow();
                win.Show();
                // The window is set to Normal even when it was maximized, before the page switch
                // and activation.
                win.WindowState = WindowState.Normal;
                win.NavigateToSpeedTest();
                win.Activate();
                _trayController.SetDashboardVisibleState(true);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to open Speed Test from tray.", ex, "SpeedMonitorController");
            }
        }

        /// <summary>Opens the main app with the Performance panel.</summary>
        private void OpenPerformanceFromCircle()
        {
            // Has no try/catch, unlike the other open methods, so an exception here goes to
            // whoever raised the widget or tray event.
            if (_activeStartupWizard != null && _activeStartupWizard.IsVisible)
            {
                _activeStartupWizard.Activate();
                return;
            }

            if (!_settingsController.Settings.HasCompletedInitialSetup)
            {
                OpenStartupWizard();
                return;
            }

            var win = GetOrCreateMainWindow();
            win.Show();
            win.WindowState = WindowState.Normal;
            win.NavigateToPerformance();
            win.Activate();
            _trayController.SetDashboardVisibleState(true);
        }

        /// <summary>Opens the main app navigating to the Widget Library.</summary>
        private void OpenWidgetStylesFromTray()
        {
            try
            {
                // Does not check for an open wizard itself; if setup is incomplete,
                // OpenStartupWizard brings an existing wizard forward.
                if (!_settingsController.Settings.HasCompletedInitialSetup)
                {
                    OpenStartupWizard();
                    return;
                }

                var win = GetOrCreateMainWindow();
                win.Show();
                win.WindowState = WindowState.Normal;
                win.NavigateToWidgetLibrary();
                win.Activate();
                _trayController.SetDashboardVisibleState(true);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to open Widget Styles from tray.", ex, "SpeedMonitorController");
            }
        }

        public void OpenStartupWizard()
        {
            try
            {
                // A visible wizard is brought forward rather than opening a second one.
                if (_activeStartupWizard != null && _activeStartupWizard.IsVisible)
                {
                    if (_activeStartupWizard.WindowState == WindowState.Minimized)
                        _activeStartupWizard.WindowState = WindowState.Normal;
                    _activeStartupWizard.Activate();
                    _activeStartupWizard.Topmost = true;
                    _activeStartupWizard.Topmost = false;
                    _activeStartupWizard.Focus();
                    return;
                }

                _log.Info("Opening StartupWindow style selection wizard...", "SpeedMonitorController");

                // The widget is shown and kept topmost during setup so the wizard's live previews
                // stay visible.
                _compactWidget.Show();
                _compactWidget.Topmost = true;
                _compactWidget.SetWidgetVariant(_settingsController.Settings.SelectedWidgetIndex);
                _compactWidget.SetWidgetOpacity(_settingsController.Settings.WindowOpacity);

                // The wizard gets the controller's current Settings object directly, not a
                // separate copy made here.
                var wizardSettings = _settingsController.Settings;
                var setupWindow = new StartupWindow(wizardSettings);
                _activeStartupWizard = setupWindow;

                // Preview handlers change only the live widget; nothing is saved until Completed
                // fires.
                setupWindow.VariantPreviewChanged += (variantIdx) =>
                {
                    _log.Info($"Live previewing widget variant: {variantIdx}", "SpeedMonitorController");
                    _compactWidget.Show();
                    _compactWidget.SetWidgetVariant(variantIdx);
                };

                setupWindow.SettingsPreviewChanged += (previewSettings) =>
                {
                    _compactWidget.SetAlwaysOnTop(previewSettings.AlwaysOnTop);
                    _compactWidget.SetWidgetOpacity(previewSettings.WindowOpacity);
                    _compactWidget.SetLockPosition(previewSettings.LockPosition);
                    ApplyWidgetVisibilitySettings(previewSettings);
                    ApplyWidgetDisplayMode(previewSettings.WidgetDisplayMode, previewSettings.AlwaysOnTop);
                };

                setupWindow.Completed += (selectedVariant, updatedSettings) =>
                {
                    _log.Info($"StartupWindow completed. Selected variant: {selectedVariant}. Saving settings...", "SpeedMonitorController");

                    // The completion flag is set before saving, so later open requests go to the
                    // dashboard instead of the wizard.
                    updatedSettings.HasCompletedInitialSetup = true;
                    _settingsController.SaveSettings(updatedSettings);
                    _networkService.Configure(updatedSettings.SelectedAdapterId, updatedSettings.RefreshIntervalMs, updatedSettings.SpeedDisplayUnit);
                    System.Threading.Tasks.Task.Run(_settingsController.ApplyStartupRegistry);
                    _compactWidget.SetWidgetVariant(updatedSettings.SelectedWidgetIndex);
                    _compactWidget.SetLockPosition(updatedSettings.LockPosition);
                    _compactWidget.SetAlwaysOnTop(updatedSettings.AlwaysOnTop);
                    _compactWidget.SetWidgetOpacity(updatedSettings.WindowOpacity);
                    ApplyWidgetVisibilitySettings(updatedSettings);
                    ApplyWidgetDisplayMode(updatedSettings.WidgetDisplayMode, updatedSettings.AlwaysOnTop);

                    // Cleared before the dashboard opens, so the wizard-first checks in the open
                    // and restore methods no longer redirect.
                    _activeStartupWizard = null;
                    var mainWin = GetOrCreateMainWindow();
                    // Reloads the settings even when the dashboard already existed, since it may
                    // have been built earlier with the old values.
                    mainWin.LoadSettings(updatedSettings, _cachedAdapters);
                    mainWin.Show();
                    mainWin.Activate();
                    _trayController.SetDashboardVisibleState(true);
                    _log.Info("Main Dashboard displayed after startup setup.", "SpeedMonitorController");
                };

                setupWindow.Closed += (s, e) =>
                {
                    // The check leaves a newer wizard's reference alone. A wizard closed without
                    // completing leaves setup incomplete, so the next request opens a new wizard.
                    if (_activeStartupWizard == setupWindow)
                        _activeStartupWizard = null;
                };

                setupWindow.Show();
                setupWindow.Activate();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to open StartupWindow.", ex, "SpeedMonitorController");
            }
        }

        // ─── Settings Handlers ────────────────────────────────────────────────────

        private void OnSettingsSaved(AppSettingsModel updated)
        {
            // Saves first, then passes the new adapter, interval and unit to the network service
            // and updates the startup registry in the background.
            _settingsController.SaveSettings(updated);

            _networkService.Configure(updated.SelectedAdapterId, updated.RefreshIntervalMs, updated.SpeedDisplayUnit);
            System.Threading.Tasks.Task.Run(_settingsController.ApplyStartupRegistry);

            // The widget variant is not touched here; it is saved separately through
            // RequestChangeWidgetVariant and WidgetVariantChanged.
            _compactWidget.SetLockPosition(updated.LockPosition);
            _compactWidget.SetAlwaysOnTop(updated.AlwaysOnTop);
            _compactWidget.SetWidgetOpacity(updated.WindowOpacity);
            ApplyWidgetVisibilitySettings(updated);
            ApplyWidgetDisplayMode(updated.WidgetDisplayMode, updated.AlwaysOnTop);

            if (_mainWindow != null)
            {
                // Reloads from the controller's saved Settings rather than from the object passed
                // in.
                _mainWindow.LoadSettings(_settingsController.Settings, _cachedAdapters);
            }
        }

        private void ApplyWidgetDisplayMode(WidgetMode mode, bool alwaysOnTop)
        {
            switch (mode)
            {
                case WidgetMode.Hidden:
                    _compactWidget.Hide();
                    break;
                case WidgetMode.Desktop:
                    _compactWidget.Show();
                    _compactWidget.SetDesktopPinned(true);
                    break;
                case WidgetMode.Floating:
                // Any unrecognized mode is treated as Floating, and alwaysOnTop is applied only in
                // this branch.
                default:
                    _compactWidget.Show();
                    _compactWidget.SetDesktopPinned(false);
                    _compactWidget.SetAlwaysOnTop(alwaysOnTop);
                    break;
            }
            // The tray shows the widget's real visibility after the switch, including a hide
            // caused by Hidden mode.
            _trayController.SetFloatingWidgetVisibleState(_compactWidget.IsVisible);
        }

        private void ApplyWidgetVisibilitySettings(AppSettingsModel settings)
        {
            // Writes into the singleton data that widgets read, so these toggles and the unit
            // apply without restarting anything.
            var networkData = SpeedMonitor.Widgets.Services.NetworkMonitorService.Instance.Data;
            networkData.SpeedUnit = settings.SpeedDisplayUnit;
            networkData.ShowCpu = settings.WidgetShowCpu;
            networkData.ShowRam = settings.WidgetShowRam;
            networkData.ShowTodayUsage = settings.WidgetShowTodayUsage;
            networkData.ShowLatency = settings.WidgetShowLatency;
        }

        private void OnToggleAlwaysOnTop(bool topMost)
        {
            // The preference is saved before it is applied to the widget.
            var s = _settingsController.Settings;
            s.AlwaysOnTop = topMost;
            _settingsController.SaveSettings(s);
            _compactWidget.SetAlwaysOnTop(topMost);
        }

        private void OnPreviewOpacityChanged(double opacity)
        {
            // Changes the live widget only; the opacity is saved when the dashboard saves
            // settings.
            _compactWidget.SetWidgetOpacity(opacity);
        }

        // ─── Exit ─────────────────────────────────────────────────────────────────

        /// <summary>Full graceful shutdown.</summary>
        public void ExitApplication()
        {
            // Dispose runs before Shutdown so the session flush and teardown happen while the
            // application is still running.
            Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        // ─── IDisposable ──────────────────────────────────────────────────────────

        public void Dispose()
        {
            // The flag is set before any teardown, so a second call made during disposal returns
            // at once.
            if (_disposed) return;
            _disposed = true;

            _log.Info("SpeedMonitorController disposing — flushing session data.", "SpeedMonitorController");

            // Flush current app usage session to history before shutting down
            try
            {
                // The flush runs on the thread pool and this thread waits at most 5 seconds; after
                // that teardown continues while the flush may still be running.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // Only the current session's usage is flushed, covering _sessionStartUtc
                        // up to now.
                        var (apps, _) = await _appUsageService.GetAppUsageDataAsync(UsageTimeframe.Session);
                        if (apps.Count > 0)
                        {
                            // Apps with zero total bytes are left out, so an app seen with no
                            // traffic adds no snapshot.
                            var snapshots = apps
                                .Where(a => a.TotalBytes > 0)
                                .Select(a => new AppUsageSnapshot
                                {
                                    AppName = a.AppName,
                                    FriendlyName = a.DisplayName,
                                    PeriodStart = _sessionStartUtc,
                                    PeriodEnd = DateTime.UtcNow,
                                    DownloadBytes = a.DownloadBytes,
                                    UploadBytes = a.UploadBytes
                                });

                            await _historyRepo.SaveAppUsageSnapshotsAsync(snapshots);
                            _log.Info($"Flushed {apps.Count} app usage snapshots to SQLite.", "SpeedMonitorController");
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Session flush failed.", ex, "SpeedMonitorController");
                    }
                }).Wait(timeout: TimeSpan.FromSeconds(5)); // Don't block exit indefinitely
            }
            catch { /* Ignore on shutdown */ }

            // Monitoring is stopped before the service is disposed, and the perf engine and tray
            // are then released, before the windows close.
            _networkService.Stop();
            _networkService.Dispose();
            _perfEngine.Dispose();
            _trayController.Dispose();
            // Each window is closed inside its own try/catch, so a failure closing one still lets
            // the others close.
            try { _compactWidget.Close(); } catch { /* ignore */ }
            try { _mainWindow?.Close(); } catch { /* ignore */ }
            try { _mainWindow?.Dispose(); } catch { /* ignore */ }
        }
    }
}
