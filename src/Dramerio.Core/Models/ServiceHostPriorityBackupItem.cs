/*
 * Backup of a service host's priority class, stored with its process id, start-time ticks, and
 * whether it was running.
 */
namespace Dramerio.Core.Models;

public class ServiceHostPriorityBackupItem
{
    public string ServiceName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public long StartTimeUtcTicks { get; set; }
    public string PriorityClass { get; set; } = string.Empty;
    public bool WasRunning { get; set; }
    public System.DateTimeOffset CapturedUtc { get; set; } = System.DateTimeOffset.UtcNow;
}
