/*
 * Runs once when the host starts. It loads the saved configuration, logs the previous run time,
 * records and saves the current time, and logs the OS version and hardware ID. It then awaits the
 * IPC service with the host's stopping token, so that service's lifetime sets how long this task
 * runs.
 */
using Dramerio.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dramerio.Core;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IHardwareService _hardwareService;
    private readonly INetworkTools _networkTools;
    private readonly IServiceOptimizer _serviceOptimizer;
    private readonly INetworkTweaker _networkTweaker;
    private readonly IConfigManager _configManager;
    private readonly IIpcService _ipcService;

    public Worker(
        ILogger<Worker> logger,
        IHardwareService hardwareService,
        INetworkTools networkTools,
        IServiceOptimizer serviceOptimizer,
        INetworkTweaker networkTweaker,
        IConfigManager configManager,
        IIpcService ipcService)
    {
        _logger = logger;
        _hardwareService = hardwareService;
        _networkTools = networkTools;
        _serviceOptimizer = serviceOptimizer;
        _networkTweaker = networkTweaker;
        _configManager = configManager;
        _ipcService = ipcService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Dramerio Core Started.");

        // Awaited before any read, so a stored LastRun value is returned instead of the "Never"
        // default.
        await _configManager.LoadAsync();
        var lastRun = _configManager.GetSetting<string>("LastRun", "Never");
        _logger.LogInformation("Last Run: {LastRun}", lastRun);
        // ToString() uses the current culture's format, so the stored text depends on the
        // machine's regional settings.
        _configManager.SetSetting<string>("LastRun", DateTime.Now.ToString());
        await _configManager.SaveAsync();

        _logger.LogInformation("OS Version: {OS}", _hardwareService.GetOsVersion());
        _logger.LogInformation("Hardware ID: {HWID}", _hardwareService.GetHardwareId());

        // Start IPC Server
        await _ipcService.StartAsync(stoppingToken);
    }
}
