/*
 * Declares lookups for a machine identifier, OS version and virtual-machine detection.
 */
namespace Dramerio.Core.Services;

public interface IHardwareService
{
    string GetHardwareId();
    string GetOsVersion();
    bool IsVirtualMachine();
}
