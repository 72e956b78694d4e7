/*
 * Sends ICMP echo requests through Ping and logs each outcome. PingAsync sends one request with
 * the caller's or default payload and options. FindMaxMtuAsync binary-searches packet sizes from
 * 576 to 1500 with fragmentation forbidden and returns the largest size that got a successful
 * reply. Both methods log exceptions and rethrow them, while a non-success reply status is
 * returned or handled without throwing.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace Dramerio.Core.Services;

/// <summary>
///     Provides network diagnostic tools such as ping and MTU discovery.
/// </summary>
/// <param name="logger">The logging service.</param>
public class NetworkTools(ILogger<NetworkTools> logger) : INetworkTools
{
    public async Task<PingReply> PingAsync(string host, int timeout = 1000, byte[]? buffer = null,
        PingOptions? options = null)
    {
        try
        {
            using var ping = new Ping();

            // Defaults
            buffer ??= "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"u8.ToArray();
            // TTL 64 with fragmentation allowed, unlike the MTU probes.
            options ??= new PingOptions(64, false);

            // Simple PingAsync call for basic run
            return await ping.SendPingAsync(host, timeout, buffer, options);
        }
        catch (Exception ex)
        {
            // Rethrown so callers still see the failure; a timeout arrives as a reply status, not
            // here.
            logger.LogError(ex, "Ping failed for host {Host}", host);
            throw;
        }
    }

    public async Task<int> FindMaxMtuAsync(string targetHost)
    {
        logger.LogInformation("Starting MTU Discovery for {Host}", targetHost);

        int low = 576;
        var high = 1500;
        var maxGood = 0;

        while (low <= high)
        {
            // The first probe is (576 + 1500) / 2 = 1038, which sends a 1010-byte payload.
            var current = (low + high) / 2;

            // Header is 20 (IP) + 8 (ICMP) = 28 bytes
            // If payload is 0, packet size is 28.
            // MTU 600 -> payload 572.
            var payloadSize = current - 28;
            if (payloadSize < 0)
                payloadSize = 0;

            var buffer = new byte[payloadSize];
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = 0x61;
            var options = new PingOptions(64, true); // DontFragment = true

            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(targetHost, 1000, buffer, options);

                // Any non-success status, including a timeout, shrinks the upper bound, so a host
                // that never answers yields 0.
                if (reply.Status == IPStatus.Success)
                {
                    maxGood = current;
                    low = current + 1;
                    logger.LogDebug("MTU {Mtu} SUCCESS", current);
                }
                else
                {
                    high = current - 1;
                    logger.LogDebug("MTU {Mtu} FAILED ({Status})", current, reply.Status);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "MTU discovery failed for host {Host}", targetHost);
                throw;
            }
        }

        logger.LogInformation("Found Max MTU: {Mtu}", maxGood);
        // Zero means no probed size between 576 and 1500 succeeded.
        return maxGood;
    }
}
