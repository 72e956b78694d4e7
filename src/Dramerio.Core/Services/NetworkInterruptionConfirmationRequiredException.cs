namespace Dramerio.Core.Services;

/// <summary>
/// Raised when an action would restart the network adapter and the client has not confirmed the interruption.
/// </summary>
public sealed class NetworkInterruptionConfirmationRequiredException()
    : InvalidOperationException("Network interruption confirmation is required.");
