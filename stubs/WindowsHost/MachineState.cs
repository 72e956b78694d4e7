// Stand-in for a Windows machine's state: one JSON file, named by DRAMERIO_MACHINE_STATE, that the registry,
// netsh, sc, ipconfig and PowerShell stand-ins all read and write. Not Windows: a host for running the service here.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WindowsHost;

internal static class MachineState
{
    internal const string Variable = "DRAMERIO_MACHINE_STATE";

    private static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };
    private static readonly object Sync = new();

    private static string FilePath => Environment.GetEnvironmentVariable(Variable)
        ?? throw new InvalidOperationException($"{Variable} names no machine-state file.");

    internal static T Read<T>(Func<JsonObject, T> read)
    {
        lock (Sync)
        {
            return read(Load());
        }
    }

    internal static T Update<T>(Func<JsonObject, T> change)
    {
        lock (Sync)
        {
            var state = Load();
            var result = change(state);
            File.WriteAllText(FilePath, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return result;
        }
    }

    internal static JsonObject Section(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject section)
        {
            return section;
        }

        section = new JsonObject(Options);
        parent[name] = section;
        return section;
    }

    private static JsonObject Load() => JsonNode.Parse(File.ReadAllText(FilePath), Options)!.AsObject();
}
