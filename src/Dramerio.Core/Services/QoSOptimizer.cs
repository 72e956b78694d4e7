/*
 * Builds qos operations for two fixed policy names and runs them through the network tweaker's
 * profile path, blocking until the task finishes. Reset removes both names and their throttle
 * variants directly through PowerShell.
 */
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dramerio.Core.Services;

/// <summary>
/// Applies the allow-listed Minecraft QoS policies through the profile's qos stage, so each policy is captured
/// before it is created and removed again on Stop.
/// </summary>
public class QoSOptimizer(
    ILogger<QoSOptimizer> logger,
    INetworkTweaker networkTweaker,
    ICommandExecutor commandExecutor) : IQoSOptimizer
{
    private static readonly string[] PolicyNames = ["minecraft", "minecraft-java"];

    public void ApplyQoSForMinecraft(int throttleRate, int dscpValue)
    {
        var operations = new List<TweakOperation>();
        foreach (var policyName in PolicyNames)
        {
            operations.Add(CreatePolicy(policyName, "-1", dscpValue));
            // A throttle policy is added only for rates from 1 to 99, so a rate of 50 yields four
            // operations while 0 or 100 yields two. The base policy always uses -1.
            if (throttleRate is >= 1 and <= 99)
            {
                operations.Add(CreatePolicy(policyName + " throttle", throttleRate.ToString(), dscpValue));
            }
        }

        var report = networkTweaker.ApplyProfileAsync(operations).GetAwaiter().GetResult();
        logger.LogInformation("Minecraft QoS: {Applied} of {Requested} policies applied.", report.Applied, report.Requested);
        // Any shortfall throws with the distinct reasons of every non-applied result. The policies
        // that were applied stay in place.
        if (report.Applied != report.Requested)
        {
            var reasons = report.Results.Where(result => result.Status != "applied").Select(result => result.Reason);
            throw new InvalidOperationException("Minecraft QoS policies were not applied: " + string.Join(" ", reasons.Distinct()));
        }
    }

    public void ResetQoS()
    {
        // Removes all four names whether or not they were created, and the script output is not
        // checked.
        foreach (var policyName in PolicyNames.SelectMany(name => new[] { name, name + " throttle" }))
        {
            commandExecutor.ExecutePowerShellAsync(NetworkTweakerPureHelpers.BuildRemoveNetQosPolicyCommand(policyName))
                .GetAwaiter().GetResult();
        }

        logger.LogInformation("Minecraft QoS policies removed.");
    }

    private static TweakOperation CreatePolicy(string policyName, string throttleRate, int dscpValue) => new()
    {
        Type = "qos",
        Name = policyName,
        AppName = NetworkTweakerPureHelpers.ExpectedQosAppName(policyName),
        DestinationPort = "25565",
        ThrottleRate = throttleRate,
        Priority = dscpValue
    };
}
