using System;

namespace Dramerio.Core.Models;

public class RegistryBackupItem
{
    public string KeyPath { get; set; } = string.Empty;
    public string ValueName { get; set; } = string.Empty;
    public object? Value { get; set; }
    public int ValueKind { get; set; }
    public bool ValueExists { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTimeOffset CapturedUtc { get; set; } = DateTimeOffset.UtcNow;
}
