/*
 * Single asynchronous start for interprocess communication, taking a cancellation token.
 */
namespace Dramerio.Core.Services;

public interface IIpcService
{
    Task StartAsync(CancellationToken cancellationToken);
}
