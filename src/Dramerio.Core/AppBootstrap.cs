/*
 * Builds the generic host that runs the core process. It roots the content path at the
 * executable's directory, sends logging through Serilog, registers each listed service as a
 * singleton, and adds Worker as the hosted background service. Optional extra registrations run
 * after the defaults, so callers can add or replace services before the host is built.
 */
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Extensions.Logging;

namespace Dramerio.Core;

public class AppBootstrap
{
    public static IHost CreateHost(string[]? args = null, Action<IServiceCollection>? configureServices = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args ?? Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory
        });

        // Clearing the default providers first leaves Serilog as the only sink, so messages are
        // not written twice to the console.
        builder.Logging.ClearProviders();
        // With no logger passed, this falls back to the static Log.Logger, so that logger must be
        // configured before the host logs anything.
        builder.Logging.AddSerilog();

        var services = builder.Services;

        services.AddSingleton<IDataProtectionService, DataProtectionService>();
        services.AddSingleton<IRegistryManager, RegistryManager>();
        services.AddSingleton<ICommandExecutor, CommandExecutor>();
        services.AddSingleton<IHardwareService, HardwareService>();
        services.AddSingleton<INetworkTools, NetworkTools>();
        services.AddSingleton<IServiceOptimizer, ServiceOptimizer>();
        services.AddSingleton<INetworkTweaker, NetworkTweaker>();
        services.AddSingleton<IQoSOptimizer, QoSOptimizer>();
        services.AddSingleton<IConfigManager, ConfigManager>();
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<IStartUpManager, StartUpManager>();
        services.AddSingleton<IUpdateManager, UpdateManager>();
        services.AddSingleton<IIpcService, IpcService>();
        services.AddSingleton<IBackupService, BackupService>();

        services.AddHostedService<Worker>();
        // Runs after the defaults, so a later registration of the same interface wins when it is
        // resolved.
        configureServices?.Invoke(services);

        return builder.Build();
    }
}
