/*
 * Runs `sc` commands synchronously through the command executor to change a service's startup type
 * and to start, stop and query it. Start and stop poll the parsed `sc query` state every 250 ms
 * until it matches, for up to 30 seconds. GetServiceStatus catches every failure and reports it as
 * Unknown.
 */
using System.Globalization;
using System.ServiceProcess;
using Dramerio.Core.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

/// <summary>
/// Drives the Service Control Manager through `sc`; the DelayedAutoStart flag alone is written in the
/// service's registry key, where BackupService reads it back.
/// </summary>
public class ServiceOptimizer(
    ILogger<ServiceOptimizer> logger,
    ICommandExecutor commandExecutor,
    IRegistryManager registryManager) : IServiceOptimizer
{
    /// <summary>
    /// The startup types accepted after trimming and lowercasing; anything else is rejected before
    /// sc runs.
    /// </summary>
    private static readonly string[] StartupTypes = ["boot", "system", "auto", "delayed-auto", "demand", "disabled"];
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);

    public void DisableService(string serviceName)
    {
        ConfigureServiceStartup(serviceName, "disabled");
        StopService(serviceName);
    }

    public void EnableService(string serviceName, bool autoStart = true)
    {
        ConfigureServiceStartup(serviceName, autoStart ? "auto" : "demand");
    }

    public void ConfigureServiceStartup(string serviceName, string startupType)
    {
        var normalized = (startupType ?? string.Empty).Trim().ToLowerInvariant();
        if (!StartupTypes.Contains(normalized))
        {
            throw new ArgumentException($"Unsupported service startup type: {startupType}", nameof(startupType));
        }

        logger.LogInformation("Configuring service {Service} startup as {StartupType}.", serviceName, normalized);
        // Builds for example 'config Foo start= disabled'; sc expects the space after 'start='.
        Run($"config {serviceName} start= {normalized}");
    }

    public void ConfigureServiceDelayedAutoStart(string serviceName, bool enabled)
    {
        // Written as DWORD 1 or 0 in the service's key under CurrentControlSet\Services.
        registryManager.SetValue(PerUserServices.ServiceKey(serviceName), "DelayedAutoStart", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public void StartService(string serviceName)
    {
        logger.LogInformation("Starting service {Service}.", serviceName);
        Run($"start {serviceName}");
        // Throws InvalidOperationException if the service does not reach Running before the
        // timeout.
        WaitForStatus(serviceName, "Running");
    }

    public void StopService(string serviceName)
    {
        // A service that is already stopped is skipped. An Unknown status still issues sc stop.
        if (GetServiceStatus(serviceName) == "Stopped")
        {
            return;
        }

        logger.LogInformation("Stopping service {Service}.", serviceName);
        Run($"stop {serviceName}");
        WaitForStatus(serviceName, "Stopped");
    }

    public string GetServiceStatus(string serviceName)
    {
        try
        {
            return ParseServiceState(Run($"query {serviceName}"));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Service {Service} could not be queried.", serviceName);
            return "Unknown";
        }
    }

    /// <summary>
    /// Reads the state line of `sc query` ("STATE : 4  RUNNING"); its label is translated on some Windows
    /// languages, the number and the word after it are not.
    /// </summary>
    internal static string ParseServiceState(string output)
    {
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // For example, 'STATE : 4  RUNNING' yields the tokens 4 and RUNNING, and 4 is Running,
            // which matches ignoring case. 'STOP_PENDING' matches StopPending once underscores are
            // removed. A line whose number and word disagree is skipped.
            var separator = line.IndexOf(':');
            var tokens = separator < 0 ? [] : line[(separator + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2 &&
                int.TryParse(tokens[0], NumberStyles.None, CultureInfo.InvariantCulture, out var state) &&
                Enum.IsDefined(typeof(ServiceControllerStatus), state) &&
                tokens[1].Replace("_", string.Empty).Equals(((ServiceControllerStatus)state).ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return ((ServiceControllerStatus)state).ToString();
            }
        }

        // If no line matches, the state is Unknown.
        return "Unknown";
    }

    private void WaitForStatus(string serviceName, string expected)
    {
        var deadline = DateTime.UtcNow + StateTimeout;
        // Each poll runs a fresh sc query. The deadline is checked only after a mismatch, so the
        // last query happens just past 30 seconds before the throw.
        while (GetServiceStatus(serviceName) != expected)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new InvalidOperationException($"Service {serviceName} did not reach the {expected} state.");
            }

            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Blocks on the async executor and returns sc's output.
    /// </summary>
    private string Run(string arguments) => commandExecutor.ExecuteAsync("sc", arguments).GetAwaiter().GetResult();
}
