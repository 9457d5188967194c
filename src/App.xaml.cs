using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Controllers;
using SpeedMonitor.Helpers;
using SpeedMonitor.Infrastructure;
using SpeedMonitor.Models;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin;

namespace SpeedMonitor;

/// <summary>
/// Application entry point.
/// Responsible for bootstrapping — creates the DI container, wires services,
/// and hands off to <see cref="SpeedMonitorController"/>.
/// No business logic lives here; keep it clean.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The "Global\" prefix puts the mutex in the machine-wide namespace, so one copy runs across
    /// all sessions, not just per user.
    /// </summary>
    private const string MutexName = "Global\\TalvorixSpeedMonitor_SingleInstance_Mutex";
    private const string ShowAppEventName = "Global\\TalvorixSpeedMonitor_ShowApp_Event";
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showAppEvent;
    private static RegisteredWaitHandle? _registeredWaitHandle;

    /// <summary>
    /// Other processes signal this named event; each signal triggers one notification check in this
    /// instance.
    /// </summary>
    private const string NotificationEventName = "Global\\TalvorixSpeedMonitor_Notification_Event";
    private static EventWaitHandle? _notificationEvent;
    private static RegisteredWaitHandle? _registeredNotificationWaitHandle;

    [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string AppID);

    private static ServiceProvider? _serviceProvider;
    private SpeedMonitorController? _mainController;

    /// <summary>Exposed for XAML / code-behind service access.</summary>
    public static IServiceProvider Services =>
        _serviceProvider ?? throw new InvalidOperationException("DI container not initialised.");

    // --------------------------------------------------------- startup

    protected override void OnStartup(StartupEventArgs e)
    {
        // Identity setup is best-effort. If registration or the shell call fails, startup
        // continues with the default taskbar identity.
        try
        {
            RegistryManager.RegisterAumid();
            SetCurrentProcessExplicitAppUserModelID("Talvorix.InternetSpeedMonitorLite");
        }
        catch { }

        // --------------------------------------------------
        // PROACTIVE PERMANENT ELEVATION & BACKGROUND SETUP
        // --------------------------------------------------
        if (ElevationManager.IsElevated())
        {
            // Runs off the UI thread and only when already elevated. Failures are swallowed so
            // they can never block or crash startup.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    ElevationManager.EnsurePermanentElevationSetup();
                    ElevationManager.EnsureServiceInstalledAndRunning();
                }
                catch { }
            });
        }

        // The mutex is created before the DI container, so a second copy exits before building any
        // services or opening the database.
        _singleInstanceMutex = new Mutex(true, MutexName, out bool isFirstInstance);

        if (!isFirstInstance)
        {
            // Another instance is already running
            try
            {
                // The event may not exist yet if the first copy is still starting. In that case
                // this copy just exits without signalling.
                if (EventWaitHandle.TryOpenExisting(ShowAppEventName, out var showAppEvent))
                {
                    showAppEvent.Set(); // Signal the running instance to show
                    showAppEvent.Dispose();
                }
            }
            catch { }

            // Shutdown returns immediately, but OnExit still runs. Everything it touches is
            // null-checked for this path, and the mutex release there throws on the unowned mutex
            // and is caught.
            Shutdown();
            return;
        }

        // This instance is the primary owner
        try
        {
            // Create event and watcher to listen for 'Show' signals from other instances
            _showAppEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowAppEventName);
            // The callback runs on a thread-pool thread with an infinite timeout and no one-shot
            // flag, so it fires on every signal. Window work must be marshalled to the dispatcher.
            _registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                _showAppEvent,
                (state, timedOut) =>
                {
                    Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The controller may still be null if a signal arrives during startup.
                        // Such a signal is dropped.
                        _mainController?.RestoreMainWindow();
                    });
                },
                null,
                Timeout.Infinite,
                false);
        }
        catch { }

        // Registered before the service provider exists. A signal arriving that early finds no
        // service and does nothing.
        try
        {
            _notificationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, NotificationEventName);
            _registeredNotificationWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                _notificationEvent,
                (state, timedOut) =>
                {
                    try
                    {
                        // Trigger richer notification check on signaling
                        var notificationService = _serviceProvider?.GetService<INotificationService>();
                        // The task is not awaited, so a fault inside the check is not observed by
                        // this catch.
                        notificationService?.CheckNotificationsAsync().ConfigureAwait(false);
                    }
                    catch { }
                },
                null,
                Timeout.Infinite,
                false);
        }
        catch { }

        base.OnStartup(e);

        // --- Build DI container ---
        _serviceProvider = ServiceBootstrapper.BuildServiceProvider();

        // --- Register global exception handlers first ---
        var errorHandler = _serviceProvider.GetRequiredService<IErrorHandler>();
        // Global handlers are registered before anything else is resolved, so failures in later
        // startup steps reach them.
        errorHandler.RegisterGlobalHandlers();

        // --- Startup logging ---
        var log = _serviceProvider.GetRequiredService<ILogService>();
        log.Info("Application starting.", "App");
        log.Info($"Version: {Assembly.GetExecutingAssembly().GetName().Version}", "App");
        log.Info($"OS: {Environment.OSVersion}", "App");
        log.Info($"CLR: {Environment.Version}", "App");

        // --- SQLite initialisation ---
        try
        {
            var historyRepo = _serviceProvider.GetRequiredService<IHistoryRepository>();
            // Schema setup and pruning run in the background so the window is not held up. A
            // failure is only logged, and the app runs without history readiness.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await historyRepo.InitializeAsync();
                    // Keeps ninety days of history. Records older than now minus 90 days in UTC
                    // are removed at each start.
                    await historyRepo.PruneOldRecordsAsync(
                        DateTime.UtcNow.AddDays(-90));
                    log.Info("SQLite history repository ready.", "App");
                }
                catch (Exception ex)
                {
                    log.Error("SQLite initialization failed (non-fatal).", ex, "App");
                }
            });

            // --- Build and run the main controller ---
            var networkSvc    = _serviceProvider.GetRequiredService<INetworkMonitorService>();
            var appUsageSvc   = _serviceProvider.GetRequiredService<IAppUsageService>();
            // The flags are independent: a silent start can also force setup, for example
            // "--autostart --reset".
            bool forceSetup = false;
            bool isSilent = false;
            if (e.Args != null)
            {
                foreach (var arg in e.Args)
                {
                    if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--autostart", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--startup", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                    {
                        isSilent = true;
                    }
                    else if (arg.Equals("--force-setup", StringComparison.OrdinalIgnoreCase) ||
                             arg.Equals("--reset", StringComparison.OrdinalIgnoreCase))
                    {
                        forceSetup = true;
                    }
                    else if (arg.Equals("--setup", StringComparison.OrdinalIgnoreCase) &&
                             !AppSettingsModel.IsSetupAlreadyCompleted())
                    {
                        // "--setup" forces setup only if it has not been completed;
                        // "--force-setup" and "--reset" force it regardless.
                        forceSetup = true;
                    }
                }
            }

            // The theme tokens that the windows look up exist only once a theme is applied, and
            // the controller opens the widget (and maybe the wizard) before the main window.
            ThemeManager.ApplyTheme(ThemeManager.GetSavedTheme());

            // The repository passed here may still be initialising on the background task.
            _mainController = new SpeedMonitorController(networkSvc, appUsageSvc, historyRepo, log);

            _mainController.Initialize(forceSetup, isSilent);
            log.Info("SpeedMonitorController initialised successfully.", "App");
        }
        catch (Exception ex)
        {
            // Flush before the blocking message box, so the log is on disk even if the process is
            // killed while the box is open.
            log.Fatal("Fatal error during application startup.", ex, "App");
            log.Flush();
            MessageBox.Show(
                $"Error starting Speed Monitor:\n{ex.Message}\n\nSee log for details:\n%LOCALAPPDATA%\\TalvorixSpeedMonitor\\Logs\\",
                "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    // --------------------------------------------------------- shutdown

    protected override void OnExit(ExitEventArgs e)
    {
        // Logging comes first, while the provider and its log service still exist; they are
        // disposed further down.
        try
        {
            if (_serviceProvider != null)
            {
                var log = _serviceProvider.GetService<ILogService>();
                log?.Info("Application shutting down cleanly.", "App");
                log?.Flush();
            }
        }
        catch { }

        try
        {
            // Wait registrations are removed before their events are disposed, so callbacks never
            // wait on a closed handle.
            _registeredWaitHandle?.Unregister(null);
            _showAppEvent?.Dispose();
            _registeredNotificationWaitHandle?.Unregister(null);
            _notificationEvent?.Dispose();
        }
        catch { }

        // The controller is disposed before the provider, because it holds services resolved from
        // it.
        _mainController?.Dispose();

        try
        {
            _serviceProvider?.Dispose();
        }
        catch { }

        if (_singleInstanceMutex != null)
        {
            try
            {
                // ReleaseMutex throws on a copy that never owned the mutex; the catch covers that
                // second-instance path.
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
            }
            catch { }
        }

        base.OnExit(e);
    }
}
