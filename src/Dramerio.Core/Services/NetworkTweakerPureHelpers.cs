/*
 * Validates and shapes tweak operations before anything touches the system. Registry writes are
 * checked against path and value allowlists, and their values are converted to the form each
 * registry kind needs. QoS and service-priority operations become PowerShell command text only
 * after every field passes fixed rules. Every path check first runs
 * NormalizeRegistryPathForComparison, which expands short roots, turns slashes into backslashes,
 * collapses repeated backslashes and uppercases, so all checks compare the same form. Callers pass
 * in machine state such as the NIC id, adapter class keys and link speed. The one exception is the
 * link speed fallback, which enumerates network interfaces itself. No method here writes the
 * registry or runs a command; each returns values, command strings, or false with a reason.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Dramerio.Core.Models;

namespace Dramerio.Core.Services;

/// <summary>
/// Helpers for request/response shaping, whitelist checks, and command
/// normalization that do not touch the system registry, services, or
/// shell commands.
/// </summary>
internal static class NetworkTweakerPureHelpers
{
    /// <summary>
    /// Class key segment under Control\Class whose four-digit subkeys IsNetworkAdapterClassPath
    /// accepts as adapter keys.
    /// </summary>
    private const string NetworkAdapterClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// A value is a delete marker when its text, trimmed, is exactly "-". JSON strings are
    /// unwrapped first so the raw JSON quotes do not count, and null yields false.
    /// </summary>
    internal static bool IsDeleteMarker(object? value)
    {
        if (value is JsonElement je && je.ValueKind == JsonValueKind.String)
            return je.GetString()?.Trim() == "-";
        return value?.ToString()?.Trim() == "-";
    }

    /// <summary>
    /// Maps the RegType text, trimmed and compared case-insensitively, to a registry kind. Any
    /// other text, including empty or "qword", falls back to op.ValueKind.
    /// </summary>
    internal static RegistryValueKind ParseRegistryValueKind(TweakOperation op)
    {
        var regType = (op.RegType ?? string.Empty).Trim().ToLowerInvariant();
        return regType switch
        {
            "dword" => RegistryValueKind.DWord,
            "string" => RegistryValueKind.String,
            "binary" => RegistryValueKind.Binary,
            "multi-string" => RegistryValueKind.MultiString,
            _ => op.ValueKind
        };
    }

    /// <summary>
    /// Accepts only DWORD writes and returns the 32-bit value to write. A write counts as DWORD
    /// when RegType is "dword", or when RegType is empty and ValueKind is DWord. JSON strings and
    /// numbers are reduced to text first. JSON booleans and objects throw ArgumentException, and so
    /// do other runtime types such as double.
    /// </summary>
    internal static int ValidateRegistryDwordWrite(TweakOperation op)
    {
        var regType = (op.RegType ?? string.Empty).Trim();
        if (!regType.Equals("dword", StringComparison.OrdinalIgnoreCase) &&
            !(regType.Length == 0 && op.ValueKind == RegistryValueKind.DWord))
        {
            throw new ArgumentException("Unsupported registry write type.");
        }

        var raw = op.Value;
        if (raw is JsonElement je)
        {
            raw = je.ValueKind == JsonValueKind.String
                ? je.GetString()
                : je.ValueKind == JsonValueKind.Number
                    ? je.GetRawText()
                    : throw new ArgumentException("Registry write requires an integer.");
        }

        // Only integral primitives and strings reach the converter. A string can still fail there
        // with FormatException, e.g. a JSON number 1.5 arrives as the text "1.5".
        if (raw is not (int or uint or long or ulong or short or ushort or byte or sbyte or string))
            throw new ArgumentException("Registry write requires an integer.");

        return ConvertToDWord(raw);
    }

    /// <summary>
    /// Converts an operation value to the CLR type the registry expects for kind, sending JSON
    /// input to the JSON path. For non-JSON input, a Binary or MultiString value of the wrong type
    /// becomes an empty array rather than failing. Other kinds fall back to the value's text.
    /// </summary>
    internal static object ConvertRegistryValue(object? value, RegistryValueKind kind)
    {
        if (value is JsonElement je)
            return ConvertRegistryValueFromJson(je, kind);

        return kind switch
        {
            RegistryValueKind.DWord => ConvertToDWord(value),
            RegistryValueKind.QWord => Convert.ToInt64(value),
            RegistryValueKind.Binary => value as byte[] ?? Array.Empty<byte>(),
            RegistryValueKind.MultiString => value as string[] ?? Array.Empty<string>(),
            _ => value?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// QWord takes a number or a numeric string, and MultiString takes each array element's string.
    /// Binary decodes a base64 string. For other kinds, booleans become "1" or "0" and numbers keep
    /// their raw JSON text, so 1.50 stays "1.50".
    /// </summary>
    internal static object ConvertRegistryValueFromJson(JsonElement je, RegistryValueKind kind)
    {
        return kind switch
        {
            RegistryValueKind.DWord => ConvertJsonToDWord(je),
            RegistryValueKind.QWord => je.ValueKind == JsonValueKind.Number ? je.GetInt64() : long.Parse(je.GetString() ?? "0"),
            RegistryValueKind.MultiString => je.ValueKind == JsonValueKind.Array
                ? je.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToArray()
                : Array.Empty<string>(),
            RegistryValueKind.Binary => je.ValueKind == JsonValueKind.String
                ? Convert.FromBase64String(je.GetString() ?? string.Empty)
                : Array.Empty<byte>(),
            _ => je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? string.Empty,
                JsonValueKind.Number => je.GetRawText(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => je.GetRawText()
            }
        };
    }

    /// <summary>
    /// Collapses each whitespace run to one space, then trims and lowercases, e.g. " NETSH
    /// int\tip " becomes "netsh int ip". This gives one form for comparisons that ignore spacing
    /// and case.
    /// </summary>
    internal static string NormalizeCommand(string? value)
    {
        value ??= string.Empty;
        value = Regex.Replace(value, "\\s+", " ").Trim();
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Counts leaf operations. An operation with a Setting is replaced by that nested Setting,
    /// recursively, so a chain of nested settings counts once. Each null entry counts as one, and a
    /// null sequence gives 0.
    /// </summary>
    internal static int CountOperations(IEnumerable<TweakOperation>? operations)
    {
        if (operations is null) return 0;
        var count = 0;
        foreach (var operation in operations)
        {
            if (operation?.Setting is not null)
            {
                count += CountOperations(new[] { operation.Setting });
            }
            else
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Accepts only "high" and "normal", in any case and trimmed. It returns them in the casing of
    /// the ProcessPriorityClass member names that the script appends.
    /// </summary>
    internal static string NormalizeProcessPriorityClass(string? value)
    {
        value = (value ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            "high" => "High",
            "normal" => "Normal",
            _ => throw new ArgumentException("Unsupported process priority class: " + value)
        };
    }

    /// <summary>
    /// Builds a one-line PowerShell script that finds the service by name through Win32_Service and
    /// sets its host process's priority class. The script throws if the service is missing or has
    /// no running process.
    /// </summary>
    internal static string BuildServiceHostPriorityScript(string serviceName, string priorityClass)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
            throw new ArgumentException("Service name is required.", nameof(serviceName));

        // Single quotes are doubled because the name is embedded inside single-quoted PowerShell
        // literals.
        var escapedServiceName = serviceName.Replace("'", "''");
        // Validated here so that only High or Normal, never caller text, is appended unquoted to
        // the enum reference at the end of the script.
        var resolvedPriorityClass = NormalizeProcessPriorityClass(priorityClass);
        return $"$service = Get-CimInstance Win32_Service -Filter 'Name=''{escapedServiceName}''' -ErrorAction Stop; " +
            $"if (-not $service) {{ throw 'Service {escapedServiceName} was not found.' }}; " +
            $"if ($service.ProcessId -le 0) {{ throw 'Service {escapedServiceName} is not running.' }}; " +
            "$process = Get-Process -Id $service.ProcessId -ErrorAction Stop; " +
            "$process.PriorityClass = [System.Diagnostics.ProcessPriorityClass]::" + resolvedPriorityClass;
    }

    /// <summary>
    /// The type name is trimmed and lowercased before matching; any other name, or null, is
    /// unsupported.
    /// </summary>
    internal static bool IsSupportedOperationType(string? type)
    {
        return (type ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "netsh" or "registry" or "service" or "service-host-priority" or "qos" or "task" or "ipconfig" or "powershell" => true,
            _ => false
        };
    }

    internal static bool IsNetworkAdapterPowerSavingValue(string valueName)
    {
        return NetworkAdapterPowerValues.Contains(valueName);
    }

    /// <summary>
    /// The path is trimmed and '/' becomes '\' before the check. It must then start with an HKLM or
    /// HKCU root, in long or short form, followed by a backslash. A bare "HKLM" or a relative path
    /// is rejected.
    /// </summary>
    internal static bool HasExplicitRegistryRoot(string? keyPath)
    {
        var normalized = (keyPath ?? string.Empty).Trim().Replace('/', '\\').Trim('\\');
        return normalized.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a key path to the concrete keys to write and checks each one against the allowlist;
    /// on failure targetPaths is empty and reason says why. Power-saving values aimed at the Tcpip
    /// interface {nic} template go to every supplied adapter class key. Other paths have {nic}
    /// replaced by nicId.
    /// </summary>
    internal static bool TryBuildRegistryTargetPaths(
        string? keyPath,
        string? valueName,
        string? nicId,
        IReadOnlyCollection<string> adapterClassKeyPaths,
        out List<string> targetPaths,
        out string reason)
    {
        targetPaths = new List<string>();
        reason = string.Empty;

        if (!HasExplicitRegistryRoot(keyPath))
        {
            reason = "Registry path must include an explicit root.";
            return false;
        }

        // Power-saving values live on adapter class keys, not on Tcpip interface keys. So the
        // template path is swapped for adapterClassKeyPaths instead of being filled with nicId.
        if (IsNetworkAdapterPowerSavingValue(valueName ?? string.Empty) && IsTcpipInterfaceTemplatePath(keyPath ?? string.Empty))
        {
            if (adapterClassKeyPaths.Count == 0)
            {
                reason = "No active network adapter registry key found for power saving operation.";
                return false;
            }

            // All or nothing: one key not on the allowlist clears the paths already added and
            // fails the whole operation.
            foreach (var resolvedPath in adapterClassKeyPaths)
            {
                if (!IsAllowedRegistryTarget(resolvedPath, valueName ?? string.Empty))
                {
                    reason = "Resolved network adapter registry key is not whitelisted.";
                    targetPaths.Clear();
                    return false;
                }

                targetPaths.Add(resolvedPath);
            }

            return true;
        }

        var normalizedPath = keyPath ?? string.Empty;
        // The placeholder is matched case-insensitively. A nicId in braced GUID form yields an
        // interface key that the check below can accept; a nicId in any other form fails it.
        if (normalizedPath.Contains("{nic}", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(nicId))
            {
                reason = "No active primary NIC found.";
                return false;
            }

            normalizedPath = normalizedPath.Replace("{nic}", nicId, StringComparison.OrdinalIgnoreCase);
        }

        // The allowlist check runs after substitution so it sees the real key, not the template.
        if (!IsAllowedRegistryTarget(normalizedPath, valueName ?? string.Empty))
        {
            reason = "Registry path and value combination is not whitelisted.";
            return false;
        }

        targetPaths.Add(normalizedPath);
        return true;
    }

    /// <summary>
    /// Checks the normalized path in three tiers. A Tcpip interface key named by a braced GUID
    /// allows only the interface values. A four-digit adapter class key allows only the
    /// power-saving values. Otherwise the path must equal an allowlist key exactly, and that key's
    /// own value set decides.
    /// </summary>
    internal static bool IsAllowedRegistryTarget(string? keyPath, string valueName)
    {
        var normalizedPath = NormalizeRegistryPathForComparison(keyPath);

        if (IsTcpipInterfacePath(normalizedPath))
            return InterfaceRegistryValues.Contains(valueName);

        if (IsNetworkAdapterClassPath(normalizedPath))
            return NetworkAdapterPowerValues.Contains(valueName);

        // Linear scan because the dictionary keys are stored un-normalized; each key is normalized
        // before comparing. For example, a request for
        // HKLM/SYSTEM/CurrentControlSet/Services/Dnscache/Parameters matches the Dnscache entry.
        foreach (var pair in RegistryPathValueAllowlist)
        {
            if (NormalizeRegistryPathForComparison(pair.Key) == normalizedPath)
                return pair.Value.Contains(valueName);
        }

        return false;
    }

    /// <summary>
    /// Path-independent check: true if the value name appears in any allowlist set, whichever key
    /// that set belongs to.
    /// </summary>
    internal static bool IsAllowedRegistryValue(string valueName)
    {
        return InterfaceRegistryValues.Contains(valueName)
            || NetworkAdapterPowerValues.Contains(valueName)
            || RegistryPathValueAllowlist.Values.Any(values => values.Contains(valueName));
    }

    /// <summary>
    /// True only when source port, destination port and throttle rate are all the "-" marker; a
    /// single real value in any of them gives false.
    /// </summary>
    internal static bool IsQosDeleteOperation(TweakOperation op)
    {
        return IsDeleteMarker(op.SourcePort)
            && IsDeleteMarker(op.DestinationPort)
            && IsDeleteMarker(op.ThrottleRate);
    }

    /// <summary>
    /// Turns a QoS operation into a New-NetQosPolicy command only if every field matches a fixed
    /// contract. The rules are: a known policy name, a wildcard or empty protocol, the executable
    /// paired with that name, a wildcard source port, destination port 25565, DSCP 63, and a
    /// throttle rate consistent with the name. Fields are checked in that order, and the first
    /// failure sets reason.
    /// </summary>
    internal static bool TryBuildNewNetQosPolicyCommand(
        TweakOperation op,
        out string command,
        out string reason,
        long? linkSpeedBitsPerSecond = null)
    {
        command = string.Empty;
        reason = string.Empty;

        var policyName = op.Name ?? string.Empty;
        if (!AllowedQosPolicyTargets.ContainsKey(policyName))
        {
            reason = "QoS policy name is not whitelisted.";
            return false;
        }

        var protocol = (op.Protocol ?? "*").Trim();
        if (!string.IsNullOrWhiteSpace(protocol) && protocol != "*")
        {
            reason = "QoS protocol is not whitelisted.";
            return false;
        }

        // An empty AppName becomes "*", which never equals a paired executable, so AppName is in
        // effect required.
        var appName = string.IsNullOrWhiteSpace(op.AppName) ? "*" : op.AppName.Trim();
        var expectedExe = AllowedQosPolicyTargets[policyName];
        if (!appName.Equals(expectedExe, StringComparison.OrdinalIgnoreCase))
        {
            reason = "QoS application target must be " + expectedExe + " for this policy.";
            return false;
        }
        var sourcePort = string.IsNullOrWhiteSpace(op.SourcePort) ? "*" : op.SourcePort.Trim();
        var destinationPort = string.IsNullOrWhiteSpace(op.DestinationPort) ? "*" : op.DestinationPort.Trim();
        // Names ending in " throttle" must carry a percentage from 1 to 99; other names must carry
        // "-1", meaning no throttle.
        var isThrottlePolicy = policyName.EndsWith(" throttle", StringComparison.OrdinalIgnoreCase);

        if (sourcePort != "*")
        {
            reason = "QoS source port must be a wildcard (the client sends from an ephemeral port).";
            return false;
        }

        if (!destinationPort.Equals("25565", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Minecraft QoS policies must target destination port 25565.";
            return false;
        }

        if (!TryResolveQosDscpValue(op, out var dscpValue) || dscpValue != 63)
        {
            reason = "QoS DSCP value must be 63 for the Minecraft policies.";
            return false;
        }

        // Only the exact string "-1" counts as the no-throttle arm. NumberStyles.None rejects
        // signs, spaces and decimals, so "+25" and " 25" fail, and so does a null rate.
        var isThrottleArm = string.Equals(op.ThrottleRate, "-1", StringComparison.Ordinal);
        if (!isThrottleArm)
        {
            if (!int.TryParse(op.ThrottleRate, NumberStyles.None, CultureInfo.InvariantCulture, out var rate)
                || rate < 1 || rate > 99
                || !isThrottlePolicy)
            {
                reason = "QoS throttle does not match the API contract.";
                return false;
            }
        }
        else if (isThrottlePolicy)
        {
            reason = "QoS throttle does not match the API contract.";
            return false;
        }

        var commandBuilder = new StringBuilder();
        commandBuilder.Append($"New-NetQosPolicy -Name {QuotePowerShellString(policyName)}");
        commandBuilder.Append($" -AppPathNameMatchCondition {QuotePowerShellString(appName)}");
        commandBuilder.Append(" -IPDstPortMatchCondition 25565");
        // The protocol is emitted as Both, since the only accepted input protocol is the wildcard.
        commandBuilder.Append(" -IPProtocolMatchCondition Both");
        // Only throttle policies reach this point with a positive rate. "-1" parses but is not
        // positive, so no throttle parameter is added for it.
        if (long.TryParse(op.ThrottleRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var throttleRate)
            && throttleRate > 0)
        {
            // ThrottleRateActionBitsPerSecond is in BITS per second. The
            // throttle rate is therefore computed against the physical link
            // speed (NetworkInterface.Speed, which is bits per second), not
            // the usable data rate.
            var linkSpeed = linkSpeedBitsPerSecond ?? 1_000_000_000L;
            // Without a caller-supplied speed, the fastest interface that is up, not loopback and
            // reports a speed is used. If none qualify, or enumeration throws, the 1 Gb/s default
            // stays.
            if (!linkSpeedBitsPerSecond.HasValue)
            {
                try
                {
                    linkSpeed = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                            && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && ni.Speed > 0)
                        .Select(ni => ni.Speed)
                        .DefaultIfEmpty(1_000_000_000L)
                        .Max();
                }
                catch
                {
                }
            }

            // Only a caller-supplied value can be zero or negative here, since the enumeration
            // keeps only Speed > 0.
            if (linkSpeed <= 0)
            {
                reason = "Invalid link speed.";
                return false;
            }

            // Decimal keeps the percentage exact, e.g. 25 on 1_000_000_000 gives 250_000_000. The
            // floor of 1 keeps a tiny link speed from producing a zero rate.
            var throttledBits = Math.Max(1L, (long)(linkSpeed * (throttleRate / 100m)));
            commandBuilder.Append($" -ThrottleRateActionBitsPerSecond {throttledBits}");
        }
        // dscpValue is always 63 here, because any other value returned false earlier.
        commandBuilder.Append($" -DSCPAction {dscpValue}");

        command = commandBuilder.ToString();
        return true;
    }

    internal static bool IsAllowedQosPolicyName(string? policyName)
    {
        return AllowedQosPolicyTargets.ContainsKey(policyName ?? string.Empty);
    }

    /// <summary>
    /// Returns the executable paired with the policy name, or an empty string for an unknown or
    /// null name.
    /// </summary>
    internal static string ExpectedQosAppName(string? policyName)
    {
        return AllowedQosPolicyTargets.TryGetValue(policyName ?? string.Empty, out var executable)
            ? executable
            : string.Empty;
    }

    /// <summary>
    /// SilentlyContinue plus exit 0 make removal succeed even when the policy does not exist, so a
    /// delete can be repeated.
    /// </summary>
    internal static string BuildRemoveNetQosPolicyCommand(string policyName)
    {
        return "Remove-NetQosPolicy -Name " + QuotePowerShellString(policyName) + " -ErrorAction SilentlyContinue; exit 0";
    }

    /// <summary>
    /// Values allowed on Tcpip interface keys named by a braced GUID. Like the other value sets, it
    /// compares names case-insensitively.
    /// </summary>
    private static readonly HashSet<string> InterfaceRegistryValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "TcpAckFrequency", "TcpDelAckTicks", "TCPNoDelay", "MTU", "TcpInitialRTT",
    };

    /// <summary>
    /// Values allowed on four-digit adapter class keys. These names also trigger redirecting the
    /// {nic} template path to the adapter class keys.
    /// </summary>
    private static readonly HashSet<string> NetworkAdapterPowerValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "*EEE", "*GreenEthernet", "*PowerSavingMode", "*GigabitLite", "*FlowControl",
        "MIMOPowerSaveMode", "PowerSavingMode", "EnableGreenEthernet", "PnPCapabilities",
    };

    /// <summary>
    /// Maps each allowed QoS policy name, case-insensitively, to the only executable it may match.
    /// The " throttle" suffix selects the rate-limited variant.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedQosPolicyTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["minecraft"] = "minecraft.exe",
        ["minecraft throttle"] = "minecraft.exe",
        ["minecraft-java"] = "javaw.exe",
        ["minecraft-java throttle"] = "javaw.exe",
    };

    /// <summary>
    /// Fixed keys, each with the value names it allows. Keys are matched only after both sides are
    /// normalized, so this spelling is just a reference form.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> RegistryPathValueAllowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched"] = new(StringComparer.OrdinalIgnoreCase) { "NonBestEffortLimit" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters"] = new(StringComparer.OrdinalIgnoreCase) { "Tcp1323Opts", "GlobalMaxTcpWindowSize", "TcpWindowSize", "MaxUserPort", "TcpTimedWaitDelay", "DefaultTTL", "SackOpts", "EnablePMTUDiscovery", "EnableICMPRedirect", "EnablePMTUBHDetect", "TcpMaxConnectRetransmissions", "KeepAliveTime", "KeepAliveInterval", "MinRtoMs" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters"] = new(StringComparer.OrdinalIgnoreCase) { "IRPStackSize", "SizReqBuf", "Size" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\ServiceProvider"] = new(StringComparer.OrdinalIgnoreCase) { "DnsPriority", "HostsPriority", "LocalPriority", "NetbtPriority" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management"] = new(StringComparer.OrdinalIgnoreCase) { "DisablePagingExecutive", "LargeSystemCache" },
        ["HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile"] = new(StringComparer.OrdinalIgnoreCase) { "SystemResponsiveness", "NetworkThrottlingIndex" },
        ["HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection"] = new(StringComparer.OrdinalIgnoreCase) { "AllowTelemetry", "DoNotShowFeedbackNotifications" },
        ["HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\MSMQ\\Parameters"] = new(StringComparer.OrdinalIgnoreCase) { "TCPNoDelay" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Winsock"] = new(StringComparer.OrdinalIgnoreCase) { "UseDelayedAcceptance", "MaxSockAddrLength", "MinSockAddrLength" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\QoS"] = new(StringComparer.OrdinalIgnoreCase) { "Do not use NLA" },
        ["HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters"] = new(StringComparer.OrdinalIgnoreCase) { "NegativeCacheTime", "NegativeSOACacheTime", "NetFailureCacheTime" },
    };

    /// <summary>
    /// Matches only the literal template path ending in {nic}. Any case is accepted, as are HKLM,
    /// slashes and doubled separators.
    /// </summary>
    private static bool IsTcpipInterfaceTemplatePath(string keyPath)
    {
        var normalized = NormalizeRegistryPathForComparison(keyPath);
        return normalized.Equals(NormalizeRegistryPathForComparison("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{nic}"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects an already normalized path. The part after the Interfaces prefix must be exactly one
    /// braced GUID, so deeper subkeys and bare GUIDs are rejected.
    /// </summary>
    private static bool IsTcpipInterfacePath(string normalizedPath)
    {
        var prefix = NormalizeRegistryPathForComparison("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces") + "\\";
        if (!normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var guidPart = normalizedPath[prefix.Length..].Trim('\\');
        return Guid.TryParseExact(guidPart, "B", out _);
    }

    /// <summary>
    /// Accepts the adapter class under either CurrentControlSet or ControlSet001.
    /// </summary>
    private static bool IsNetworkAdapterClassPath(string normalizedPath)
    {
        var prefix = NormalizeRegistryPathForComparison($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{NetworkAdapterClassGuid}") + "\\";
        var legacyPrefix = NormalizeRegistryPathForComparison($"HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Control\\Class\\{NetworkAdapterClassGuid}") + "\\";

        return IsNetworkAdapterClassPathWithPrefix(normalizedPath, prefix)
            || IsNetworkAdapterClassPathWithPrefix(normalizedPath, legacyPrefix);
    }

    /// <summary>
    /// The part after the prefix must be exactly four digits, e.g. ...\0007. The class key itself
    /// and deeper subkeys such as ...\0007\Ndi do not match.
    /// </summary>
    private static bool IsNetworkAdapterClassPathWithPrefix(string normalizedPath, string normalizedPrefix)
    {
        if (!normalizedPath.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var suffix = normalizedPath[normalizedPrefix.Length..].Trim('\\');
        return Regex.IsMatch(suffix, "^\\d{4}$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Produces the comparison form used by every path check. It trims, turns '/' into '\', strips
    /// outer backslashes, expands HKLM and HKCU, collapses backslash runs and uppercases. For
    /// example, "hklm/System//Foo/" becomes "HKEY_LOCAL_MACHINE\SYSTEM\FOO".
    /// </summary>
    internal static string NormalizeRegistryPathForComparison(string? keyPath)
    {
        var normalized = (keyPath ?? string.Empty).Trim().Replace('/', '\\').Trim('\\');
        if (normalized.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
            normalized = "HKEY_LOCAL_MACHINE\\" + normalized[5..];
        else if (normalized.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
            normalized = "HKEY_CURRENT_USER\\" + normalized[5..];

        return Regex.Replace(normalized, "\\\\+", "\\").ToUpperInvariant();
    }

    /// <summary>
    /// Reduces supported numbers to a signed 32-bit DWORD, keeping the bit pattern for values in
    /// the unsigned range. For example, 3_000_000_000L is outside int but inside uint, so it
    /// becomes -1_294_967_296. Longs and ulongs outside those ranges, and other types, fall to
    /// Convert.ToInt32, which throws on overflow.
    /// </summary>
    private static int ConvertToDWord(object? value)
    {
        return value switch
        {
            JsonElement je => ConvertJsonToDWord(je),
            int i => i,
            uint u => (int)u,
            long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
            long l when l is >= 0 and <= uint.MaxValue => (int)(uint)l,
            ulong ul when ul <= uint.MaxValue => (int)(uint)ul,
            string s => ConvertStringToDWord(s),
            _ => Convert.ToInt32(value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// JSON numbers try int first, then uint kept by bit pattern, so 4294967295 yields -1.
    /// Everything else, including non-integral numbers, is parsed as text and may throw
    /// FormatException.
    /// </summary>
    private static int ConvertJsonToDWord(JsonElement je)
    {
        if (je.ValueKind == JsonValueKind.Number)
        {
            if (je.TryGetInt32(out var value))
                return value;

            if (je.TryGetUInt32(out var unsigned))
                return (int)unsigned;
        }

        var text = je.ValueKind == JsonValueKind.String ? je.GetString() ?? "0" : je.GetRawText();
        return ConvertStringToDWord(text);
    }

    /// <summary>
    /// Accepts "0x"-prefixed hex of up to eight digits, signed decimal, or unsigned decimal above
    /// the int range, all returned as the 32-bit pattern. For example, "0x10" gives 16, and both
    /// "0xFFFFFFFF" and "4294967295" give -1.
    /// </summary>
    private static int ConvertStringToDWord(string value)
    {
        var normalized = value.Trim();
        // If the digits after "0x" are not valid hex, the text falls through to the decimal
        // parses. Those also fail on the prefix, so the call ends in FormatException.
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            uint.TryParse(normalized[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexValue))
        {
            return (int)hexValue;
        }

        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
            return intValue;

        if (uint.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uintValue))
            return (int)uintValue;

        throw new FormatException("Invalid DWORD value: " + value);
    }

    /// <summary>
    /// Takes the DSCP from the first source that yields an integer: a positive Priority, then
    /// DcspValue, then the text of Value. A Priority of zero or less counts as unset.
    /// </summary>
    private static bool TryResolveQosDscpValue(TweakOperation op, out int dscpValue)
    {
        if (op.Priority > 0)
        {
            dscpValue = op.Priority;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(op.DcspValue) &&
            int.TryParse(op.DcspValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out dscpValue))
        {
            return true;
        }

        if (op.Value is not null &&
            int.TryParse(op.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dscpValue))
        {
            return true;
        }

        dscpValue = 0;
        return false;
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles any embedded ones, e.g. O'Neil becomes
    /// 'O''Neil'; null becomes ''.
    /// </summary>
    private static string QuotePowerShellString(string? value)
    {
        return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }
}
