/*
 * Ping and MTU probing; timeout defaults to 1000 and buffer and options may be null.
 */
using System.Net.NetworkInformation;

namespace Dramerio.Core.Services;

public interface INetworkTools
{
    Task<PingReply> PingAsync(string host, int timeout = 1000, byte[]? buffer = null, PingOptions? options = null);
    Task<int> FindMaxMtuAsync(string targetHost);
}
