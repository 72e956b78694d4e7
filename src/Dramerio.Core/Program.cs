using Serilog;
using System;
using System.Threading.Tasks;

namespace Dramerio.Core;

internal class Program
{
    private static async Task Main(string[] args)
    {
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
