using System;

namespace SpeedMonitor.Services.Interfaces
{
    /// <summary>
    /// Ordered by severity; FileLogService drops entries below its MinimumLevel.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// Application log; source names the class or area that wrote the entry.
    /// </summary>
    public interface ILogService
    {
        void Debug(string message, string? source = null);
        void Info(string message, string? source = null);
        void Warn(string message, string? source = null);
        void Error(string message, Exception? ex = null, string? source = null);
        void Fatal(string message, Exception? ex = null, string? source = null);
        void Flush();
    }

    /// <summary>
    /// Central exception handling for the application and its background threads.
    /// </summary>
    public interface IErrorHandler
    {
        void Handle(Exception ex, string context, bool isFatal = false);
        void RegisterGlobalHandlers();
    }
}
