/*
 * Implements the platform side of a transaction on a network adapter's *EEE registry value.
 * ReadAsync builds an identity from the adapter GUID, its PnP device instance from WMI, and
 * SHA-256 fingerprints of driver and *EEE parameter metadata, and returns it with the current
 * value. WriteAsync and RestartAndVerifyAsync both re-read that identity first and stop on any
 * difference, and the restart checks it again afterwards. The restart runs an encoded Windows
 * PowerShell script that restarts the adapter and polls until it reports Up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dramerio.Core.Infrastructure;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

internal sealed class WindowsNetworkPowerPlatform : NetworkPowerSavingTransaction.IPlatform
{
    private readonly IRegistryManager _registry;
    public WindowsNetworkPowerPlatform(IRegistryManager registry) => _registry = registry;

    public Task<NetworkPowerSavingTransaction.Observation> ReadAsync(string adapterId)
    {
        var inspection = NetworkPowerSavingInspection.Inspect(_registry, adapterId);
        // Format "B" gives the GUID in braces with hyphens, the form used in the WMI filter below.
        var id = inspection.AdapterId.ToString("B");
        using var search = new ManagementObjectSearcher($"SELECT PNPDeviceID FROM Win32_NetworkAdapter WHERE GUID='{id}'");
        search.Options.Timeout = TimeSpan.FromSeconds(10);
        using var rows = search.Get();
        // Exactly one matching adapter is required; zero or several rows throw.
        if (rows.Count != 1) throw new InvalidOperationException("Adapter hardware identity is ambiguous.");
        string instance = "";
        // Each row is disposed after its PNPDeviceID is taken; because the count is 1, the loop
        // runs once.
        foreach (ManagementObject row in rows) using (row) instance = row["PNPDeviceID"] as string ?? "";
        if (string.IsNullOrWhiteSpace(instance)) throw new InvalidOperationException("Adapter hardware identity is unavailable.");
        string driverPath = inspection.AdapterPath;
        // ReadString throws when any of these three fields is missing, blank or not a plain
        // string, so an adapter without full driver metadata is never fingerprinted.
        string driver = Fingerprint(ReadString(driverPath, "DriverVersion"), ReadString(driverPath, "InfPath"), ReadString(driverPath, "InfSection"));
        string criterionPath = driverPath + "\\Ndi\\Params\\*EEE";
        // Single throws when the inspection lists no *EEE property, or more than one.
        var property = inspection.Properties.Single(p => p.Keyword == "*EEE");
        string criterion = Fingerprint(ReadString(criterionPath, "type"), ReadString(criterionPath, "default"),
            ReadString(criterionPath + "\\enum", "0"), ReadString(criterionPath + "\\enum", "1"));
        // A missing value maps to Exists false, a string value to Text, and anything else to
        // Number; a non-int original gives a null Number.
        var value = !property.ValueExists ? new NetworkPowerSavingTransaction.Value(false)
            : property.Kind == RegistryValueKind.String ? new NetworkPowerSavingTransaction.Value(true, Text: property.Original as string)
            : new NetworkPowerSavingTransaction.Value(true, Number: property.Original as int?);
        // Qualified is true only when the inspection status is exactly
        // "eligible-requires-activation".
        return Task.FromResult(new NetworkPowerSavingTransaction.Observation(
            new(id, driverPath, instance, driver, criterion), value, property.Status == "eligible-requires-activation"));
    }

    public async Task WriteAsync(NetworkPowerSavingTransaction.Identity expectedIdentity, NetworkPowerSavingTransaction.Value value)
    {
        // The identity is re-checked before the value is validated and written. A non-existent
        // value deletes *EEE, text is written as REG_SZ, and otherwise the number is written as a
        // DWORD.
        await VerifyIdentityAsync(expectedIdentity);
        value.Validate();
        if (!value.Exists) _registry.DeleteValue(expectedIdentity.ClassPath, "*EEE");
        else if (value.Text != null) _registry.SetValue(expectedIdentity.ClassPath, "*EEE", value.Text, RegistryValueKind.String);
        else _registry.SetValue(expectedIdentity.ClassPath, "*EEE", value.Number!.Value, RegistryValueKind.DWord);
    }

    public async Task RestartAndVerifyAsync(NetworkPowerSavingTransaction.Identity expectedIdentity)
    {
        await VerifyIdentityAsync(expectedIdentity);
        string script = BuildRestartScript(expectedIdentity.AdapterId, expectedIdentity.DeviceInstance);
        // PowerShell is started by its full path under the system folder rather than found through
        // PATH. The script goes in as -EncodedCommand, the Base64 of its UTF-16LE bytes, and
        // ArgumentList removes any need for manual quoting.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Adapter restart did not start.");
        // Both streams are drained before the wait, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        bool timedOut;
        // The outer limit is 45 seconds, above the script's own 30-second poll, so the script
        // normally finishes or fails first.
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45)); timedOut = false; }
        catch (TimeoutException) { timedOut = true; }
        if (timedOut)
        {
            // On timeout the whole process tree is killed and given up to 5 seconds to exit;
            // errors there are ignored because the call throws either way.
            try { process.Kill(entireProcessTree: true); await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception) { }
            throw new InvalidOperationException("Adapter restart timed out; recovery remains required.");
        }
        string result = await output; await error;
        // Success needs exit code 0 and trimmed output exactly "adapter-restarted"; the script's
        // catch turns any failure into exit 1.
        if (process.ExitCode != 0 || result.Trim() != "adapter-restarted") throw new InvalidOperationException("Adapter restart was not confirmed.");
        await VerifyIdentityAsync(expectedIdentity);
    }

    /// <summary>
    /// The GUID is parsed and re-emitted in "D" form, so only a canonical GUID is placed in the
    /// script; an empty GUID or a blank instance is rejected. Single quotes in the instance are
    /// doubled for a PowerShell single-quoted string, for example a'b becomes a''b. The script
    /// requires exactly one adapter whose InterfaceGuid parses to the id and whose PnPDeviceID
    /// matches, restarts it, then polls every 250 ms for up to 30 seconds until it is Up.
    /// </summary>
    internal static string BuildRestartScript(string adapterId, string deviceInstance)
    {
        if (!Guid.TryParse(adapterId, out Guid id)
            || id == Guid.Empty
            || string.IsNullOrWhiteSpace(deviceInstance))
            throw new InvalidOperationException("Invalid adapter restart identity.");
        string instance = deviceInstance.Replace("'", "''");
        return
            "try { $ErrorActionPreference='Stop'; " +
            $"$id=[guid]'{id:D}'; " +
            "$a=@(Get-NetAdapter -IncludeHidden -ErrorAction Stop | Where-Object " +
            "{ $candidate=[guid]::Empty; [guid]::TryParse([string]$_.InterfaceGuid,[ref]$candidate) -and $candidate -eq $id }); " +
            $"if($a.Count -ne 1 -or $a[0].PnPDeviceID -ne '{instance}'){{throw 'identity'}}; " +
            "Restart-NetAdapter -InputObject $a[0] -Confirm:$false -ErrorAction Stop; " +
            "$deadline=[DateTime]::UtcNow.AddSeconds(30); $ok=$false; " +
            "do { $a=@(Get-NetAdapter -IncludeHidden -ErrorAction Stop | Where-Object " +
            "{ $candidate=[guid]::Empty; [guid]::TryParse([string]$_.InterfaceGuid,[ref]$candidate) -and $candidate -eq $id }); " +
            $"if($a.Count -eq 1 -and $a[0].PnPDeviceID -eq '{instance}' -and $a[0].Status -eq 'Up')" +
            "{$ok=$true;break}; Start-Sleep -Milliseconds 250 } while([DateTime]::UtcNow -lt $deadline); " +
            "if(-not $ok){throw 'unconfirmed'}; 'adapter-restarted' } catch { exit 1 }";
    }

    /// <summary>
    /// A fresh read must still be qualified and produce an identity equal to the expected one; a
    /// different driver or criterion fingerprint fails here.
    /// </summary>
    private async Task VerifyIdentityAsync(NetworkPowerSavingTransaction.Identity identity)
    {
        var observation = await ReadAsync(identity.AdapterId);
        if (!observation.Qualified || observation.Identity != identity)
            throw new InvalidOperationException("Adapter or driver changed.");
    }

    /// <summary>
    /// Only a non-blank REG_SZ value is accepted; an expandable string, another kind or a missing
    /// value throws.
    /// </summary>
    private string ReadString(string path, string name)
    {
        if (_registry.TryGetValue(path, name, out object? value, out RegistryValueKind kind)
            && kind == RegistryValueKind.String && value is string text && !string.IsNullOrWhiteSpace(text))
            return text;
        throw new InvalidOperationException("Adapter metadata is unavailable.");
    }

    /// <summary>
    /// The fields are serialized as a JSON array before hashing, so boundaries survive: ["ab","c"]
    /// and ["a","bc"] hash differently. The result is 64 upper-case hex characters.
    /// </summary>
    private static string Fingerprint(params string[] fields) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields))));
}
