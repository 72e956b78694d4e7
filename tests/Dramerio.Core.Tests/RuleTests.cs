using System.Text;
using Dramerio.Core.Services;
using WindowsHost;

namespace Dramerio.Core.Tests;

/// <summary>The rules the jobs rest on, where a fault would otherwise hide.</summary>
public class RuleTests
{
    [Fact]
    public void ServiceHostCaptureKeepsTheProcessIdentityAndRefusesWhatItCannotRead()
    {
        // The capture is state|process id|start ticks|priority class. A trailing CRLF is accepted.
        var running = ServiceHostPriorityProtection.ParseCapture("Dnscache", "running|1234|639000000000000000|AboveNormal\r\n");
        var stopped = ServiceHostPriorityProtection.ParseCapture("Dnscache", "not-running");

        Assert.Equal((1234, 639000000000000000L, "AboveNormal", true),
            (running.ProcessId, running.StartTimeUtcTicks, running.PriorityClass, running.WasRunning));
        Assert.False(stopped.WasRunning);
        // Any other single word counts as not running rather than as an error.
        Assert.False(ServiceHostPriorityProtection.ParseCapture("Dnscache", "missing").WasRunning);
        // Zero start ticks are refused, and so is output in no known form, such as an access
        // error.
        Assert.Throws<InvalidOperationException>(() => ServiceHostPriorityProtection.ParseCapture("Dnscache", "running|1234|0|Normal"));
        Assert.Throws<InvalidOperationException>(() => ServiceHostPriorityProtection.ParseCapture("Dnscache", "Access is denied."));
    }

    [Fact]
    public async Task APowerShellScriptWithDoubleQuotesReachesTheShellWhole()
    {
        using var machine = new StandInMachine();

        // Double quotes and a trailing backslash must survive being placed on the shell's command
        // line.
        Assert.Equal("say \"hi\" \\", await machine.Commands.ExecutePowerShellAsync("'say \"hi\" \\'"));
    }

    [Theory]
    [InlineData("CDPUserSvc_3b7a1", true)]
    [InlineData("OneSyncSvc_ABCDEF12", true)]
    [InlineData("Dnscache", false)]
    [InlineData("Some_Service", false)]
    [InlineData("_3b7a1", false)]
    public void PerUserServiceInstancesAreATemplateNameAndAHexSuffix(string serviceName, bool expected)
    {
        // An instance is a template name, an underscore and a hex suffix. A name with nothing
        // before the underscore, or a suffix like "Service", is not.
        Assert.Equal(expected, PerUserServices.IsInstance(serviceName));
    }

    [Fact]
    public void ScStateIsReadByItsNumberWhateverTheLabelLanguage()
    {
        // The state comes from the number after the colon, whatever the label says. Output with no
        // state line gives "Unknown".
        Assert.Equal("Running", ServiceOptimizer.ParseServiceState("SERVICE_NAME: Dnscache\r\n        TYPE               : 20  WIN32_SHARE_PROCESS\r\n        ÉTAT              : 4  RUNNING\r\n"));
        Assert.Equal("StopPending", ServiceOptimizer.ParseServiceState("        STATE              : 3  STOP_PENDING"));
        Assert.Equal("Unknown", ServiceOptimizer.ParseServiceState("[SC] EnumQueryServicesStatus:OpenService FAILED 1060:"));
    }

    [Fact]
    public void LegacyHardwareIdIsStableAndNullWhenNothingWasRead()
    {
        var id = LegacyHardwareId.Compute("S123", "Z790", "BFEBFBFF000906A3", "MS-7D91", Encoding.ASCII);

        // Empty, whitespace or null inputs give null rather than an id of nothing. The same inputs
        // give the same id, and one changed character changes it.
        Assert.Null(LegacyHardwareId.Compute("", null, " ", "", Encoding.ASCII));
        Assert.Equal(id, LegacyHardwareId.Compute("S123", "Z790", "BFEBFBFF000906A3", "MS-7D91", Encoding.ASCII));
        Assert.NotEqual(id, LegacyHardwareId.Compute("S124", "Z790", "BFEBFBFF000906A3", "MS-7D91", Encoding.ASCII));
    }

    [Fact]
    public async Task TheAdapterJournalChangesOnlyTheSnapshotItExpects()
    {
        var path = Path.Combine(Path.GetTempPath(), "dramerio-tests", Guid.NewGuid().ToString("N"), "adapter.snapshot");
        var journal = new ProtectedNetworkPowerJournal(path, new PlainDataProtection());
        var identity = new NetworkPowerSavingTransaction.Identity("{6b29fc40-ca47-1067-b31d-00dd010662da}",
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001", "PCI\\VEN_8086", "driver", "metadata");
        var saved = new NetworkPowerSavingTransaction.Snapshot(1, identity, new NetworkPowerSavingTransaction.Value(true, "1"));
        var other = saved with { Original = new NetworkPowerSavingTransaction.Value(true, "0") };
        await journal.SaveAsync(saved);

        // A snapshot that does not match the stored one is refused and leaves the store as it was.
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.MarkMutationStartedAsync(other));
        Assert.Equal(saved, await journal.LoadAsync());

        await journal.MarkMutationStartedAsync(saved);
        // Marking stored MutationStarted = true, so the unmarked snapshot no longer matches.
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.ClearAsync(saved));
        using (journal.AcquireLease())
        {
            // The lease file is opened with FileShare.None, so a second lease fails while the
            // first is held.
            Assert.Throws<InvalidOperationException>(() => journal.AcquireLease());
        }

        await journal.ClearAsync(saved with { MutationStarted = true });
        Assert.Null(await journal.LoadAsync());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void ExternalLinksOpenOnlyHttpsAndRouteAccountPagesThroughLogin()
    {
        Assert.False(ExternalLinks.TryGetBrowserUri("file:///etc/passwd", out _));
        Assert.False(ExternalLinks.TryGetBrowserUri("https://user:pw@vendor-site.example/", out _));
        Assert.True(ExternalLinks.IsAppPage("http://localhost:5050/home"));

        // An account page on the www host goes through login on the bare host. Both the token and
        // the path are escaped: "t k" becomes t%20k and /account becomes %2Faccount.
        Assert.True(ExternalLinks.TryResolveBrowserUri("https://www.vendor-site.example/account", "t k", out var account));
        Assert.Equal("https://vendor-site.example/login?token=t%20k&redirect=%2Faccount", account.AbsoluteUri);
        // Other https hosts open unchanged.
        Assert.True(ExternalLinks.TryResolveBrowserUri("https://example.org/news", "t", out var elsewhere));
        Assert.Equal("https://example.org/news", elsewhere.AbsoluteUri);
    }
}
