/*
 * Sets up a console Serilog logger, then builds and runs the host until shutdown, printing any
 * escaping exception and flushing logs on every exit path.
 */
using Serilog;
using System;
using System.Threading.Tasks;

namespace Dramerio.Core;

internal class Program
{
    private static async Task Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        try
        {
            var host = AppBootstrap.CreateHost(args);
            await host.RunAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Application Terminated Unexpectedly: {ex}");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
