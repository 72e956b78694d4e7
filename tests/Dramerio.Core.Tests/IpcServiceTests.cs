using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using WindowsHost;

namespace Dramerio.Core.Tests;

/// <summary>The service as Program starts it, on the stand-ins, reached through its pipe.</summary>
public sealed class IpcServiceTests : IAsyncLifetime
{
    private readonly StandInMachine _machine = new();
    private IHost? _host;

    public async Task InitializeAsync()
    {
        _host = AppBootstrap.CreateHost([], services =>
        {
            services.AddSingleton<IRegistryManager>(_machine.Registry);
            services.AddSingleton<IDataProtectionService, PlainDataProtection>();
        });
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the machine it was built on is disposed.
        await _host!.StopAsync();
        _host.Dispose();
        _machine.Dispose();
    }

    private static async Task<JsonNode[]> SendAsync(params string[] lines)
    {
        // The pipe name must match the one the service listens on. ConnectAsync throws a
        // TimeoutException after 10 seconds if nothing answers.
        await using var pipe = new NamedPipeClientStream(".", "Dramerio.Core", PipeDirection.InOut);
        await pipe.ConnectAsync(10000);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        // UTF8Encoding(false) writes no byte-order mark, so the first request line starts with
        // "{".
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        var responses = new List<JsonNode>();
        foreach (var line in lines)
        {
            // Requests go in lock-step: one line out, then one line back. The service must answer
            // every line, including bad ones, or the read waits or Parse gets null.
            await writer.WriteLineAsync(line);
            responses.Add(JsonNode.Parse((await reader.ReadLineAsync())!)!);
        }

        return responses.ToArray();
    }

    [Fact]
    public async Task StartRecordsThisRunInTheLocalConfiguration()
    {
        // The status round trip makes sure the service is up before its local configuration is
        // read.
        await SendAsync("""{"command":"status"}""");
        var config = new ConfigManager(NullLogger<ConfigManager>.Instance, new PlainDataProtection(),
            Path.Combine(_machine.Folder, "local", "Dramerio", "config.local.dpapi"));

        await config.LoadAsync();

        Assert.NotEqual("Never", config.GetSetting("LastRun", "Never"));
    }

    [Fact]
    public async Task RunStatusAndStopAnswerFromTheTweaker()
    {
        // The netsh operation applies, while the registry path under Vendor is not whitelisted and
        // is blocked. That gives 1 applied and 1 blocked.
        var responses = await SendAsync(
            """{"command":"run","operations":[{"type":"netsh","value":"int tcp set global rss=disabled"},{"type":"registry","path":"HKLM\\SOFTWARE\\Vendor","name":"X","value":1}]}""",
            """{"command":"status"}""",
            """{"command":"stop","networkInterruptionConfirmed":false}""",
            """{"command":"status"}""");

        // The raw JSON is compared, so the report's property names and order are part of what
        // clients receive.
        Assert.Equal("""{"requested":2,"applied":1,"blocked":1,"failed":0,"notApplicable":0,"failedStages":[]}""", responses[0]["report"]!.ToJsonString());
        Assert.True(responses[1]["active"]!.GetValue<bool>());
        Assert.True(responses[2]["reset_completed"]!.GetValue<bool>());
        Assert.False(responses[3]["active"]!.GetValue<bool>());
        Assert.Equal("enabled", _machine.Netsh("global", "rss"));
    }

    [Fact]
    public async Task AStopThatWouldInterruptTheNetworkAsksForConfirmation()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_machine.AdapterJournalPath)!);
        // A journal file at the adapter path, whatever its content, is enough for stop to ask for
        // confirmation.
        File.WriteAllText(_machine.AdapterJournalPath, "pending");

        var responses = await SendAsync("""{"command":"stop","networkInterruptionConfirmed":false}""");

        Assert.Equal("NETWORK_INTERRUPTION_CONFIRMATION_REQUIRED", responses[0]["errorCode"]!.GetValue<string>());
    }

    [Fact]
    public async Task PingAndMtuReachTheHost()
    {
        var responses = await SendAsync("""{"command":"ping","host":"localhost"}""", """{"command":"mtu","host":"localhost"}""");

        Assert.Equal("Success", responses[0]["status"]!.GetValue<string>());
        Assert.Equal(1500, responses[1]["mtu"]!.GetValue<int>());
    }

    [Fact]
    public async Task QosAppliesTheMinecraftPoliciesAndResetRemovesThem()
    {
        var applied = await SendAsync("""{"command":"qos","throttleRate":50,"dscpValue":63}""");
        var policies = _machine.State["qos"]!.AsObject().Select(pair => pair.Key).Order().ToArray();

        var reset = await SendAsync("""{"command":"qos-reset"}""");

        Assert.Equal("QoS Applied", applied[0]["success"]!.GetValue<string>());
        // Each of the two names gets a policy and a throttle policy.
        Assert.Equal(["minecraft", "minecraft throttle", "minecraft-java", "minecraft-java throttle"], policies);
        Assert.Equal("QoS Reset", reset[0]["success"]!.GetValue<string>());
        Assert.Empty(_machine.State["qos"]!.AsObject());
    }

    [Fact]
    public async Task StartupSetsAndReadsTheRunValue()
    {
        var responses = await SendAsync("""{"command":"startup","enabled":true}""", """{"command":"startup"}""", """{"command":"startup","enabled":false}""");

        // The second request has no enabled field, so it reads the value the first one set.
        Assert.Equal([true, true, false], responses.Select(response => response["enabled"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task ABadRequestGetsAnErrorAndTheConnectionStillAnswers()
    {
        // Each bad line gets its own errorCode, and the fourth request still gets a status on the
        // same connection. An empty host is a ping failure.
        var responses = await SendAsync("not json", """{"command":"reboot"}""", """{"command":"ping","host":""}""", """{"command":"status"}""");

        Assert.Equal(
            ["DRAMERIO_BAD_REQUEST", "DRAMERIO_UNKNOWN_COMMAND", "DRAMERIO_PING_FAILED"],
            responses.Take(3).Select(response => response["errorCode"]!.GetValue<string>()));
        Assert.False(responses[3]["active"]!.GetValue<bool>());
    }
}
