/*
 * Declares how running at startup is switched on or off and queried.
 */
namespace Dramerio.Core.Services;

public interface IStartUpManager
{
    void SetRunAtStartup(bool enabled);
    bool IsRunAtStartup();
}
