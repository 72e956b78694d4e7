/*
 * Contract for changing a named Windows service's startup type, starting, stopping and reading its
 * status.
 */
namespace Dramerio.Core.Services;

public interface IServiceOptimizer
{
    void DisableService(string serviceName);
    void EnableService(string serviceName, bool autoStart = true);
    void ConfigureServiceStartup(string serviceName, string startupType);
    void StartService(string serviceName);
    void StopService(string serviceName);
    string GetServiceStatus(string serviceName);

    /// <summary>
    /// Implementations that cannot set delayed auto-start inherit this default, which throws
    /// NotSupportedException on every call.
    /// </summary>
    void ConfigureServiceDelayedAutoStart(string serviceName, bool enabled)
        => throw new NotSupportedException("This service optimizer cannot configure delayed auto-start.");
}
