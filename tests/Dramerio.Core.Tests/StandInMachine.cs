/*
 * Gives each test an isolated machine state. It copies stubs/machine.json into a new temp folder
 * and points the machine-state, XDG data and config, PowerShell module and PATH variables at that
 * folder and the repository's stubs. It then builds the services under test over one shared
 * Registry and one shared Commands instance. Environment variables are process-wide, so the
 * assembly attribute turns off parallel test runs to keep instances from overwriting each other's
 * settings.
 */
using System.Text.Json.Nodes;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using WindowsHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dramerio.Core.Tests;

/// <summary>
/// A fresh copy of the stand-in Windows machine (stubs/machine.json) for one test, with the stand-in netsh, sc,
/// ipconfig and PowerShell cmdlets on the path and the service's own data folders in a temp directory.
/// </summary>
internal sealed class StandInMachine : IDisposable
{
    /// <summary>
    /// Computed once, when the type is first used, by searching upward from the test binaries.
    /// </summary>
    internal static readonly string RepositoryRoot = FindRepositoryRoot();

    internal StandInMachine()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "local"));
        Directory.CreateDirectory(Path.Combine(Folder, "roaming"));
        File.Copy(Path.Combine(RepositoryRoot, "stubs", "machine.json"), StatePath);
        Environment.SetEnvironmentVariable("DRAMERIO_MACHINE_STATE", StatePath);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "roaming"));
        Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(RepositoryRoot, "stubs", "modules"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var standIns = Path.Combine(RepositoryRoot, "stubs", "bin") + ":" + Path.Combine(RepositoryRoot, ".tools");
        // Prepends only when the prefix is missing, so PATH does not grow with every test. A PATH
        // of "stubs/bin:.tools:/usr/bin" is left unchanged.
        if (!path.StartsWith(standIns, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", standIns + ":" + path);
        }
    }

    /// <summary>
    /// A new GUID per instance gives every test its own folder. The initializer runs before the
    /// constructor body, which relies on it.
    /// </summary>
    internal string Folder { get; } = Path.Combine(Path.GetTempPath(), "dramerio-tests", Guid.NewGuid().ToString("N"));

    internal string StatePath => Path.Combine(Folder, "machine.json");

    internal string AdapterJournalPath => Path.Combine(Folder, "local", "Dramerio", "adapter-power.snapshot.dpapi");

    /// <summary>
    /// Re-read and parsed on each access, so it shows what commands wrote. Edits to the returned
    /// node are not saved.
    /// </summary>
    internal JsonNode State => JsonNode.Parse(File.ReadAllText(StatePath))!;

    internal StateRegistryManager Registry { get; } = new();

    internal CommandExecutor Commands { get; } = new(NullLogger<CommandExecutor>.Instance);

    internal ServiceOptimizer ServiceOptimizer => new(NullLogger<ServiceOptimizer>.Instance, Commands, Registry);

    internal BackupService CreateBackupService(IDataProtectionService? dataProtection = null) =>
        new(NullLogger<BackupService>.Instance, dataProtection ?? new PlainDataProtection(), Path.Combine(Folder, "rollback.snapshot"));

    internal NetworkTweaker CreateTweaker(IBackupService? backupService = null) =>
        new(NullLogger<NetworkTweaker>.Instance, Registry, Commands, ServiceOptimizer, backupService ?? CreateBackupService());

    /// <summary>
    /// A missing key yields null, but a missing section combined with a key throws.
    /// </summary>
    internal string? Netsh(string section, string? key = null) =>
        (key is null ? State["netsh"]![section] : State["netsh"]![section]![key])?.GetValue<string>();

    internal int? RegistryDword(string keyPath, string valueName) =>
        Registry.TryGetValue(keyPath, valueName, out var value, out _) ? (int?)value : null;

    public void Dispose()
    {
        // Deletes recursively, so the copied state and any snapshot files go too.
        Directory.Delete(Folder, true);
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "machine.json")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("The repository root was not found.");
    }
}
