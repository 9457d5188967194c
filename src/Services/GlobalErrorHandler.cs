/*
 * Routes unhandled exceptions from the AppDomain, the WPF dispatcher and the task scheduler into
 * the log. For fatal ones it shows an error box and asks the application to close. Handle logs at
 * Error or Fatal and flushes, so the entry reaches the file before any exit. Only the first fatal
 * call, tracked by _shutdownInitiated, shows the dialog and requests shutdown.
 * RegisterGlobalHandlers must run after the WPF Application exists, or the dispatcher hook is not
 * attached.
 */
using System;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services
{
    public sealed class GlobalErrorHandler : IErrorHandler
    {
        private readonly ILogService _log;
        private volatile bool _shutdownInitiated;

        public GlobalErrorHandler(ILogService log)
        {
            _log = log;
        }

        public void Handle(Exception ex, string context, bool isFatal = false)
        {
            try
            {
                if (isFatal)
                    _log.Fatal($"[FATAL] Unrecoverable error in '{context}'.", ex, "GlobalErrorHandler");
                else
                    _log.Error($"Unhandled error in '{context}'.", ex, "GlobalErrorHandler");

                // Flush can block for about 3 seconds while the log queue drains; it runs before
                // the dialog and the shutdown request.
                _log.Flush();
            }
            catch { }

            // Later fatal errors are still logged, but they show no second dialog and make no
            // second shutdown request.
            if (isFatal && !_shutdownInitiated)
            {
                _shutdownInitiated = true;
                ShowFatalDialog(ex, context);
                RequestShutdown();
            }
        }

        public void RegisterGlobalHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception
                         ?? new Exception($"Non-exception object thrown: {args.ExceptionObject}");
                // Treated as fatal only when the runtime reports that the process is terminating.
                Handle(ex, "AppDomain.UnhandledException", isFatal: args.IsTerminating);
            };

            if (System.Windows.Application.Current is { } app)
            {
                app.DispatcherUnhandledException += (_, args) =>
                {
                    Handle(args.Exception, "Dispatcher.UnhandledException");
                    // Marking the exception handled keeps the application running after a
                    // UI-thread exception, which is logged as non-fatal.
                    args.Handled = true;
                };
            }

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // Reports the first inner exception of the aggregate when there is one; otherwise
                // it reports the aggregate itself.
                var ex = args.Exception?.InnerException ?? args.Exception ?? new Exception("Unobserved task exception");
                Handle(ex, "TaskScheduler.UnobservedException");
                // Marks the exception as observed so the runtime does not escalate it.
                args.SetObserved();
            };

            _log.Info("Global error handlers registered.", "GlobalErrorHandler");
        }

        private static void ShowFatalDialog(Exception ex, string context)
        {
            try
            {
                var msg = $"A critical error has occurred and the application must close.\n\n" +
                          $"Context: {context}\n" +
                          $"Error: {ex.GetType().Name}: {ex.Message}\n\n" +
                          $"A detailed log has been saved to:\n" +
                          $"%LOCALAPPDATA%\\TalvorixSpeedMonitor\\Logs\\";

                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // From a non-UI thread, the box is shown through the dispatcher with Invoke, which
                // blocks until the user closes it.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => ShowMessageBox(msg));
                }
                else
                {
                    ShowMessageBox(msg);
                }
            }
            catch { }
        }

        private static void ShowMessageBox(string msg)
        {
            try
            {
                System.Windows.MessageBox.Show(
                    msg,
                    "Talvorix Speed Monitor — Critical Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            catch { }
        }

        private static void RequestShutdown()
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app is not null)
                {
                    // Shutdown is posted with InvokeAsync so it runs on the UI thread with exit
                    // code 1; without an Application, the process exits at once.
                    app.Dispatcher?.InvokeAsync(() =>
                    {
                        try { app.Shutdown(exitCode: 1); }
                        catch { }
                    });
                }
                else
                {
                    Environment.Exit(1);
                }
            }
            catch
            {
                Environment.Exit(1);
            }
        }
    }
}
