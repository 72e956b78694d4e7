/*
 * Runs a list of tweak operations one at a time, giving each a result whose status is applied,
 * blocked, failed or not-applicable, and totals these into a report. Each operation is first
 * unwrapped through its Setting chain and then routed by its lowercased type to a stage. Most
 * stages capture the current state through the backup service before they write registry values,
 * run netsh, reconfigure a service, set a service host's priority or change a QoS policy. Adapter
 * power operations instead go to a NetworkPowerCoordinator, which is prepared once before the
 * loop. Reset restores a pending adapter change first and then the backup snapshot, and merges
 * both into one report.
 */
using System.Text.Json;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

/// <summary>
/// Applies a profile of tweak operations stage by stage, capturing every original value through the backup
/// service before it changes it, and puts everything back on reset.
/// </summary>
public class NetworkTweaker : INetworkTweaker
{
    /// <summary>
    /// The {nic} placeholder makes ApplyRegistryAsync look up the active adapter id before it
    /// builds the real target paths.
    /// </summary>
    private const string InterfaceTemplatePath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{nic}";

    /// <summary>
    /// ApplyTcpOptimizationsAsync applies these as netsh operations. Each one starts with 'int tcp
    /// set global ', so ApplyNetshAsync hands it to the backup service's global TCP path instead of
    /// running netsh directly.
    /// </summary>
    private static readonly string[] TcpOptimizationCommands =
    [
        "int tcp set global autotuninglevel=normal",
        "int tcp set global rss=enabled",
        "int tcp set global rsc=disabled",
        "int tcp set global ecncapability=disabled",
        "int tcp set global timestamps=disabled"
    ];

    /// <summary>
    /// DWORD values that ApplyRegistryTweaksAsync writes under the interface template, one registry
    /// operation per entry.
    /// </summary>
    private static readonly (string ValueName, int Value)[] InterfaceRegistryTweaks =
    [
        ("TcpAckFrequency", 1),
        ("TCPNoDelay", 1),
        ("TcpDelAckTicks", 0)
    ];

    private readonly ILogger<NetworkTweaker> _logger;
    private readonly IRegistryManager _registryManager;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IServiceOptimizer _serviceOptimizer;
    private readonly IBackupService _backupService;
    /// <summary>
    /// Built in the constructor from the same registry manager. It holds the pending adapter power
    /// change that reset and HasActiveOptimizations consult.
    /// </summary>
    private readonly INetworkPowerCoordinator _networkPower;

    public NetworkTweaker(
        ILogger<NetworkTweaker> logger,
        IRegistryManager registryManager,
        ICommandExecutor commandExecutor,
        IServiceOptimizer serviceOptimizer,
        IBackupService backupService)
    {
        _logger = logger;
        _registryManager = registryManager;
        _commandExecutor = commandExecutor;
        _serviceOptimizer = serviceOptimizer;
        _backupService = backupService;
        _networkPower = new NetworkPowerCoordinator(registryManager);
    }

    /// <summary>
    /// True while a backup snapshot is active or an adapter power change is waiting to be restored,
    /// which is when reset has something to undo.
    /// </summary>
    public bool HasActiveOptimizations => _backupService.HasActiveSnapshot || _networkPower.HasPending;

    /// <summary>
    /// This overload treats a network interruption as not confirmed.
    /// </summary>
    public Task<ProfileExecutionReport> ApplyProfileAsync(List<TweakOperation> operations)
        => ApplyProfileAsync(operations, false);

    public async Task<ProfileExecutionReport> ApplyProfileAsync(List<TweakOperation> operations, bool networkInterruptionConfirmed)
    {
        var report = new ProfileExecutionReport { Requested = NetworkTweakerPureHelpers.CountOperations(operations) };
        // A null list gives no steps. Each step is the innermost Setting of its operation, or null
        // if the entry itself was null.
        var steps = (operations ?? []).Select(Resolve).ToList();

        // The adapter is prepared before anything changes, so a missing confirmation leaves the machine untouched.
        string? adapterId = null;
        Exception? adapterError = null;
        // Preparation runs only when some step is an adapter power operation. A
        // confirmation-required exception is not caught, so it aborts the whole profile before any
        // step runs. Any other preparation error is held and rethrown on each power step.
        if (steps.Any(step => step is not null && NetworkPowerCoordinator.IsLegacyPowerOperation(step)))
        {
            try
            {
                adapterId = await _networkPower.PrepareAsync(networkInterruptionConfirmed);
            }
            catch (Exception ex) when (ex is not NetworkInterruptionConfirmationRequiredException)
            {
                adapterError = ex;
            }
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var operation = steps[index];
            // The type is trimmed and lowercased here. The stage switch and the type:identifier
            // string recorded with the backup service both use this form.
            var result = new OperationExecutionResult { Index = index, Type = operation?.Type?.Trim().ToLowerInvariant() };
            try
            {
                // A null or unsupported operation is blocked rather than failed, and nothing on
                // the machine is touched.
                if (operation is null || !NetworkTweakerPureHelpers.IsSupportedOperationType(operation.Type))
                {
                    Block(result, "Operation type is not supported.");
                }
                else if (NetworkPowerCoordinator.IsLegacyPowerOperation(operation))
                {
                    // All power operations are reported under one type and are identified by Name,
                    // else ValueName, else empty text.
                    result.Type = "adapter-power";
                    result.Identifier = operation.Name ?? operation.ValueName ?? string.Empty;
                    if (adapterError is not null)
                    {
                        // Rethrowing the held preparation error sends this step to the catch
                        // below, so every power step fails with the same message.
                        throw adapterError;
                    }

                    // A null id after preparation succeeded means no adapter qualified, so the
                    // step is not-applicable rather than failed.
                    if (adapterId is null)
                    {
                        result.Status = "not-applicable";
                        result.Reason = "No qualified network adapter supports this power setting.";
                    }
                    else
                    {
                        await _networkPower.ApplyAsync(adapterId);
                    }
                }
                else
                {
                    await ApplyStageAsync(operation, result);
                }

                // An empty Status means the stage succeeded, and only then is the type:identifier
                // pair recorded with the backup service. Blocked and not-applicable results keep
                // their status and are not recorded. If recording throws, the catch replaces
                // applied with failed.
                if (result.Status.Length == 0)
                {
                    result.Status = "applied";
                    await _backupService.RecordAppliedOperationAsync($"{result.Type}:{result.Identifier}");
                }
            }
            catch (Exception ex)
            {
                // Any exception from a stage becomes a failed result carrying its message, and the
                // loop moves on to the next operation.
                _logger.LogWarning("Operation {Index} ({Type}) failed: {Reason}", index, result.Type, ex.Message);
                result.Status = "failed";
                result.Reason = ex.Message;
            }

            report.Results.Add(result);
        }

        // Each result ends with exactly one of the four statuses, so these counts add up to the
        // number of results.
        report.Applied = report.Results.Count(result => result.Status == "applied");
        report.Blocked = report.Results.Count(result => result.Status == "blocked");
        report.Failed = report.Results.Count(result => result.Status == "failed");
        report.NotApplicable = report.Results.Count(result => result.Status == "not-applicable");
        _logger.LogInformation(
            "Profile applied. Requested={Requested}, Applied={Applied}, Blocked={Blocked}, Failed={Failed}, NotApplicable={NotApplicable}",
            report.Requested, report.Applied, report.Blocked, report.Failed, report.NotApplicable);
        return report;
    }

    /// <summary>
    /// This overload treats a network interruption as not confirmed.
    /// </summary>
    public Task<ResetExecutionReport> ResetTcpOptimizationsAsync() => ResetTcpOptimizationsAsync(false);

    public async Task<ResetExecutionReport> ResetTcpOptimizationsAsync(bool networkInterruptionConfirmed)
    {
        // Restoring a pending adapter change needs the caller's confirmation. Without it, reset
        // throws before anything is restored.
        var adapterPending = _networkPower.HasPending;
        if (adapterPending && !networkInterruptionConfirmed)
        {
            throw new NetworkInterruptionConfirmationRequiredException();
        }

        // With no pending adapter change and no snapshot, the returned report only sets
        // SnapshotMissing.
        if (!adapterPending && !_backupService.HasActiveSnapshot)
        {
            _logger.LogInformation("No rollback snapshot found; nothing to reset.");
            return new ResetExecutionReport { SnapshotMissing = true };
        }

        var adapterResult = new OperationExecutionResult { Type = "adapter-power", Identifier = "adapter-power" };
        if (adapterPending)
        {
            try
            {
                // The adapter is restored first, and its failure is caught, so the snapshot
                // restore below still runs.
                await _networkPower.RestoreAsync(true);
                adapterResult.Status = "succeeded";
                adapterResult.Reason = "Restored adapter power setting.";
            }
            catch (Exception ex)
            {
                adapterResult.Status = "failed";
                adapterResult.Reason = ex.Message;
            }
        }

        // When only the adapter change was pending, an empty report is created so the adapter
        // result can still be appended.
        var report = _backupService.HasActiveSnapshot
            ? await _backupService.RestoreSnapshotAsync(_registryManager, _commandExecutor, _serviceOptimizer)
            : new ResetExecutionReport();
        if (adapterPending)
        {
            // The adapter result takes the next index after the snapshot results, because
            // Attempted is incremented after the assignment. For example, with 3 snapshot items it
            // gets index 3 and Attempted becomes 4.
            adapterResult.Index = report.Attempted++;
            if (adapterResult.Status == "failed")
            {
                report.Failed++;
            }
            else
            {
                report.Succeeded++;
            }

            report.Results.Add(adapterResult);
        }

        _logger.LogInformation(
            "Reset finished. Attempted={Attempted}, Succeeded={Succeeded}, Failed={Failed}",
            report.Attempted, report.Succeeded, report.Failed);
        return report;
    }

    public async Task ApplyTcpOptimizationsAsync()
    {
        // Each built-in command becomes a netsh operation, so it goes through the same backup and
        // blocking rules as a user profile.
        var report = await ApplyProfileAsync(TcpOptimizationCommands
            .Select(command => new TweakOperation { Type = "netsh", Value = command })
            .ToList());
        _logger.LogInformation("Built-in TCP optimizations: {Applied} of {Requested} applied.", report.Applied, report.Requested);
    }

    public async Task ApplyRegistryTweaksAsync()
    {
        // One registry operation is built per tweak, each of dword type under the {nic} interface
        // template.
        var report = await ApplyProfileAsync(InterfaceRegistryTweaks
            .Select(tweak => new TweakOperation { Type = "registry", Path = InterfaceTemplatePath, Name = tweak.ValueName, RegType = "dword", Value = tweak.Value })
            .ToList());
        _logger.LogInformation("Built-in registry tweaks: {Applied} of {Requested} applied.", report.Applied, report.Requested);
    }

    private async Task ApplyStageAsync(TweakOperation operation, OperationExecutionResult result)
    {
        // Registry, netsh, service, service-host-priority and qos stages capture state through the
        // backup service before they change anything. Task offload is executed by the backup
        // service itself, and ipconfig /flushdns runs with no capture.
        switch (result.Type)
        {
            case "registry":
                await ApplyRegistryAsync(operation, result);
                break;
            case "netsh":
                await ApplyNetshAsync(ValueText(operation), result);
                break;
            case "service":
                // The identifier joins the name as given with the lowercased startup type. For
                // example, Name Foo with Value 'Disabled' gives 'Foo:disabled'.
                var serviceName = operation.Name ?? string.Empty;
                var startupType = ValueText(operation).ToLowerInvariant();
                result.Identifier = $"{serviceName}:{startupType}";
                // The service's state is backed up before its startup type changes. A service set
                // to disabled is also stopped; other startup types leave its running state as it
                // is.
                await _backupService.BackupServiceStateAsync(serviceName, _registryManager, _serviceOptimizer);
                _serviceOptimizer.ConfigureServiceStartup(serviceName, startupType);
                if (startupType == "disabled")
                {
                    _serviceOptimizer.StopService(serviceName);
                }

                break;
            case "service-host-priority":
                result.Identifier = $"{operation.Name}:{ValueText(operation)}";
                var priorityScript = NetworkTweakerPureHelpers.BuildServiceHostPriorityScript(operation.Name ?? string.Empty, ValueText(operation));
                // The host's current priority is captured before the priority script runs.
                await _backupService.CaptureServiceHostPriorityAsync(operation.Name!, _commandExecutor);
                await _commandExecutor.ExecutePowerShellAsync(priorityScript);
                break;
            case "qos":
                await ApplyQosAsync(operation, result);
                break;
            case "task":
                // The trimmed value text both identifies the step and is passed to the backup
                // service's task offload call.
                result.Identifier = $"taskoffload:{ValueText(operation)}";
                await _backupService.ExecuteTaskOffloadAsync(ValueText(operation), _commandExecutor);
                break;
            case "ipconfig":
                result.Identifier = ValueText(operation);
                // Anything other than /flushdns, compared case-insensitively, is blocked. The
                // identifier keeps the text as it was given.
                if (!result.Identifier.Equals("/flushdns", StringComparison.OrdinalIgnoreCase))
                {
                    Block(result, "Only ipconfig /flushdns is allowed.");
                    return;
                }

                await _commandExecutor.ExecuteAsync("ipconfig", "/flushdns");
                break;
            default:
                // Any other supported type is blocked, because no rollback can be captured for it.
                Block(result, "No rollback can be captured for what a free PowerShell script changes.");
                break;
        }
    }

    private async Task ApplyRegistryAsync(TweakOperation operation, OperationExecutionResult result)
    {
        // Path wins over Key and Name over ValueName unless they are blank. A first identifier is
        // set before validation, so a blocked result still names its target.
        var keyPath = string.IsNullOrWhiteSpace(operation.Path) ? operation.Key : operation.Path;
        var valueName = string.IsNullOrWhiteSpace(operation.Name) ? operation.ValueName : operation.Name;
        result.Identifier = $"{keyPath}\\{valueName}";

        // Only a path containing {nic} triggers an adapter lookup. The helper receives the adapter
        // id and its class key, and it either expands the path into targets or returns the reason
        // for the block.
        var nicId = keyPath?.Contains("{nic}", StringComparison.OrdinalIgnoreCase) == true ? FindActiveAdapterId() : null;
        if (!NetworkTweakerPureHelpers.TryBuildRegistryTargetPaths(keyPath, valueName, nicId, FindAdapterClassKeys(nicId), out var targetPaths, out var reason))
        {
            Block(result, reason);
            return;
        }

        // The identifier lists every expanded target with the value name, joined by ';'.
        result.Identifier = string.Join(";", targetPaths.Select(path => $"{path}\\{valueName}"));
        // A delete marker leaves the value null. A DWORD write goes through the helper's
        // validation, and any other kind is converted to that kind.
        var delete = NetworkTweakerPureHelpers.IsDeleteMarker(operation.Value);
        var kind = NetworkTweakerPureHelpers.ParseRegistryValueKind(operation);
        object? value = delete ? null
            : kind == RegistryValueKind.DWord ? NetworkTweakerPureHelpers.ValidateRegistryDwordWrite(operation)
            : NetworkTweakerPureHelpers.ConvertRegistryValue(operation.Value, kind);

        foreach (var path in targetPaths)
        {
            // Each target's prior value is backed up before it changes. A missing value is
            // recorded as not existing, with the kind that is about to be written.
            var exists = _registryManager.TryGetValue(path, valueName!, out var current, out var currentKind);
            await _backupService.BackupRegistryValueState(path, valueName!, current, exists ? currentKind : kind, exists);
            if (delete)
            {
                _registryManager.DeleteValue(path, valueName!);
            }
            else
            {
                _registryManager.SetValue(path, valueName!, value!, kind);
            }
        }
    }

    private async Task ApplyNetshAsync(string command, OperationExecutionResult result)
    {
        // After normalizing, a leading 'netsh ' is stripped so only the arguments remain. For
        // example, a normalized 'netsh int tcp set global rss=enabled' becomes 'int tcp set global
        // rss=enabled'.
        var normalized = NetworkTweakerPureHelpers.NormalizeCommand(command);
        if (normalized.StartsWith("netsh ", StringComparison.Ordinal))
        {
            normalized = normalized["netsh ".Length..];
        }

        result.Identifier = "netsh " + normalized;
        try
        {
            // Rollback is ensured before the command runs. Only the backup service's 'cannot be
            // safely rolled back' error becomes a block; any other exception fails the step.
            await _backupService.EnsureNetshRollbackAsync(normalized, _commandExecutor);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("cannot be safely rolled back", StringComparison.Ordinal))
        {
            Block(result, ex.Message);
            return;
        }

        // Global TCP, supplemental and taskoffload commands are executed by the backup service,
        // and only the text after 'taskoffload=' is passed for the last one. Everything else runs
        // directly as netsh with these arguments.
        if (normalized.StartsWith("int tcp set global ", StringComparison.Ordinal))
        {
            await _backupService.ExecuteTcpGlobalAsync(normalized, _commandExecutor);
        }
        else if (normalized.StartsWith("int tcp set supplemental ", StringComparison.Ordinal))
        {
            await _backupService.ExecuteTcpSupplementalAsync(normalized, _commandExecutor);
        }
        else if (normalized.StartsWith("int ip set global taskoffload=", StringComparison.Ordinal))
        {
            await _backupService.ExecuteTaskOffloadAsync(normalized["int ip set global taskoffload=".Length..], _commandExecutor);
        }
        else
        {
            await _commandExecutor.ExecuteAsync("netsh", normalized);
        }
    }

    private async Task ApplyQosAsync(TweakOperation operation, OperationExecutionResult result)
    {
        var policyName = operation.Name ?? string.Empty;
        string? createCommand = null;
        // A removal is allowed only for an allow-listed name. A creation needs a command the
        // helper accepts. Otherwise the step is blocked before any capture.
        if (NetworkTweakerPureHelpers.IsQosDeleteOperation(operation))
        {
            result.Identifier = $"{policyName}:remove";
            if (!NetworkTweakerPureHelpers.IsAllowedQosPolicyName(policyName))
            {
                Block(result, "QoS policy name is not whitelisted.");
                return;
            }
        }
        else
        {
            result.Identifier = policyName;
            if (!NetworkTweakerPureHelpers.TryBuildNewNetQosPolicyCommand(operation, out var command, out var reason))
            {
                Block(result, reason);
                return;
            }

            createCommand = command;
        }

        // The policy is backed up first. One script then removes the policy, creates it again if a
        // command was built, and prints a marker. Any marker other than the expected one throws,
        // which fails the step.
        await _backupService.BackupQosPolicyAsync(policyName, _commandExecutor);
        var expected = createCommand is null ? "qos-removed" : "qos-created";
        var output = (await _commandExecutor.ExecutePowerShellAsync(QosPolicyProtection.MutationScript(policyName, createCommand))).Trim();
        if (output != expected)
        {
            throw new InvalidOperationException($"QoS policy change was not confirmed: '{output}'");
        }
    }

    private static TweakOperation? Resolve(TweakOperation? operation)
    {
        // Follows the nested Setting links down to the innermost operation; a null input stays
        // null.
        while (operation?.Setting is not null)
        {
            operation = operation.Setting;
        }

        return operation;
    }

    private static string ValueText(TweakOperation operation)
    {
        // A JSON string element yields its content without quotes, and other values use ToString.
        // Null becomes empty text, and the result is trimmed. For example, the JSON string "
        // /flushdns " gives "/flushdns".
        var text = operation.Value is JsonElement { ValueKind: JsonValueKind.String } element
            ? element.GetString()
            : operation.Value?.ToString();
        return (text ?? string.Empty).Trim();
    }

    private static void Block(OperationExecutionResult result, string reason)
    {
        result.Status = "blocked";
        result.Reason = reason;
    }

    /// <summary>The active Ethernet or Wi-Fi adapter with a gateway, as NetworkPowerCoordinator selects it.</summary>
    private static string? FindActiveAdapterId()
    {
        // Returns null when no interface matches. When several match, the first in enumeration
        // order wins.
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(adapter =>
                adapter.OperationalStatus is System.Net.NetworkInformation.OperationalStatus.Up &&
                adapter.NetworkInterfaceType is
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 &&
                adapter.GetIPProperties().GatewayAddresses.Count > 0)
            ?.Id;
    }

    private List<string> FindAdapterClassKeys(string? nicId)
    {
        try
        {
            // No adapter id, or an InvalidOperationException from the inspection, gives an empty
            // list, which is then passed to the path helper.
            return nicId is null ? [] : [NetworkPowerSavingInspection.Inspect(_registryManager, nicId).AdapterPath];
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }
}
