using System.Diagnostics;
using System.Text.Json;
using Dramerio.Core.Models;
using Dramerio.Core.Services;

namespace Dramerio.Core.Tests;

public class NetworkTweakerTests
{
    private const string TcpipParameters = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    /// <summary>
    /// The command is passed as written, with or without a leading "netsh". The profile below uses
    /// both forms.
    /// </summary>
    private static TweakOperation Netsh(string command) => new() { Type = "netsh", Value = command };

    private static TweakOperation DefaultTtl(object value) =>
        new() { Type = "registry", Path = TcpipParameters, Name = "DefaultTTL", RegType = "dword", Value = value };

    [Fact]
    public async Task RunAppliesEveryStageAndStopPutsTheOriginalsBack()
    {
        using var machine = new StandInMachine();
        var tweaker = machine.CreateTweaker();
        var profile = new List<TweakOperation>
        {
            DefaultTtl(JsonDocument.Parse("64").RootElement),
            Netsh("netsh int tcp set global autotuninglevel=restricted"),
            Netsh("int tcp set supplemental template=internet congestionprovider=ctcp"),
            Netsh("int tcp set heuristics enabled"),
            new() { Type = "service", Name = "DiagTrack", Value = "disabled" },
            new() { Type = "service-host-priority", Name = "Dnscache", Value = "High" },
            new() { Type = "qos", Name = "minecraft", AppName = "minecraft.exe", DestinationPort = "25565", ThrottleRate = "-1", Priority = 63 },
            new() { Type = "task", Value = "disabled" },
            new() { Setting = new TweakOperation { Type = "ipconfig", Value = "/flushdns" } }
        };

        var report = await tweaker.ApplyProfileAsync(profile);

        Assert.Equal((9, 9), (report.Requested, report.Applied));
        Assert.Equal(64, machine.RegistryDword(TcpipParameters, "DefaultTTL"));
        Assert.Equal("restricted", machine.Netsh("global", "autotuninglevel"));
        Assert.Equal("ctcp", machine.Netsh("supplemental", "internet"));
        Assert.Equal("enabled", machine.Netsh("heuristics"));
        Assert.Equal("disabled", machine.Netsh("taskoffload"));
        Assert.Equal("stopped", machine.State["services"]!["DiagTrack"]!.GetValue<string>());
        Assert.NotNull(machine.State["qos"]!["minecraft"]);
        // The assert reads this test process's priority class, so the Dnscache priority change
        // shows up here.
        Assert.Equal(ProcessPriorityClass.High, Process.GetCurrentProcess().PriorityClass);
        Assert.True(tweaker.HasActiveOptimizations);

        var reset = await tweaker.ResetTcpOptimizationsAsync();

        Assert.True(reset.Success, string.Join(" ", reset.Results.Select(result => result.Reason)));
        Assert.Equal(128, machine.RegistryDword(TcpipParameters, "DefaultTTL"));
        Assert.Equal("normal", machine.Netsh("global", "autotuninglevel"));
        Assert.Equal("cubic", machine.Netsh("supplemental", "internet"));
        Assert.Equal("disabled", machine.Netsh("heuristics"));
        Assert.Equal("enabled", machine.Netsh("taskoffload"));
        Assert.Equal("running", machine.State["services"]!["DiagTrack"]!.GetValue<string>());
        Assert.Equal(2, machine.RegistryDword(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\DiagTrack", "Start"));
        Assert.Null(machine.State["qos"]!["minecraft"]);
        Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);
        Assert.False(tweaker.HasActiveOptimizations);
    }

    [Fact]
    public async Task RefusedOperationsAreBlockedAndAFailureDoesNotStopTheNextOne()
    {
        using var machine = new StandInMachine();
        var tweaker = machine.CreateTweaker();

        var report = await tweaker.ApplyProfileAsync(
        [
            new() { Type = "format-disk" },
            new() { Type = "registry", Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", Name = "Anything", RegType = "dword", Value = 1 },
            Netsh("int tcp set global autotuninglevel=bogus"),
            new() { Type = "powershell", Value = "Get-Date" },
            new() { Type = "service", Name = "NoSuchService", Value = "disabled" },
            DefaultTtl(64)
        ]);

        // Statuses follow request order. An unknown type, a registry path that is not whitelisted,
        // a bad netsh value and powershell are blocked. The missing service fails, and the last
        // operation still applies.
        Assert.Equal(["blocked", "blocked", "blocked", "blocked", "failed", "applied"], report.Results.Select(result => result.Status));
        Assert.Equal("Registry path and value combination is not whitelisted.", report.Results[1].Reason);
        Assert.Equal((4, 1, 1), (report.Blocked, report.Failed, report.Applied));
        Assert.Equal(64, machine.RegistryDword(TcpipParameters, "DefaultTTL"));
        // Only "service" is listed, because the blocked results are not failures.
        Assert.Equal(["service"], OperationClientResponse.FailedStages(report));
    }

    [Fact]
    public async Task AValueWhoseOriginalCannotBeCapturedIsNotChanged()
    {
        using var machine = new StandInMachine();
        // The real DPAPI cannot protect the snapshot off Windows, so nothing can be captured.
        var tweaker = machine.CreateTweaker(machine.CreateBackupService(new DataProtectionService()));

        var report = await tweaker.ApplyProfileAsync([DefaultTtl(64)]);

        Assert.Equal("failed", report.Results[0].Status);
        // The capture failed, so the value was never changed.
        Assert.Equal(128, machine.RegistryDword(TcpipParameters, "DefaultTTL"));
    }

    [Fact]
    public async Task AStopThatWouldRestartTheAdapterIsRefusedUntilConfirmedAndChangesNothing()
    {
        using var machine = new StandInMachine();
        Directory.CreateDirectory(Path.GetDirectoryName(machine.AdapterJournalPath)!);
        File.WriteAllText(machine.AdapterJournalPath, "pending");
        var tweaker = machine.CreateTweaker();
        await tweaker.ApplyProfileAsync([DefaultTtl(64)]);

        // The refusal comes before any restore, so DefaultTTL is still 64 afterwards.
        await Assert.ThrowsAsync<NetworkInterruptionConfirmationRequiredException>(() => tweaker.ResetTcpOptimizationsAsync(false));
        Assert.Equal(64, machine.RegistryDword(TcpipParameters, "DefaultTTL"));

        // Once confirmed, the reset restores the other values even though the adapter-power stage
        // fails on the "pending" journal.
        var reset = await tweaker.ResetTcpOptimizationsAsync(true);
        Assert.Equal(128, machine.RegistryDword(TcpipParameters, "DefaultTTL"));
        Assert.Equal("failed", reset.Results.Single(result => result.Type == "adapter-power").Status);
    }

    [Fact]
    public async Task AServiceHostPriorityBackedUpByNameIsPutBackAtStop()
    {
        using var machine = new StandInMachine();
        var backupService = machine.CreateBackupService();
        // The snapshot is taken by service name, and the priority is then raised outside the
        // tweaker.
        await backupService.BackupServiceHostPriorityAsync("Dnscache", machine.Commands);
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

        // A fresh tweaker over the same backup service finds the snapshot, restores Normal and
        // clears it.
        var reset = await machine.CreateTweaker(backupService).ResetTcpOptimizationsAsync();

        Assert.True(reset.Success, string.Join(" ", reset.Results.Select(result => result.Reason)));
        Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);
        Assert.False(backupService.HasActiveSnapshot);
    }

    [Fact]
    public async Task AResetWithNothingToUndoReportsTheMissingSnapshotWithoutFailure()
    {
        using var machine = new StandInMachine();

        var reset = await machine.CreateTweaker().ResetTcpOptimizationsAsync();

        // With nothing applied there is no snapshot, and the reset still counts as a success.
        Assert.True(reset.SnapshotMissing);
        Assert.True(reset.Success);
    }

    [Fact]
    public async Task BuiltInTcpOptimizationsShareTheSnapshot()
    {
        using var machine = new StandInMachine();
        var tweaker = machine.CreateTweaker();

        await tweaker.ApplyTcpOptimizationsAsync();
        // The built-in set writes to the same snapshot, so an ordinary reset undoes it.
        Assert.Equal(("disabled", "disabled"), (machine.Netsh("global", "rsc"), machine.Netsh("global", "timestamps")));

        await tweaker.ResetTcpOptimizationsAsync();
        Assert.Equal("enabled", machine.Netsh("global", "rsc"));
    }
}
