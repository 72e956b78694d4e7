/*
 * Backup of one QoS policy by name, recording whether it existed and its JSON form.
 */
namespace Dramerio.Core.Models;

public class QosPolicyBackupItem
{
    public int CaptureVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Existed { get; set; }
    public string SerializedPolicyJson { get; set; } = string.Empty;
    public System.DateTimeOffset CapturedUtc { get; set; } = System.DateTimeOffset.UtcNow;
}
