/*
 * PrepareAsync returns an id that ApplyAsync then takes; restore is separate.
 */
namespace Dramerio.Core.Services;

internal interface INetworkPowerCoordinator
{
    bool HasPending { get; }

    Task<string> PrepareAsync(bool confirmed);

    Task ApplyAsync(string id);

    Task RestoreAsync(bool confirmed);
}
