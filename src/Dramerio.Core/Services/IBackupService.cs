/*
 * Defines the contract for recording system state before tweaks change it, saving it, and putting
 * it back later. What it records includes registry values, service states, QoS policies, service
 * host priorities and netsh TCP settings. The registry, command and service helpers are passed in
 * on each call rather than held by the service. A separate initial-state capture and restore pair
 * sits beside the snapshot restore.
 */
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Models;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

public interface IBackupService
{
    /// <summary>True if a snapshot is currently active.</summary>
    bool HasActiveSnapshot { get; }

    Task LoadAsync();
    Task SaveAsync();
    Task BackupRegistryValue(string keyPath, string valueName, object? currentValue, RegistryValueKind valueKind);
    /// <summary>
    /// Unlike BackupRegistryValue, this takes whether the value existed, so a value that was
    /// missing can be recorded as its own state.
    /// </summary>
    Task BackupRegistryValueState(string keyPath, string valueName, object? currentValue, RegistryValueKind valueKind, bool valueExists);
    Task BackupServiceStateAsync(string serviceName, IRegistryManager registryManager, IServiceOptimizer serviceOptimizer);
    Task BackupQosPolicyAsync(string policyName, ICommandExecutor commandExecutor);
    Task BackupServiceHostPriorityAsync(string serviceName, ICommandExecutor commandExecutor);
    /// <summary>
    /// Returns the captured item to the caller instead of only a Task as
    /// BackupServiceHostPriorityAsync does.
    /// </summary>
    Task<ServiceHostPriorityBackupItem> CaptureServiceHostPriorityAsync(string serviceName, ICommandExecutor commandExecutor);
    Task BackupNetshTcpGlobalStateAsync(ICommandExecutor commandExecutor);
    Task BackupNetshTcpSupplementalStateAsync(ICommandExecutor commandExecutor, string template);
    Task EnsureNetshRollbackAsync(string command, ICommandExecutor commandExecutor);
    Task ExecuteTaskOffloadAsync(string value, ICommandExecutor commandExecutor);
    Task ExecuteTcpSupplementalAsync(string command, ICommandExecutor commandExecutor);
    Task ExecuteTcpGlobalAsync(string command, ICommandExecutor commandExecutor);
    Task RecordAppliedOperationAsync(string operation);
    /// <summary>
    /// Only this restore reports its outcome, as a ResetExecutionReport; RestoreAllAsync returns
    /// nothing.
    /// </summary>
    Task<ResetExecutionReport> RestoreSnapshotAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor, IServiceOptimizer serviceOptimizer);
    Task RestoreAllAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor, IServiceOptimizer serviceOptimizer);
    /// <summary>
    /// Pairs with RestoreInitialStateAsync; restoring also takes a service optimizer, which
    /// capturing does not.
    /// </summary>
    Task CaptureInitialStateAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor);
    Task RestoreInitialStateAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor, IServiceOptimizer serviceOptimizer);
}
