/*
 * Applies QoS from a throttle rate and DSCP value, or resets it.
 */
namespace Dramerio.Core.Services;

public interface IQoSOptimizer
{
    void ApplyQoSForMinecraft(int throttleRate, int dscpValue);
    void ResetQoS();
}
