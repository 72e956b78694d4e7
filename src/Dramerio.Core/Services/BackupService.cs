using System;

namespace Dramerio.Core.Services
{
    public class BackupModel
    {
        public string KeyPath { get; set; } = string.Empty;
        public string ValueName { get; set; } = string.Empty;
        public object? Value { get; set; }
        public int ValueKind { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
