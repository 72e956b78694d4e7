/*
 * Backup of a service's status plus its startup-type and delayed-start registry values, each
 * defaulting to a fresh RegistryBackupItem.
 */
using System;

namespace Dramerio.Core.Models;

public class ServiceBackupItem
{
    public string ServiceName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public RegistryBackupItem StartupType { get; set; } = new();
    public RegistryBackupItem DelayedAutoStart { get; set; } = new();
    public DateTimeOffset CapturedUtc { get; set; } = DateTimeOffset.UtcNow;
}
