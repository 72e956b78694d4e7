/*
 * Finds a connected Ethernet or Wi-Fi adapter that has a gateway, checks that its power settings
 * can be observed as qualified, and passes apply and restore to a journaled transaction. The
 * transaction keeps its snapshot in a protected journal file under local application data.
 * Preparation is refused while that file exists. NetworkPowerSavingInspection maps an adapter GUID
 * to exactly one registry class subkey and classifies each power-saving keyword. Only *EEE can be
 * rated eligible, and only when its value and its Ndi metadata describe a 0/1 enum.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Models;

namespace Dramerio.Core.Services;

/// <summary>
/// Prepares and manages adapter power savings with journaling and rollback.
/// </summary>
internal sealed class NetworkPowerCoordinator : INetworkPowerCoordinator
{
    /// <summary>
    /// The journal and HasPending share this path, so a snapshot written by the transaction is what
    /// marks work as pending.
    /// </summary>
    private readonly string journalPath;
    private readonly NetworkPowerSavingTransaction transaction;
    private readonly WindowsNetworkPowerPlatform platform;

    internal NetworkPowerCoordinator(IRegistryManager registry)
    {
        journalPath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Dramerio", "adapter-power.snapshot.dpapi");
        platform = new WindowsNetworkPowerPlatform(registry);

        transaction = new NetworkPowerSavingTransaction(
            platform,
            new ProtectedNetworkPowerJournal(
                journalPath,
                new DataProtectionService()));
    }

    /// <summary>
    /// Only the file's presence is checked. Any leftover journal, readable or not, blocks
    /// PrepareAsync until a restore is done.
    /// </summary>
    public bool HasPending => File.Exists(journalPath);

    public async Task<string?> PrepareAsync(bool confirmed)
    {
        if (HasPending)
        {
            throw new InvalidOperationException(
                "Restore the previous adapter transaction first.");
        }

        // Takes the first match in enumeration order. For example, a Wi-Fi adapter that is up but
        // has no gateway address is skipped.
        NetworkInterface? candidate = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n =>
                n.OperationalStatus is OperationalStatus.Up &&
                n.NetworkInterfaceType is
                    NetworkInterfaceType.Ethernet or
                    NetworkInterfaceType.Wireless80211 &&
                n.GetIPProperties().GatewayAddresses.Count > 0);
        if (candidate == null)
        {
            return null;
        }

        // Read failures and unqualified observations both collapse to null. PrepareAsync reports
        // that as nothing to do, not as an error.
        NetworkPowerSavingTransaction.Observation? observation =
            await TryObserveAsync(() => platform.ReadAsync(candidate.Id));
        if (observation is null)
        {
            return null;
        }

        // Confirmation is demanded only once a qualified adapter exists. An unconfirmed call
        // returns null when nothing would change and throws only when a network interruption would
        // follow.
        if (!confirmed)
        {
            throw new NetworkInterruptionConfirmationRequiredException();
        }

        // The id comes from the observation's identity, not from candidate.Id. Callers pass this
        // value to ApplyAsync.
        return observation.Identity.AdapterId;
    }

    internal static async Task<NetworkPowerSavingTransaction.Observation?> TryObserveAsync(
        Func<Task<NetworkPowerSavingTransaction.Observation?>> read)
    {
        try
        {
            NetworkPowerSavingTransaction.Observation? observation = await read();
            // A null observation and a Qualified value of false both give null.
            return observation?.Qualified == true ? observation : null;
        }
        catch (Exception ex) when (ex is not NetworkInterruptionConfirmationRequiredException)
        {
            // Every other exception is swallowed. The confirmation exception is let through so the
            // caller can ask the user to confirm.
            return null;
        }
    }

    /// <summary>
    /// Confirmation is not checked again here. PrepareAsync returns an id only after confirmed was
    /// true.
    /// </summary>
    public Task ApplyAsync(string id) => transaction.ApplyAsync(id, networkInterruptionConfirmed: true);

    public Task RestoreAsync(bool confirmed) => transaction.RestoreAsync(confirmed);

    internal static bool IsLegacyPowerOperation(TweakOperation operation)
    {
        // Name wins over ValueName and Path over Key. A whitespace-only value counts as missing.
        string value = string.IsNullOrWhiteSpace(operation.Name)
            ? operation.ValueName
            : operation.Name;
        string path = string.IsNullOrWhiteSpace(operation.Path)
            ? operation.Key
            : operation.Path;

        // The keyword match is case-sensitive. Paths are compared only after normalization against
        // the {nic} template under Tcpip interfaces.
        return operation.Type?.Equals("registry", StringComparison.OrdinalIgnoreCase) == true &&
               value is "*EEE" or "*GreenEthernet" or "*PowerSavingMode" or
                   "*GigabitLite" or "*FlowControl" &&
               NetworkTweakerPureHelpers.NormalizeRegistryPathForComparison(path) ==
               NetworkTweakerPureHelpers.NormalizeRegistryPathForComparison(
                   @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{nic}");
    }
}

internal static class NetworkPowerSavingInspection
{
    /// <summary>
    /// Each numbered subkey here describes one adapter instance. Instances are matched through
    /// their NetCfgInstanceId value.
    /// </summary>
    internal const string ClassRoot =
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    private static readonly string[] Keywords = ["*EEE", "*GreenEthernet", "*PowerSavingMode", "*GigabitLite", "*FlowControl"];

    internal static Result Inspect(IRegistryManager registry, string selectedAdapterId)
    {
        // Guid.Empty is rejected along with unparseable text, so the scan below can never match an
        // empty id.
        if (!Guid.TryParse(selectedAdapterId, out Guid selectedGuid) || selectedGuid == Guid.Empty)
        {
            throw new InvalidOperationException("A valid selected adapter is required.");
        }

        List<string> matches = [];
        foreach (string adapter in registry.GetSubKeyNames(ClassRoot))
        {
            // Only names of exactly four digits, such as "0007", are treated as adapter subkeys.
            if (adapter.Length != 4 || adapter.Any(c => c is < '0' or > '9'))
            {
                continue;
            }
            string path = $@"{ClassRoot}\{adapter}";
            if (registry.TryGetValue(path, "NetCfgInstanceId", out object? value, out RegistryValueKind kind) &&
                kind == RegistryValueKind.String &&
                value is string id &&
                Guid.TryParse(id, out Guid actual) &&
                actual == selectedGuid)
            {
                matches.Add(path);
            }
        }
        // Zero matches and duplicate matches both throw, because either would leave the target
        // subkey ambiguous.
        if (matches.Count != 1)
        {
            throw new InvalidOperationException("The selected adapter could not be resolved uniquely.");
        }

        string adapterPath = matches[0];
        List<Property> properties = [];
        foreach (string keyword in Keywords)
        {
            bool exists = registry.TryGetValue(adapterPath, keyword, out object? original, out RegistryValueKind kind);
            // Keywords other than *EEE are only recorded as absent or unqualified. They are never
            // rated eligible.
            if (!exists && keyword != "*EEE")
            {
                properties.Add(new Property(keyword, "absent", RegistryValueKind.Unknown, null, false, null));
                continue;
            }
            if (keyword != "*EEE")
            {
                properties.Add(new Property(keyword, "unqualified", kind, null, exists, null));
                continue;
            }

            // IsZeroOne returns true for a missing value. A missing *EEE can therefore still
            // qualify through its declared default.
            bool eligible = IsZeroOne(exists, original, kind);
            string metadata = adapterPath + @"\Ndi\Params\*EEE";
            // Requires the Ndi metadata type to be "enum" and option "0" to have a non-blank
            // display string.
            eligible = eligible &&
                registry.TryGetValue(metadata, "type", out object? metadataType, out RegistryValueKind metadataKind) &&
                metadataKind == RegistryValueKind.String &&
                metadataType is string declaredType &&
                declaredType.Equals("enum", StringComparison.OrdinalIgnoreCase) &&
                registry.TryGetValue(metadata + @"\enum", "0", out object? option0, out RegistryValueKind option0Kind) &&
                option0Kind == RegistryValueKind.String &&
                option0 is string option0Display &&
                !string.IsNullOrWhiteSpace(option0Display);
            string? defaultValue = null;
            // For an absent *EEE, the declared default must be the string "0" or "1". That default
            // is then recorded for later use.
            if (!exists && eligible)
            {
                eligible = registry.TryGetValue(metadata, "default", out object? declaredDefault, out RegistryValueKind defaultKind) &&
                    defaultKind == RegistryValueKind.String &&
                    declaredDefault is string defaultText &&
                    (defaultText is "0" or "1");
                if (eligible)
                {
                    defaultValue = (string)declaredDefault!;
                }
            }
            // The original value is kept only when *EEE is eligible and present. A missing value
            // is stored with kind Unknown.
            properties.Add(new Property(
                keyword,
                eligible ? "eligible-requires-activation" : "unsupported-metadata",
                exists ? kind : RegistryValueKind.Unknown,
                eligible && exists ? original : null,
                exists,
                defaultValue));
        }

        // The instance id is read again so that a subkey reassigned to another adapter during the
        // scan is caught before results are returned.
        if (!registry.TryGetValue(adapterPath, "NetCfgInstanceId", out object? rediscovered, out RegistryValueKind rediscoveredKind) ||
            rediscoveredKind != RegistryValueKind.String ||
            rediscovered is not string rediscoveredId ||
            !Guid.TryParse(rediscoveredId, out Guid actualGuid) ||
            actualGuid != selectedGuid)
        {
            throw new InvalidOperationException("The selected adapter changed during inspection.");
        }

        return new Result(adapterPath, selectedGuid, properties);
    }

    /// <summary>
    /// The value must match its kind. A DWord 1 passes, while a DWord 2 or a String value of 1
    /// stored as a DWord mismatch fails.
    /// </summary>
    private static bool IsZeroOne(bool exists, object? value, RegistryValueKind kind) =>
        !exists ||
        (kind == RegistryValueKind.String && value is "0" or "1") ||
        (kind == RegistryValueKind.DWord && value is 0 or 1);

    internal sealed record Result(string AdapterPath, Guid AdapterId, IReadOnlyList<Property> Properties);
    /// <summary>
    /// Status is one of absent, unqualified, eligible-requires-activation or unsupported-metadata.
    /// </summary>
    internal sealed record Property(string Keyword, string Status, RegistryValueKind Kind, object? Original, bool ValueExists = false, string? DeclaredDefault = null);
}
