// Stand-in for the Windows registry: keys and values live in the machine-state file's "registry" section as
// { "<key path>": { "<value name>": { "kind": "DWord", "value": 1 } } }. Not Windows: a host for running the service here.
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramerio.Core.Infrastructure;
using Microsoft.Win32;

namespace WindowsHost;

public sealed class StateRegistryManager : IRegistryManager
{
    public void SetValue(string keyPath, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.String)
    {
        var stored = new JsonObject
        {
            ["kind"] = valueKind.ToString(),
            ["value"] = value switch
            {
                byte[] bytes => Convert.ToBase64String(bytes),
                string[] strings => new JsonArray(strings.Select(item => (JsonNode?)item).ToArray()),
                _ => JsonSerializer.SerializeToNode(value)
            }
        };
        MachineState.Update(state => MachineState.Section(MachineState.Section(state, "registry"), Key(keyPath))[valueName] = stored);
    }

    public T? GetValue<T>(string keyPath, string valueName)
    {
        if (!TryGetValue(keyPath, valueName, out var value, out _) || value is null)
        {
            return default;
        }

        return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
    }

    public bool TryGetValue(string keyPath, string valueName, out object? value, out RegistryValueKind valueKind)
    {
        var key = Key(keyPath);
        var stored = MachineState.Read(state => (state["registry"]?[key]?[valueName])?.DeepClone());
        value = null;
        valueKind = RegistryValueKind.Unknown;
        if (stored is null)
        {
            return false;
        }

        valueKind = Enum.Parse<RegistryValueKind>(stored["kind"]!.GetValue<string>());
        var raw = stored["value"]!;
        value = valueKind switch
        {
            RegistryValueKind.DWord => raw.GetValue<int>(),
            RegistryValueKind.QWord => raw.GetValue<long>(),
            RegistryValueKind.Binary => Convert.FromBase64String(raw.GetValue<string>()),
            RegistryValueKind.MultiString => raw.AsArray().Select(item => item!.GetValue<string>()).ToArray(),
            _ => raw.GetValueKind() == JsonValueKind.String ? raw.GetValue<string>() : raw.ToJsonString()
        };
        return true;
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        MachineState.Update(state => (state["registry"]?[Key(keyPath)] as JsonObject)?.Remove(valueName));
    }

    public void DeleteKey(string keyPath)
    {
        var key = Key(keyPath);
        MachineState.Update(state =>
        {
            var registry = MachineState.Section(state, "registry");
            foreach (var name in registry.Select(pair => pair.Key).Where(name => IsSameOrBelow(name, key)).ToList())
            {
                registry.Remove(name);
            }

            return 0;
        });
    }

    /// <summary>
    /// Subkeys are read off the full key paths stored in the state file. So a key exists here only
    /// once a value has been written at that path, whereas Windows also keeps keys that were
    /// created empty.
    /// </summary>
    public IEnumerable<string> GetSubKeyNames(string keyPath)
    {
        var prefix = Key(keyPath) + "\\";
        return MachineState.Read(state => MachineState.Section(state, "registry")
            .Select(pair => pair.Key)
            .Where(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(name => name[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    internal static string Key(string keyPath)
    {
        var normalized = RegistryManager.NormalizeKeyPath(keyPath);
        if (normalized.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
        {
            return "HKEY_LOCAL_MACHINE\\" + normalized[5..];
        }

        return normalized.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase)
            ? "HKEY_CURRENT_USER\\" + normalized[5..]
            : normalized;
    }

    private static bool IsSameOrBelow(string name, string key) =>
        name.Equals(key, StringComparison.OrdinalIgnoreCase) || name.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase);
}
