// Stand-ins for netsh, sc and ipconfig: they answer, from the machine-state file, exactly the forms that
// Dramerio Core sends, in the Windows tools' own output format and exit codes. Not Windows: a host for running the service here.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace WindowsHost;

internal static class HostCommands
{
    private static readonly (string Key, string Label)[] GlobalLabels =
    [
        ("rss", "Receive-Side Scaling State"),
        ("autotuninglevel", "Receive Window Auto-Tuning Level"),
        ("congestionprovider", "Add-On Congestion Control Provider"),
        ("ecncapability", "ECN Capability"),
        ("timestamps", "RFC 1323 Timestamps"),
        ("initialrto", "Initial RTO"),
        ("rsc", "Receive Segment Coalescing State"),
        ("nonsackrttresiliency", "Non Sack Rtt Resiliency"),
        ("maxsynretransmissions", "Max SYN Retransmissions"),
        ("fastopen", "Fast Open"),
        ("fastopenfallback", "Fast Open Fallback"),
        ("hystart", "HyStart"),
        ("prr", "Proportional Rate Reduction"),
        ("pacingprofile", "Pacing Profile")
    ];

    private static readonly string[] Switches = ["enabled", "disabled"];

    private static readonly Dictionary<string, string[]> GlobalValues = new()
    {
        ["rss"] = Switches,
        ["rsc"] = Switches,
        ["timestamps"] = Switches,
        ["nonsackrttresiliency"] = Switches,
        ["fastopen"] = Switches,
        ["fastopenfallback"] = Switches,
        ["hystart"] = Switches,
        ["prr"] = Switches,
        ["autotuninglevel"] = ["disabled", "highlyrestricted", "restricted", "normal", "experimental"],
        ["ecncapability"] = ["enabled", "disabled", "default"],
        ["congestionprovider"] = ["none", "ctcp", "default"]
    };

    private static readonly string[] Providers = ["none", "ctcp", "dctcp", "cubic", "default", "newreno", "ledbat", "bbr2"];

    private static readonly string[] StateNames = ["", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING"];

    internal static int Run(string tool, string[] args, TextWriter output)
    {
        var command = string.Join(' ', args).Trim().ToLowerInvariant();
        return tool switch
        {
            "netsh" => Netsh(command.StartsWith("interface ") ? "int " + command[10..] : command, output),
            "sc" => Sc(args, output),
            _ => Ipconfig(command, output)
        };
    }

    private static int Netsh(string command, TextWriter output)
    {
        var settings = Settings(command);
        switch (command)
        {
            case "int tcp show global":
                var global = MachineState.Read(state => state["netsh"]!["global"]!.AsObject().DeepClone().AsObject());
                output.WriteLine("Querying active state...\n\nTCP Global Parameters\n----------------------------------------------");
                foreach (var (key, label) in GlobalLabels.Where(pair => global.ContainsKey(pair.Key)))
                {
                    output.WriteLine($"{label,-36}: {global[key]}");
                }

                return 0;
            case var _ when command.StartsWith("int tcp set global ") && settings.Count > 0 && settings.All(pair => IsGlobalValue(pair.Key, pair.Value)):
                MachineState.Update(state => Apply(state["netsh"]!["global"]!.AsObject(), settings));
                return Ok(output);
            case var _ when command.StartsWith("int tcp show supplemental"):
                var template = settings.GetValueOrDefault("template", "internet");
                var provider = MachineState.Read(state => (string?)state["netsh"]!["supplemental"]![template]);
                if (provider is null)
                {
                    return Incorrect(output);
                }

                // Only the congestion provider comes from the state file. The default-template
                // line and the RTO, window and delayed-ack lines are fixed text, while Windows
                // prints the template's real settings.
                output.WriteLine($"The TCP global default template is internet\n\nTCP Supplemental Parameters\n----------------------------------------------");
                output.WriteLine("Minimum RTO (msec)                  : 300\nInitial Congestion Window (MSS)     : 10");
                output.WriteLine($"Congestion Control Provider         : {provider}");
                output.WriteLine("Enable Congestion Window Restart    : disabled\nDelayed Ack Timeout (msec)          : 40\nDelayed Ack Frequency               : 2");
                return 0;
            case var _ when command.StartsWith("int tcp set supplemental ") && settings.Count == 2 &&
                            settings.TryGetValue("template", out var target) &&
                            settings.TryGetValue("congestionprovider", out var requested) && Providers.Contains(requested):
                var known = MachineState.Update(state =>
                {
                    var templates = state["netsh"]!["supplemental"]!.AsObject();
                    return templates.ContainsKey(target) && (templates[target] = requested) is not null;
                });
                return known ? Ok(output) : Incorrect(output);
            case "int tcp show heuristics":
                var heuristics = MachineState.Read(state => (string?)state["netsh"]!["heuristics"]);
                output.WriteLine("TCP Window Scaling heuristics Parameters\n----------------------------------------------");
                output.WriteLine($"Window Scaling heuristics         : {heuristics}\nQualifying Destination Threshold  : 3");
                output.WriteLine("Profile type unknown              : normal\nProfile type public               : normal");
                return 0;
            case "int tcp set heuristics enabled" or "int tcp set heuristics disabled":
                MachineState.Update(state => state["netsh"]!["heuristics"] = command.Split(' ')[^1]);
                return Ok(output);
            case "int ip show global":
                var taskOffload = MachineState.Read(state => (string?)state["netsh"]!["taskoffload"]);
                output.WriteLine("Querying active state...\n\nGeneral Global Parameters\n---------------------------------------------");
                // Apart from task offload, these lines are fixed text, not the machine's current
                // IP parameters that Windows would report.
                output.WriteLine("Default Hop Limit                   : 128 hops\nNeighbor Cache Limit                : 256 entries per interface");
                output.WriteLine($"ICMP Redirects                      : enabled\nTask Offload                        : {taskOffload}");
                output.WriteLine("Dhcp Media Sense                    : enabled\nMinimum Mtu                         : 576");
                return 0;
            case "int ip set global taskoffload=enabled" or "int ip set global taskoffload=disabled":
                MachineState.Update(state => state["netsh"]!["taskoffload"] = settings["taskoffload"]);
                return Ok(output);
            // Only the exact forms matched above are understood. Any other netsh command,
            // including ones Windows accepts, gets this not-found message and exit code 1.
            default:
                output.WriteLine($"The following command was not found: {command}.");
                return 1;
        }
    }

    private static int Sc(string[] args, TextWriter output)
    {
        var verb = args.FirstOrDefault()?.ToLowerInvariant();
        var name = args.Length > 1 ? args[1] : string.Empty;
        var status = MachineState.Read(state => state["services"]?[name]?.GetValue<string>());
        if (verb is not ("query" or "config" or "start" or "stop") || name.Length == 0)
        {
            output.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.");
            return 1639;
        }

        var operation = verb switch { "query" => "EnumQueryServicesStatus:OpenService", "config" => "OpenService", "start" => "StartService", _ => "ControlService" };
        if (status is null)
        {
            return Failed(output, operation, 1060, "The specified service does not exist as an installed service.");
        }

        var key = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{name}";
        var registry = new StateRegistryManager();
        switch (verb)
        {
            case "config":
                var startType = args.Length == 4 && args[2].Equals("start=", StringComparison.OrdinalIgnoreCase) ? args[3].ToLowerInvariant() : string.Empty;
                int? start = startType switch { "boot" => 0, "system" => 1, "auto" or "delayed-auto" => 2, "demand" => 3, "disabled" => 4, _ => null };
                if (start is null)
                {
                    output.WriteLine("[SC] ChangeServiceConfig FAILED 87:\n\nThe parameter is incorrect.");
                    return 87;
                }

                registry.SetValue(key, "Start", start.Value, Microsoft.Win32.RegistryValueKind.DWord);
                if (start == 2)
                {
                    registry.SetValue(key, "DelayedAutoStart", startType == "delayed-auto" ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }

                output.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                return 0;
            case "start" when status == "running":
                return Failed(output, operation, 1056, "An instance of the service is already running.");
            case "start" when registry.GetValue<int>(key, "Start") == 4:
                return Failed(output, operation, 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
            case "stop" when status == "stopped":
                return Failed(output, operation, 1062, "The service has not been started.");
            case "start" or "stop":
                // The service flips to running or stopped at once, and the reply shows
                // START_PENDING or STOP_PENDING. Nothing is actually started or stopped, unlike
                // Windows, where the pending state lasts until the service reports back.
                status = verb == "start" ? "running" : "stopped";
                MachineState.Update(state => state["services"]![name] = status);
                WriteService(output, name, verb == "start" ? 2 : 3);
                return 0;
            default:
                WriteService(output, name, status == "running" ? 4 : 1);
                return 0;
        }
    }

    private static int Ipconfig(string command, TextWriter output)
    {
        if (command != "/flushdns")
        {
            output.WriteLine("Error: unrecognized or incomplete command line.");
            return 1;
        }

        // No DNS cache is flushed; only the Windows success text is printed.
        output.WriteLine("\nWindows IP Configuration\n\nSuccessfully flushed the DNS Resolver Cache.");
        return 0;
    }

    private static Dictionary<string, string> Settings(string command) =>
        command.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Contains('='))
            .Select(token => token.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair[1]);

    private static bool IsGlobalValue(string key, string value) =>
        key == "initialrto"
            ? int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _)
            : GlobalValues.TryGetValue(key, out var allowed) && allowed.Contains(value);

    private static int Apply(JsonObject target, Dictionary<string, string> settings)
    {
        foreach (var (key, value) in settings)
        {
            target[key] = value;
        }

        return settings.Count;
    }

    private static void WriteService(TextWriter output, string name, int state)
    {
        var text = new StringBuilder()
            .AppendLine().AppendLine($"SERVICE_NAME: {name}")
            .AppendLine("        TYPE               : 20  WIN32_SHARE_PROCESS")
            .AppendLine($"        STATE              : {state}  {StateNames[state]}")
            .AppendLine("        WIN32_EXIT_CODE    : 0  (0x0)")
            .AppendLine("        SERVICE_EXIT_CODE  : 0  (0x0)")
            .AppendLine("        CHECKPOINT         : 0x0")
            .AppendLine("        WAIT_HINT          : 0x0");
        output.Write(text);
    }

    private static int Failed(TextWriter output, string operation, int code, string message)
    {
        output.WriteLine($"[SC] {operation} FAILED {code}:\n\n{message}");
        return code;
    }

    private static int Ok(TextWriter output)
    {
        output.WriteLine("Ok.");
        return 0;
    }

    private static int Incorrect(TextWriter output)
    {
        output.WriteLine("The parameter is incorrect.");
        return 1;
    }
}
