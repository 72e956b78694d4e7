/*
 * Serializable capture of network state: netsh values and templates, registry, service, QoS and
 * service-host priority backups, original offload and heuristics states, and applied operations.
 * Collections start empty rather than null, and CreatedUtc defaults to construction time.
 */
using System;
using System.Collections.Generic;

namespace Dramerio.Core.Models;

public class NetworkSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string CreatedBy { get; set; } = "Dramerio";
    public Dictionary<string, string> NetshValues { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> NetshSupplementalTemplates { get; set; } = new();
    public List<RegistryBackupItem> RegistryValues { get; set; } = new();
    public List<ServiceBackupItem> Services { get; set; } = new();
    public List<QosPolicyBackupItem> QosPolicies { get; set; } = new();
    public List<ServiceHostPriorityBackupItem> ServiceHostPriorities { get; set; } = new();
    public string? TaskOffloadOriginalState { get; set; }
    public string? HeuristicsOriginalState { get; set; }
    public List<string> AppliedOperations { get; set; } = new();
}
