/*
 * Registers each service interface against one concrete class and builds the container from those
 * registrations. Because every registration is a singleton, each service is created the first time
 * it is resolved, and that single instance is then shared by every consumer for the container's
 * lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Services;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin;

namespace SpeedMonitor.Infrastructure
{
    /// <summary>
    /// Builds the application's service container; every service is a singleton.
    /// </summary>
    public static class ServiceBootstrapper
    {
        public static ServiceProvider BuildServiceProvider()
        {
            var services = new ServiceCollection();
            services.AddSingleton<ILogService, FileLogService>();
            services.AddSingleton<IErrorHandler, GlobalErrorHandler>();
            services.AddSingleton<INetworkMonitorService, NetworkMonitorService>();
            services.AddSingleton<IHistoryRepository, SqliteHistoryRepository>();
            services.AddSingleton<IAppUsageService, AppUsageService>();
            services.AddSingleton<IUltimateAdminClient, UltimateAdminClient>();
            services.AddSingleton<IInstallationService, InstallationService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<ISupportService, SupportService>();
            services.AddSingleton<IInquiryService, InquiryService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<IDataSyncService, DataSyncService>();
            // The caller owns the returned provider; disposing it also disposes the singletons it
            // created that implement IDisposable.
            return services.BuildServiceProvider();
        }
    }
}
