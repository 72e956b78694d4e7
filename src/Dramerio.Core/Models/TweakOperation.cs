using Microsoft.Win32;

namespace Dramerio.Core.Models;

/// <summary>
/// One step of a tweak profile as the desktop app sends it; Value is a JsonElement when read from JSON.
/// </summary>
public class TweakOperation
{
    public string? Type { get; set; }
    public string? Name { get; set; }
    public string? ValueName { get; set; }
    public string? Path { get; set; }
    public string? Key { get; set; }
    public object? Value { get; set; }
    public string? RegType { get; set; }
    public RegistryValueKind ValueKind { get; set; }
    public TweakOperation? Setting { get; set; }
    public string? SourcePort { get; set; }
    public string? DestinationPort { get; set; }
    public string? ThrottleRate { get; set; }
    public string? Protocol { get; set; }
    public string? AppName { get; set; }
    public int Priority { get; set; }
    public string? DcspValue { get; set; }
}
