using Microsoft.Extensions.DependencyInjection;
using SpeedMonitor.Services;
using SpeedMonitor.Services.Interfaces;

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
            return services.BuildServiceProvider();
        }
    }
}
