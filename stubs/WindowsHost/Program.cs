// Stand-in Windows host: runs Dramerio Core with the registry and DPAPI stand-ins, or, started with netsh, sc or
// ipconfig as its first word, answers that command from the machine-state file. Not Windows: a host for running the service here.
using Dramerio.Core;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using WindowsHost;

if (args.Length > 0 && args[0] is "netsh" or "sc" or "ipconfig")
{
    return HostCommands.Run(args[0], args[1..], Console.Out);
}

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
try
{
    var host = AppBootstrap.CreateHost(args, services =>
    {
        services.AddSingleton<IRegistryManager, StateRegistryManager>();
        services.AddSingleton<IDataProtectionService, PlainDataProtection>();
    });
    await host.RunAsync();
    return 0;
}
finally
{
    Log.CloseAndFlush();
}
