/*
 * Keeps an encrypted rollback snapshot of registry values, Windows service settings, QoS policies,
 * service-host priorities and netsh TCP/IP settings, and later puts the machine back from it. Most
 * capture methods take the single-slot gate, load the snapshot from disk on first use, skip items
 * already recorded, add the new item and save at once, and remove the item again if the save
 * throws. The Execute methods capture first, then run netsh and re-read the setting to confirm the
 * change. RestoreSnapshotAsync reloads the file, replays the captured items in a fixed order into
 * a report, and deletes the file only when that report succeeds.
 */
using System.Globalization;
using System.Text.Json;
using Dramerio.Core.Infrastructure;
using Dramerio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

public class BackupService : IBackupService
{
    /// <summary>
    /// Name of the encrypted snapshot file, used for the default path under the roaming
    /// application-data folder when the constructor is given no path.
    /// </summary>
    private const string SnapshotFileName = "rollback.snapshot.dpapi";
    /// <summary>
    /// Used twice by ReadTcpGlobalDumpAsync. A netsh dump with at least five recognised settings is
    /// kept as it is, and a dump with fewer than five labelled lines never triggers the PowerShell
    /// fallback.
    /// </summary>
    private const int MinimumRecognisedGlobalValues = 5;

    /// <summary>
    /// PowerShell fallback for "int tcp show global". It prints one "Label : value" line per
    /// setting in the English wording that ResolveNetshTcpGlobalSettingKey recognises, with each
    /// value lowercased and null printed as empty text, which the parser then skips. Initial RTO is
    /// not produced here; ReadTcpGlobalDumpAsync appends it from the netsh dump.
    /// </summary>
    internal const string GlobalFallbackScript =
        "$o = Get-NetOffloadGlobalSetting; $t = Get-NetTCPSetting -SettingName Internet; " +
        "function V($x) { if ($null -eq $x) { '' } else { ([string]$x).ToLowerInvariant() } }; " +
        "'Receive-Side Scaling State : ' + (V $o.ReceiveSideScaling); " +
        "'Receive Window Auto-Tuning Level : ' + (V $t.AutoTuningLevelLocal); " +
        "'ECN Capability : ' + (V $t.EcnCapability); " +
        "'RFC 1323 Timestamps : ' + (V $t.Timestamps); " +
        "'Receive Segment Coalescing State : ' + (V $o.ReceiveSegmentCoalescing); " +
        "'Non Sack Rtt Resiliency : ' + (V $t.NonSackRttResiliency)";

    /// <summary>
    /// Fallback for "int tcp show heuristics", reduced to a single labelled line that
    /// ParseHeuristicsValue can read.
    /// </summary>
    internal const string HeuristicsFallbackScript =
        "$t = Get-NetTCPSetting -SettingName Internet; 'Window Scaling heuristics : ' + ([string]$t.ScalingHeuristics).ToLowerInvariant()";

    /// <summary>
    /// Fallback for "int ip show global". It prints a single Task Offload line, so
    /// ParseTaskOffloadValue finds exactly one matching label.
    /// </summary>
    internal const string IpGlobalFallbackScript =
        "$o = Get-NetOffloadGlobalSetting; 'Task Offload : ' + ([string]$o.TaskOffload).ToLowerInvariant()";

    private readonly ILogger<BackupService> _logger;
    private readonly IDataProtectionService _dataProtectionService;
    /// <summary>
    /// Fixed at construction. A null or blank constructor argument selects the default path.
    /// </summary>
    private readonly string _snapshotPath;
    /// <summary>
    /// Single-entry lock that serialises access to _snapshot and to the file. It is not reentrant:
    /// methods ending in Unsafe expect the caller to hold it already, and code that holds it must
    /// not call a public method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Property names are matched without regard to case when a snapshot is read back.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// In-memory copy of the snapshot. LoadUnsafeAsync and DeleteSnapshotAsync replace it as a
    /// whole rather than editing it.
    /// </summary>
    private NetworkSnapshot _snapshot = new();
    /// <summary>
    /// Set once the file has been read or found missing, so EnsureLoadedUnsafeAsync reads the file
    /// only on first use. An explicit LoadAsync or a restore still rereads it.
    /// </summary>
    private bool _loaded;

    public BackupService(ILogger<BackupService> logger, IDataProtectionService dataProtectionService, string? snapshotPath = null)
    {
        _logger = logger;
        _dataProtectionService = dataProtectionService;
        _snapshotPath = string.IsNullOrWhiteSpace(snapshotPath)
            ? GetDefaultSnapshotPath()
            : snapshotPath;
    }

    /// <summary>
    /// True when a snapshot file exists, even one that cannot be decrypted, or when the in-memory
    /// copy holds restorable content. Neither check waits on the gate.
    /// </summary>
    public bool HasActiveSnapshot => File.Exists(_snapshotPath) || HasSnapshotContent(_snapshot);

    /// <summary>
    /// Forces a fresh read from disk under the gate and replaces whatever is held in memory.
    /// </summary>
    public async Task LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await LoadUnsafeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes the current in-memory snapshot to disk under the gate.
    /// </summary>
    public async Task SaveAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await SaveUnsafeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A null current value is taken to mean the value did not exist, so a later restore deletes
    /// the value instead of writing null.
    /// </summary>
    public Task BackupRegistryValue(string keyPath, string valueName, object? currentValue, RegistryValueKind valueKind)
    {
        return BackupRegistryValueState(keyPath, valueName, currentValue, valueKind, currentValue is not null);
    }

    /// <summary>
    /// Records a registry value once per normalised key path and value name, compared without
    /// regard to case. A second call for the same pair keeps the first capture, so the restore
    /// writes back the value seen before the first change.
    /// </summary>
    public async Task BackupRegistryValueState(
        string keyPath,
        string valueName,
        object? currentValue,
        RegistryValueKind valueKind,
        bool valueExists)
    {
        if (string.IsNullOrWhiteSpace(valueName))
        {
            throw new ArgumentException("Registry value name is required.", nameof(valueName));
        }

        // Normalising before the duplicate check lets different spellings of one key path match
        // the same entry.
        var normalizedPath = RegistryManager.NormalizeKeyPath(keyPath);

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.RegistryValues.Any(item =>
                item.KeyPath.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase) &&
                item.ValueName.Equals(valueName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _logger.LogInformation("Capturing rollback registry value: {Key}\\{Name}", normalizedPath, valueName);
            var registryItem = new RegistryBackupItem
            {
                KeyPath = normalizedPath,
                ValueName = valueName,
                Value = currentValue,
                ValueKind = (int)valueKind,
                ValueExists = valueExists,
                CapturedUtc = DateTimeOffset.UtcNow
            };
            // The item is added before saving so the file includes it. If the save throws, the
            // item is removed again, which keeps memory and disk in step.
            _snapshot.RegistryValues.Add(registryItem);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.RegistryValues.Remove(registryItem);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Captures a service's Start and DelayedAutoStart registry values and its running state, once
    /// per service name.
    /// </summary>
    public async Task BackupServiceStateAsync(
        string serviceName,
        IRegistryManager registryManager,
        IServiceOptimizer serviceOptimizer)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("Service name is required.", nameof(serviceName));
        }

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.Services.Any(item => item.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var serviceKeyPath = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{serviceName}";
            // Both reads record whether the value existed, so a restore can later delete a value
            // that was absent before the run.
            var startTypeExists = registryManager.TryGetValue(serviceKeyPath, "Start", out var startTypeValue, out var startTypeKind);
            var delayedExists = registryManager.TryGetValue(serviceKeyPath, "DelayedAutoStart", out var delayedValue, out var delayedKind);
            var status = serviceOptimizer.GetServiceStatus(serviceName);
            // RestoreServiceStatus acts only by starting or stopping a service, so capture accepts
            // only these two states. Any other status throws before anything is recorded.
            if (!status.Equals("Running", StringComparison.OrdinalIgnoreCase) &&
                !status.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Service '{serviceName}' is in unrestorable state '{status}'.");
            }

            _logger.LogInformation("Capturing rollback service state: {Service}", serviceName);

            var serviceItem = new ServiceBackupItem
            {
                ServiceName = serviceName,
                Status = status,
                StartupType = CreateRegistryItem(serviceKeyPath, "Start", startTypeValue, startTypeKind, startTypeExists),
                DelayedAutoStart = CreateRegistryItem(serviceKeyPath, "DelayedAutoStart", delayedValue, delayedKind, delayedExists),
                CapturedUtc = DateTimeOffset.UtcNow
            };
            _snapshot.Services.Add(serviceItem);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.Services.Remove(serviceItem);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a QoS policy only when the capture script reports it absent. The record is saved
    /// with Existed=false, so the restore removes the policy.
    /// </summary>
    public async Task BackupQosPolicyAsync(string policyName, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(policyName))
        {
            throw new ArgumentException("QoS policy name is required.", nameof(policyName));
        }

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.QosPolicies.Any(item => item.Name.Equals(policyName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var captureScript = QosPolicyProtection.CaptureScript(policyName);

            var output = await commandExecutor.ExecutePowerShellAsync(captureScript);
            // Any other output after trimming aborts the capture, including empty text or an error
            // message.
            if (!string.Equals(output.Trim(), "qos-absent", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"QoS policy '{policyName}' is already present or absence could not be confirmed.");
            }

            _logger.LogInformation("Capturing rollback QoS policy metadata: {Policy}", policyName);
            var qosItem = new QosPolicyBackupItem
            {
                CaptureVersion = 1,
                Name = policyName,
                Existed = false,
                SerializedPolicyJson = string.Empty,
                CapturedUtc = DateTimeOffset.UtcNow
            };
            _snapshot.QosPolicies.Add(qosItem);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.QosPolicies.Remove(qosItem);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores the host priority parsed from the capture script's trimmed output, once per service
    /// name.
    /// </summary>
    public async Task BackupServiceHostPriorityAsync(string serviceName, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("Service name is required.", nameof(serviceName));
        }

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.ServiceHostPriorities.Any(item => item.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var priorityScript = ServiceHostPriorityProtection.CaptureScript(serviceName);

            var output = await commandExecutor.ExecutePowerShellAsync(priorityScript);
            _logger.LogInformation("Capturing rollback service-host priority: {Service}", serviceName);
            var priorityItem = ServiceHostPriorityProtection.ParseCapture(serviceName, output.Trim());
            _snapshot.ServiceHostPriorities.Add(priorityItem);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.ServiceHostPriorities.Remove(priorityItem);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Captures "int tcp show global" once. A stored dictionary with any key besides raw_dump
    /// counts as already captured; otherwise the raw dump is stored together with every recognised
    /// setting.
    /// </summary>
    public async Task BackupNetshTcpGlobalStateAsync(ICommandExecutor commandExecutor)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (HasRestorableNetshValues(_snapshot.NetshValues))
            {
                return;
            }

            // Discards a leftover dictionary that holds only raw_dump, or nothing, before the new
            // capture.
            _snapshot.NetshValues.Clear();

            var output = await ReadTcpGlobalDumpAsync(commandExecutor);
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new InvalidOperationException("Unable to capture netsh TCP global state for rollback.");
            }

            // This parse uses labels only, without the display-order fallback, so stored values
            // come from lines whose label was recognised.
            var parsedValues = ParseNetshTcpGlobalDump(output);
            if (parsedValues.Count == 0)
            {
                throw new InvalidOperationException("Captured netsh TCP global state did not contain restorable values.");
            }

            var previousValues = new Dictionary<string, string>(_snapshot.NetshValues);
            _snapshot.NetshValues.Clear();
            // The raw text is kept so ExpandRestorableNetshTcpGlobalValues can re-parse it later
            // with the positional fallback and fill in settings missing here.
            _snapshot.NetshValues["raw_dump"] = output;
            foreach (var pair in parsedValues)
            {
                _snapshot.NetshValues[pair.Key] = pair.Value;
            }

            // The count is reduced by one to leave out the raw_dump entry.
            _logger.LogInformation("Captured rollback netsh TCP global state with {Count} parsed values.", _snapshot.NetshValues.Count - 1);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.NetshValues = previousValues;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Captures the congestion provider of one supplemental template. Templates are keyed by their
    /// normalised name, so "Internet" and "internet" share one entry. An unsupported template name
    /// throws before any command runs.
    /// </summary>
    public async Task BackupNetshTcpSupplementalStateAsync(ICommandExecutor commandExecutor, string template)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            var normalizedTemplate = NormalizeSupplementalTemplate(template);

            if (_snapshot.NetshSupplementalTemplates.TryGetValue(normalizedTemplate, out var existingValues) &&
                HasRestorableNetshValues(existingValues))
            {
                return;
            }

            var output = await ReadTcpSupplementalDumpAsync(commandExecutor, normalizedTemplate);
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new InvalidOperationException($"Unable to capture netsh TCP supplemental state for rollback: {normalizedTemplate}.");
            }

            var parsedValues = ParseNetshTcpSupplementalDump(output);
            if (parsedValues.Count == 0)
            {
                throw new InvalidOperationException($"Captured netsh TCP supplemental state did not contain restorable values: {normalizedTemplate}.");
            }

            // raw_dump is stored in the same dictionary. The restore and HasRestorableNetshValues
            // both ignore that key.
            parsedValues["raw_dump"] = output;
            _snapshot.NetshSupplementalTemplates[normalizedTemplate] = parsedValues;
            _logger.LogInformation("Captured rollback netsh TCP supplemental state for {Template} with {Count} parsed values.", normalizedTemplate, parsedValues.Count - 1);
            try
            {
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.NetshSupplementalTemplates.Remove(normalizedTemplate);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unlike BackupServiceHostPriorityAsync, this adds a new entry whenever the service's host
    /// process differs, identified by process id and start ticks. It returns the fresh capture even
    /// when a matching entry already existed.
    /// </summary>
    public async Task<ServiceHostPriorityBackupItem> CaptureServiceHostPriorityAsync(
        string serviceName,
        ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("Service name is required.", nameof(serviceName));
        }

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            var script = ServiceHostPriorityProtection.CaptureScript(serviceName);
            var output = await commandExecutor.ExecutePowerShellAsync(script);
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new InvalidOperationException($"Unable to capture service host priority for '{serviceName}'.");
            }

            var capture = ServiceHostPriorityProtection.ParseCapture(serviceName, output.Trim());

            // Example: a first capture at PID 900 and a later one at PID 1200 give two entries.
            // Repeating the call while PID 1200 is still running with the same start time adds
            // nothing.
            if (!_snapshot.ServiceHostPriorities.Any(item =>
                item.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase) &&
                item.ProcessId == capture.ProcessId &&
                item.StartTimeUtcTicks == capture.StartTimeUtcTicks))
            {
                _snapshot.ServiceHostPriorities.Add(capture);
                _logger.LogInformation(
                    "Captured rollback service-host priority: {Service} (PID {Pid}, Ticks {Ticks}, Priority {Priority})",
                    serviceName,
                    capture.ProcessId,
                    capture.StartTimeUtcTicks,
                    capture.PriorityClass);
                try
                {
                    await SaveUnsafeAsync();
                }
                catch
                {
                    _snapshot.ServiceHostPriorities.Remove(capture);
                    throw;
                }
            }

            return capture;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Makes sure the original value of whatever a netsh command changes is in the snapshot, and
    /// throws for any command form it cannot roll back. It waits on the gate only through the
    /// Backup methods it calls, then checks the snapshot for the expected entry.
    /// </summary>
    public async Task EnsureNetshRollbackAsync(string command, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Netsh command is required.", nameof(command));
        }

        var normalized = NetworkTweakerPureHelpers.NormalizeCommand(command);

        // Task offload is matched first and uses its own capture. The snapshot field must be set
        // afterwards, otherwise the command is refused.
        if (normalized.Contains("int ip set global taskoffload=", StringComparison.OrdinalIgnoreCase))
        {
            await BackupTaskOffloadStateAsync(commandExecutor);
            if (_snapshot.TaskOffloadOriginalState is null)
            {
                throw new InvalidOperationException("Task offload state could not be captured for rollback.");
            }

            return;
        }

        // Only congestionprovider may be changed through a supplemental command. Example: "int tcp
        // set supplemental template=internet congestionprovider=cubic" gives template "internet"
        // and setting "congestionprovider"; that template is captured and must then contain the
        // key.
        if (normalized.Contains("int tcp set supplemental", StringComparison.OrdinalIgnoreCase))
        {
            var template = ExtractSupplementalTemplate(normalized);
            var (setting, _) = ExtractSettingAndValue(normalized);
            if (!setting.Equals("congestionprovider", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Netsh TCP supplemental setting '{setting}' cannot be safely rolled back.");
            }
            await BackupNetshTcpSupplementalStateAsync(commandExecutor, template);
            if (!_snapshot.NetshSupplementalTemplates.TryGetValue(NormalizeSupplementalTemplate(template), out var supplementalValues) ||
                !supplementalValues.ContainsKey("congestionprovider"))
            {
                throw new InvalidOperationException($"Netsh TCP supplemental state was not captured for template '{template}'.");
            }

            return;
        }

        if (normalized.Contains("int tcp set global", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "int tcp set global autotuninglevel=normal" gives setting "autotuninglevel"
            // and value "normal". The requested value must itself be restorable, and the captured
            // dump must contain the setting.
            var (setting, value) = ExtractSettingAndValue(normalized);
            // A label-like name maps to its key; any other name is lowercased, so "RSS" becomes
            // "rss".
            var normalizedSetting = ResolveNetshTcpGlobalSettingKey(setting) ?? setting.ToLowerInvariant();
            if (!IsSupportedNetshRestoreValue(normalizedSetting, value))
            {
                throw new InvalidOperationException($"Netsh TCP global setting '{setting}' cannot be safely rolled back.");
            }

            await BackupNetshTcpGlobalStateAsync(commandExecutor);
            if (!_snapshot.NetshValues.ContainsKey(normalizedSetting))
            {
                throw new InvalidOperationException($"Netsh TCP global setting '{setting}' was not captured for rollback.");
            }

            return;
        }

        if (normalized.Contains("int tcp set heuristics", StringComparison.OrdinalIgnoreCase))
        {
            // The value is the last space-separated word: "int tcp set heuristics disabled" gives
            // "disabled". Anything other than enabled or disabled is refused.
            var value = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
            if (value is not ("enabled" or "disabled"))
            {
                throw new InvalidOperationException($"Netsh TCP heuristics value '{value}' cannot be safely rolled back.");
            }

            await BackupHeuristicsStateAsync(commandExecutor);
            if (_snapshot.HeuristicsOriginalState is null)
            {
                throw new InvalidOperationException("TCP heuristics state could not be captured for rollback.");
            }

            return;
        }

        // Any other command form throws, because no backup is taken for it.
        throw new InvalidOperationException($"Netsh command '{command}' cannot be safely rolled back.");
    }

    /// <summary>
    /// Captures the heuristics setting once. A stored value other than enabled or disabled throws
    /// instead of being replaced.
    /// </summary>
    public async Task BackupHeuristicsStateAsync(ICommandExecutor commandExecutor)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.HeuristicsOriginalState is not null)
            {
                if (_snapshot.HeuristicsOriginalState is not ("enabled" or "disabled"))
                {
                    throw new InvalidOperationException($"Invalid stored HeuristicsOriginalState: {_snapshot.HeuristicsOriginalState}");
                }

                return;
            }

            var output = await ReadTcpHeuristicsDumpAsync(commandExecutor);

            var parsedValue = ParseHeuristicsValue(output);
            if (parsedValue is null)
            {
                throw new InvalidOperationException("Unable to capture TCP heuristics state for rollback.");
            }

            // previous is null at this point because of the early return above. It is kept so the
            // field can be put back if the save fails.
            var previous = _snapshot.HeuristicsOriginalState;
            _snapshot.HeuristicsOriginalState = parsedValue;

            try
            {
                _logger.LogInformation("Captured rollback TCP heuristics state: {State}", parsedValue);
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.HeuristicsOriginalState = previous;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Follows the same pattern as BackupHeuristicsStateAsync, reading "int ip show global" and
    /// requiring exactly one Task Offload line.
    /// </summary>
    public async Task BackupTaskOffloadStateAsync(ICommandExecutor commandExecutor)
    {
        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            if (_snapshot.TaskOffloadOriginalState is not null)
            {
                if (_snapshot.TaskOffloadOriginalState is not ("enabled" or "disabled"))
                {
                    throw new InvalidOperationException($"Invalid stored TaskOffloadOriginalState: {_snapshot.TaskOffloadOriginalState}");
                }

                return;
            }

            var output = await ReadIpGlobalDumpAsync(commandExecutor);

            var parsedValue = ParseTaskOffloadValue(output);
            if (parsedValue is null)
            {
                throw new InvalidOperationException("Unable to capture task offload state for rollback.");
            }

            var previous = _snapshot.TaskOffloadOriginalState;
            _snapshot.TaskOffloadOriginalState = parsedValue;

            try
            {
                _logger.LogInformation("Captured rollback Task Offload state: {State}", parsedValue);
                await SaveUnsafeAsync();
            }
            catch
            {
                _snapshot.TaskOffloadOriginalState = previous;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Backs up, applies and verifies a task offload change. The value is trimmed and lowercased
    /// first, so " Enabled " becomes "enabled". If the re-read value differs, the method throws and
    /// the backup stays in the snapshot for a restore.
    /// </summary>
    public async Task ExecuteTaskOffloadAsync(string value, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", nameof(value));
        }

        var normalizedRequested = value.Trim().ToLowerInvariant();
        if (normalizedRequested is not ("enabled" or "disabled"))
        {
            throw new ArgumentException($"Invalid taskoffload value: {value}", nameof(value));
        }

        await BackupTaskOffloadStateAsync(commandExecutor);
        await commandExecutor.ExecuteAsync("netsh", $"int ip set global taskoffload={normalizedRequested}");

        var output = await ReadIpGlobalDumpAsync(commandExecutor);

        var observed = ParseTaskOffloadValue(output);
        if (!string.Equals(observed, normalizedRequested, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Task offload mutation was not confirmed. Observed: '{observed}', Expected: '{normalizedRequested}'");
        }
    }

    /// <summary>
    /// Backs up one supplemental template, runs the command through netsh, and re-reads the
    /// template to confirm the change. Only congestionprovider changes are accepted.
    /// </summary>
    public async Task ExecuteTcpSupplementalAsync(string command, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command is required.", nameof(command));
        }

        var template = ExtractSupplementalTemplate(command);
        var (setting, requested) = ExtractSettingAndValue(command);
        if (!setting.Equals("congestionprovider", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Netsh TCP supplemental setting '{setting}' cannot be safely rolled back.");
        }

        await BackupNetshTcpSupplementalStateAsync(commandExecutor, template);
        if (!_snapshot.NetshSupplementalTemplates.TryGetValue(NormalizeSupplementalTemplate(template), out var netshValues) ||
            !netshValues.ContainsKey("congestionprovider"))
        {
            throw new InvalidOperationException($"Netsh TCP supplemental state was not captured for template '{template}'.");
        }
        // The executor is given "netsh" as the program, so a leading "netsh " is stripped from the
        // arguments: "netsh int tcp ..." becomes "int tcp ...".
        var netshCommandText = command.StartsWith("netsh ", StringComparison.OrdinalIgnoreCase) ? command[6..].Trim() : command.Trim();
        await commandExecutor.ExecuteAsync("netsh", netshCommandText);

        var normalizedTemplate = NormalizeSupplementalTemplate(template);
        var output = await ReadTcpSupplementalDumpAsync(commandExecutor, normalizedTemplate);
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidOperationException($"Unable to verify netsh TCP supplemental mutation for {template}.");
        }

        var values = ParseNetshTcpSupplementalDump(output);
        // The expected reported value comes from SupplementalProviderPolicy, based on this
        // template, the requested value and the client check. It is not the requested text itself.
        var expected = SupplementalProviderPolicy.ExpectedProvider(
            normalizedTemplate,
            requested,
            SupplementalProviderPolicy.IsWindows11Client());
        // A missing key leaves observed null, and the check then fails.
        if (!values.TryGetValue(setting.ToLowerInvariant(), out var observed) ||
            !string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Netsh TCP supplemental mutation was not confirmed for {setting}. Observed: '{observed}', Expected: '{expected}'");
        }
    }

    /// <summary>
    /// Uses the same capture, run and verify steps for "int tcp set global". Verification parses
    /// with the display-order fallback, so a dump whose labels are not recognised can still confirm
    /// the change.
    /// </summary>
    public async Task ExecuteTcpGlobalAsync(string command, ICommandExecutor commandExecutor)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command is required.", nameof(command));
        }

        var (setting, requested) = ExtractSettingAndValue(command);
        var normalizedSetting = ResolveNetshTcpGlobalSettingKey(setting) ?? setting.ToLowerInvariant();
        if (!IsSupportedNetshRestoreValue(normalizedSetting, requested))
        {
            throw new InvalidOperationException($"Netsh TCP global setting '{setting}' cannot be safely rolled back.");
        }

        await BackupNetshTcpGlobalStateAsync(commandExecutor);
        if (!_snapshot.NetshValues.ContainsKey(normalizedSetting))
        {
            throw new InvalidOperationException($"Netsh TCP global setting '{setting}' was not captured for rollback.");
        }

        var netshCommand = command.StartsWith("netsh ", StringComparison.OrdinalIgnoreCase) ? command[6..].Trim() : command.Trim();
        await commandExecutor.ExecuteAsync("netsh", netshCommand);

        var output = await ReadTcpGlobalDumpAsync(commandExecutor);
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidOperationException($"Unable to verify netsh TCP global mutation for {setting}.");
        }

        var values = ParseNetshTcpGlobalDump(output, allowDisplayOrderFallback: true);
        // The comparison ignores case, so a request of "Normal" is confirmed by an observed
        // "normal".
        if (!values.TryGetValue(normalizedSetting, out var normalizedObserved) ||
            !string.Equals(normalizedObserved, requested, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Netsh TCP global mutation was not confirmed for {setting}. Observed: '{normalizedObserved}', Expected: '{requested}'");
        }
    }

    /// <summary>
    /// Blank operations are ignored. Any other text is appended and saved immediately, and it makes
    /// the snapshot count as having content.
    /// </summary>
    public async Task RecordAppliedOperationAsync(string operation)
    {
        if (string.IsNullOrWhiteSpace(operation))
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            await EnsureLoadedUnsafeAsync();
            _snapshot.AppliedOperations.Add(operation);
            await SaveUnsafeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Restores every captured item and returns a report instead of throwing for individual
    /// failures. The gate is held only while reloading; the restore steps then work on the loaded
    /// _snapshot, and DeleteSnapshotAsync waits on the gate again at the end.
    /// </summary>
    public async Task<ResetExecutionReport> RestoreSnapshotAsync(
        IRegistryManager registryManager,
        ICommandExecutor commandExecutor,
        IServiceOptimizer serviceOptimizer)
    {
        var report = new ResetExecutionReport { UsedSnapshot = true };
        await _gate.WaitAsync();
        try
        {
            // The file is always reread here, not only on first use, so the restore works from
            // what was last saved. A missing file gives an empty snapshot and the "missing" report
            // below.
            await LoadUnsafeAsync();
        }
        catch (Exception ex)
        {
            // A decryption, integrity or parse failure stops the restore here with a single failed
            // result, and the file is left in place.
            AddResetFailed(report, "snapshot", "load", ex.Message);
            return report;
        }
        finally
        {
            _gate.Release();
        }

        // The snapshot counts as missing when nothing restorable is held in memory after the load.
        if (!HasSnapshotContent(_snapshot))
        {
            report.SnapshotMissing = true;
            AddResetFailed(report, "snapshot", "rollback", "No encrypted rollback snapshot was found.");
            return report;
        }

        _logger.LogInformation(
            "Restoring rollback snapshot. Registry={Registry}, Services={Services}, QoS={QoS}, Priorities={Priorities}, Netsh={Netsh}",
            _snapshot.RegistryValues.Count,
            _snapshot.Services.Count,
            _snapshot.QosPolicies.Count,
            _snapshot.ServiceHostPriorities.Count,
            _snapshot.NetshValues.Count);

        // Registry values are restored first, in capture order.
        foreach (var registryItem in _snapshot.RegistryValues)
        {
            RestoreRegistryItem(report, registryManager, "registry", $"{registryItem.KeyPath}\\{registryItem.ValueName}", registryItem);
        }

        // Per-user service instances that ended with their Windows session are not restored;
        // their leftover registry key is removed and the entry is reported as done.
        var restorableServices = new List<ServiceBackupItem>();
        foreach (var service in _snapshot.Services)
        {
            if (PerUserServices.IsInstance(service.ServiceName) &&
                serviceOptimizer.GetServiceStatus(service.ServiceName)
                    .Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                RemoveOrphanServiceKey(registryManager, service.ServiceName);
                AddResetSucceeded(report, "service", $"{service.ServiceName}:ended",
                    "Per-user service instance ended with its Windows session.");
                continue;
            }

            restorableServices.Add(service);
        }

        // All start types are restored before any service is started or stopped, so a service that
        // must run is no longer disabled when it is started. Both passes go through
        // RestoreBestEffort, so their failures are reported as left-as-is.
        foreach (var service in restorableServices)
        {
            RestoreBestEffort(report, (attempt) => RestoreServiceStartup(attempt, registryManager, serviceOptimizer, service));
        }

        foreach (var service in restorableServices)
        {
            RestoreBestEffort(report, (attempt) => RestoreServiceStatus(attempt, serviceOptimizer, service));
        }

        // After QoS come the netsh global settings, the supplemental templates, task offload and
        // heuristics, and finally process priorities. Each step adds its own results to the
        // report.
        foreach (var qosPolicy in _snapshot.QosPolicies)
        {
            await RestoreQosPolicyAsync(report, commandExecutor, qosPolicy);
        }

        await RestoreNetshTcpGlobalStateAsync(report, commandExecutor, _snapshot.NetshValues);
        foreach (var supplemental in _snapshot.NetshSupplementalTemplates)
        {
            await RestoreNetshTcpSupplementalStateAsync(report, commandExecutor, supplemental.Key, supplemental.Value);
        }

        if (!string.IsNullOrWhiteSpace(_snapshot.TaskOffloadOriginalState))
        {
            await RestoreTaskOffloadStateAsync(report, commandExecutor, _snapshot.TaskOffloadOriginalState);
        }

        if (!string.IsNullOrWhiteSpace(_snapshot.HeuristicsOriginalState))
        {
            await RestoreHeuristicsStateAsync(report, commandExecutor, _snapshot.HeuristicsOriginalState);
        }

        foreach (var priority in _snapshot.ServiceHostPriorities)
        {
            await RestoreServiceHostPriorityAsync(report, commandExecutor, priority);
        }

        // On success the file is deleted and the in-memory snapshot reset. Otherwise the file
        // stays so a later call can retry; registry and service steps check the current value
        // first, so items already restored pass again.
        if (report.Success)
        {
            await DeleteSnapshotAsync();
        }
        else
        {
            _logger.LogWarning(
                "Rollback snapshot restore completed with failures. Snapshot kept for retry. Succeeded={Succeeded}, Failed={Failed}",
                report.Succeeded,
                report.Failed);
        }

        return report;
    }

    /// <summary>
    /// Throws with the reason of the first failed result, or with a generic message when no failed
    /// result has one.
    /// </summary>
    public async Task RestoreAllAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor, IServiceOptimizer serviceOptimizer)
    {
        var report = await RestoreSnapshotAsync(registryManager, commandExecutor, serviceOptimizer);
        if (!report.Success)
        {
              throw new InvalidOperationException(report.Results.FirstOrDefault(r => r.Status == "failed")?.Reason ?? "Rollback restore failed.");
        }
    }

    /// <summary>
    /// The initial capture covers only the netsh TCP global settings.
    /// </summary>
    public Task CaptureInitialStateAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor)
        => BackupNetshTcpGlobalStateAsync(commandExecutor);

    /// <summary>
    /// Behaves the same as RestoreAllAsync.
    /// </summary>
    public async Task RestoreInitialStateAsync(IRegistryManager registryManager, ICommandExecutor commandExecutor, IServiceOptimizer serviceOptimizer)
    {
        var report = await RestoreSnapshotAsync(registryManager, commandExecutor, serviceOptimizer);
        if (!report.Success)
        {
              throw new InvalidOperationException(report.Results.FirstOrDefault(r => r.Status == "failed")?.Reason ?? "Rollback restore failed.");
        }
    }

    /// <summary>
    /// Replaces _snapshot with the decrypted file contents. An empty result from Decrypt is treated
    /// as failure, and a snapshot whose SchemaVersion is zero or below is rejected. On any throw,
    /// _snapshot and _loaded keep their previous values.
    /// </summary>
    private async Task LoadUnsafeAsync()
    {
        // A missing file is a normal empty state, not an error.
        if (!File.Exists(_snapshotPath))
        {
            _snapshot = new NetworkSnapshot();
            _loaded = true;
            return;
        }

        var encryptedBytes = await File.ReadAllBytesAsync(_snapshotPath);
        var decryptedBytes = _dataProtectionService.Decrypt(encryptedBytes);
        if (decryptedBytes.Length == 0)
        {
            throw new InvalidOperationException("Rollback snapshot could not be decrypted or failed integrity validation.");
        }

        var snapshot = JsonSerializer.Deserialize<NetworkSnapshot>(decryptedBytes, _jsonOptions);
        if (snapshot is null || snapshot.SchemaVersion <= 0)
        {
            throw new InvalidOperationException("Rollback snapshot is invalid.");
        }

        _snapshot = snapshot;
        _loaded = true;
    }

    /// <summary>
    /// Loads only on first use. After a failed first load _loaded stays false, so the next call
    /// tries again.
    /// </summary>
    private async Task EnsureLoadedUnsafeAsync()
    {
        if (!_loaded)
        {
            await LoadUnsafeAsync();
        }
    }

    /// <summary>
    /// The caller must hold the gate. The whole snapshot is serialised and encrypted on every save.
    /// </summary>
    private async Task SaveUnsafeAsync()
    {
        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_snapshotPath)!);

        var json = JsonSerializer.SerializeToUtf8Bytes(_snapshot, _jsonOptions);
        var encryptedBytes = _dataProtectionService.Encrypt(json);

        // An empty result from Encrypt signals failure, matching the empty-result check in
        // LoadUnsafeAsync.
        if (encryptedBytes.Length == 0)
        {
            throw new InvalidOperationException("Rollback snapshot encryption failed.");
        }

        // The data is written to a side file, which is then moved over the target with overwrite.
        // An interrupted write leaves the previous snapshot intact rather than a truncated one.
        var tempPath = $"{_snapshotPath}.tmp";
        await File.WriteAllBytesAsync(tempPath, encryptedBytes);
        File.Move(tempPath, _snapshotPath, true);
    }

    /// <summary>
    /// Waits on the gate itself, so it must be called only when the caller does not hold it.
    /// Afterwards the in-memory snapshot is new and marked loaded, so no stale entries come back
    /// from memory.
    /// </summary>
    private async Task DeleteSnapshotAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (File.Exists(_snapshotPath))
            {
                File.Delete(_snapshotPath);
            }

            _snapshot = new NetworkSnapshot();
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uses the same key-path normalisation as BackupRegistryValueState, so service entries and
    /// plain registry entries share one key-path form.
    /// </summary>
    private static RegistryBackupItem CreateRegistryItem(string keyPath, string valueName, object? value, RegistryValueKind valueKind, bool valueExists)
    {
        return new RegistryBackupItem
        {
            KeyPath = RegistryManager.NormalizeKeyPath(keyPath),
            ValueName = valueName,
            Value = value,
            ValueKind = (int)valueKind,
            ValueExists = valueExists,
            CapturedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Puts one registry value back and confirms it with a second read, recording the outcome under
    /// the given type and identifier. Both branches skip the write when the value is already in the
    /// wanted state, so rerunning a partly failed restore succeeds on items already done.
    /// </summary>
    private static void RestoreRegistryItem(
        ResetExecutionReport report,
        IRegistryManager registryManager,
        string type,
        string identifier,
        RegistryBackupItem item)
    {
        ExecuteResetAction(
            report,
            type,
            identifier,
            () =>
            {
                var valueKind = (RegistryValueKind)item.ValueKind;
                // The value was absent before the run, so it is deleted. Deletion is skipped when
                // the value is already gone, or when it is a service's DelayedAutoStart of 0,
                // which counts as absent.
                if (!item.ValueExists)
                {
                    if (RegistryValueIsAlreadyAbsentOrEquivalent(registryManager, item))
                    {
                        return;
                    }

                    registryManager.DeleteValue(item.KeyPath, item.ValueName);
                    if (!RegistryValueIsAlreadyAbsentOrEquivalent(registryManager, item))
                    {
                        throw new InvalidOperationException($"Registry value deletion was not confirmed for {item.KeyPath}\\{item.ValueName}.");
                    }

                    return;
                }

                // After a load, Value is a JsonElement. It is converted to the captured kind
                // before comparing and writing.
                var restoredValue = ConvertRegistrySnapshotValue(item.Value, valueKind);
                if (RegistryValueAlreadyMatches(registryManager, item, restoredValue, valueKind))
                {
                    return;
                }

                registryManager.SetValue(item.KeyPath, item.ValueName, restoredValue, valueKind);
                if (!RegistryValueAlreadyMatches(registryManager, item, restoredValue, valueKind))
                {
                    throw new InvalidOperationException($"Registry value restore was not confirmed for {item.KeyPath}\\{item.ValueName}.");
                }
            },
            item.ValueExists ? "Restored captured value." : "Deleted value absent before run.");
    }

    /// <summary>
    /// A read error counts as "not matching", so the caller writes the value and then records a
    /// failed confirmation instead of throwing from here.
    /// </summary>
    private static bool RegistryValueAlreadyMatches(
        IRegistryManager registryManager,
        RegistryBackupItem item,
        object? expectedValue,
        RegistryValueKind expectedKind)
    {
        try
        {
            if (!registryManager.TryGetValue(item.KeyPath, item.ValueName, out var currentValue, out var currentKind))
            {
                return false;
            }

            return RegistryValuesEqual(currentValue, currentKind, expectedValue, expectedKind);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when the value is missing. A read error gives false, which makes the caller
    /// attempt the delete.
    /// </summary>
    private static bool RegistryValueIsAlreadyAbsentOrEquivalent(
        IRegistryManager registryManager,
        RegistryBackupItem item)
    {
        try
        {
            if (!registryManager.TryGetValue(item.KeyPath, item.ValueName, out var currentValue, out var currentKind))
            {
                return true;
            }

            return IsAbsentDelayedAutoStartEquivalent(item, currentValue, currentKind);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Treats a service's DelayedAutoStart of 0 like a missing value. Example: a DWord 0 under
    /// ...\Services\X counts as absent, while a DWord 1, a string kind, or any other value name
    /// does not.
    /// </summary>
    private static bool IsAbsentDelayedAutoStartEquivalent(
        RegistryBackupItem item,
        object? currentValue,
        RegistryValueKind currentKind)
    {
        if (!item.ValueName.Equals("DelayedAutoStart", StringComparison.OrdinalIgnoreCase) ||
            !item.KeyPath.Contains(@"\SYSTEM\CurrentControlSet\Services\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (currentKind != RegistryValueKind.DWord && currentKind != RegistryValueKind.Unknown)
        {
            return false;
        }

        try
        {
            return Convert.ToInt32(currentValue, CultureInfo.InvariantCulture) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares a live value with a captured one after converting both to the expected kind. An
    /// Unknown current kind skips the kind check. Arrays are compared element by element, so two
    /// separate byte[] instances holding the same bytes count as equal.
    /// </summary>
    private static bool RegistryValuesEqual(
        object? currentValue,
        RegistryValueKind currentKind,
        object? expectedValue,
        RegistryValueKind expectedKind)
    {
        if (currentKind != RegistryValueKind.Unknown && currentKind != expectedKind)
        {
            return false;
        }

        object? normalizedCurrent;
        object? normalizedExpected;
        try
        {
            // Converting both sides the same way makes a stored JsonElement 1 and a live int 1
            // both Int32 1. A conversion error means the values are not equal.
            normalizedCurrent = ConvertRegistrySnapshotValue(currentValue, expectedKind);
            normalizedExpected = ConvertRegistrySnapshotValue(expectedValue, expectedKind);
        }
        catch
        {
            return false;
        }

        return normalizedCurrent switch
        {
            byte[] currentBytes when normalizedExpected is byte[] expectedBytes =>
                currentBytes.SequenceEqual(expectedBytes),
            string[] currentStrings when normalizedExpected is string[] expectedStrings =>
                currentStrings.SequenceEqual(expectedStrings, StringComparer.Ordinal),
            _ => Equals(normalizedCurrent, normalizedExpected)
        };
    }

    /// <summary>
    /// Turns a stored or live value into the .NET type the registry API uses for a kind.
    /// JsonElement values go to the shared JSON helper; null becomes an empty string for String and
    /// the integer 0 for every other kind.
    /// </summary>
    private static object? ConvertRegistrySnapshotValue(object? value, RegistryValueKind valueKind)
    {
        if (value is JsonElement element)
        {
            return NetworkTweakerPureHelpers.ConvertRegistryValueFromJson(element, valueKind);
        }

        if (value is null)
        {
            return valueKind == RegistryValueKind.String ? string.Empty : 0;
        }

        return valueKind switch
        {
            RegistryValueKind.DWord => Convert.ToInt32(value),
            RegistryValueKind.QWord => Convert.ToInt64(value),
            RegistryValueKind.Binary => value is byte[] bytes ? bytes : Convert.FromBase64String(value.ToString() ?? string.Empty),
            RegistryValueKind.MultiString => value is string[] values ? values : new[] { value.ToString() ?? string.Empty },
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Starts or stops the service to match the captured state. The action is skipped when the
    /// state already matches, and the status is re-read afterwards to confirm. Any other captured
    /// state is reported as succeeded with no action.
    /// </summary>
    private static void RestoreServiceStatus(ResetExecutionReport report, IServiceOptimizer serviceOptimizer, ServiceBackupItem service)
    {
        var status = (service.Status ?? string.Empty).Trim();
        if (status.Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            ExecuteResetAction(
                report,
                "service-state",
                $"{service.ServiceName}:running",
                () =>
                {
                    if (serviceOptimizer.GetServiceStatus(service.ServiceName).Equals("Running", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    serviceOptimizer.StartService(service.ServiceName);
                    var observed = serviceOptimizer.GetServiceStatus(service.ServiceName);
                    if (!observed.Equals("Running", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Service status after restore is {observed}.");
                    }
                },
                "Restored running state.");
            return;
        }

        if (status.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
        {
            ExecuteResetAction(
                report,
                "service-state",
                $"{service.ServiceName}:stopped",
                () =>
                {
                    if (serviceOptimizer.GetServiceStatus(service.ServiceName).Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    serviceOptimizer.StopService(service.ServiceName);
                    var observed = serviceOptimizer.GetServiceStatus(service.ServiceName);
                    if (!observed.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Service status after restore is {observed}.");
                    }
                },
                "Restored stopped state.");
            return;
        }

        AddResetSucceeded(report, "service-state", $"{service.ServiceName}:{status}", "Original state did not require a start/stop action.");
    }

    /// <summary>
    /// Reads a registry number leniently. Null, non-numeric JSON, and values that Convert cannot
    /// handle all become 0; for example, a JsonElement string "2" gives 2 and a JsonElement true
    /// gives 0.
    /// </summary>
    private static int ConvertToInt32Value(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
            {
                return number;
            }

            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed))
            {
                return parsed;
            }

            return 0;
        }

        try
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Restores a service's start type, then its DelayedAutoStart flag. A Start value absent at
    /// capture defaults to 3 (demand), and an absent DelayedAutoStart defaults to 0.
    /// </summary>
    private static void RestoreServiceStartup(
        ResetExecutionReport report,
        IRegistryManager registryManager,
        IServiceOptimizer serviceOptimizer,
        ServiceBackupItem service)
    {
        var startType = service.StartupType?.ValueExists == true ? ConvertToInt32Value(service.StartupType.Value) : 3;
        var delayedAutoStart = service.DelayedAutoStart?.ValueExists == true && service.DelayedAutoStart.Value is not null
            ? ConvertToInt32Value(service.DelayedAutoStart.Value)
            : 0;
        // Maps the Start number to the name ConfigureServiceStartup takes. Start 2 with
        // DelayedAutoStart 1 gives "delayed-auto", Start 2 alone gives "auto", and an unlisted
        // number such as 7 falls back to "demand".
        var startupType = startType switch
        {
            2 when delayedAutoStart == 1 => "delayed-auto",
            2 => "auto",
            0 => "boot",
            1 => "system",
            3 => "demand",
            4 => "disabled",
            _ => "demand"
        };
        var serviceKey = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{service.ServiceName}";

        ExecuteResetAction(
            report,
            "service-startup",
            $"{service.ServiceName}:{startupType}",
            () =>
            {
                try
                {
                    serviceOptimizer.ConfigureServiceStartup(service.ServiceName, startupType);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("simulated", StringComparison.Ordinal))
                    {
                        throw;
                    }

                    // If the configuration call failed but the registry already shows the wanted
                    // Start value, the step counts as done.
                    if (registryManager.TryGetValue(serviceKey, "Start", out var currentStart, out _) &&
                        ConvertToInt32Value(currentStart) == startType)
                    {
                        return;
                    }

                    try
                    {
                        // As a last resort, Start is written directly, but only when it existed at
                        // capture. Otherwise the original exception is rethrown.
                        if (service.StartupType?.ValueExists == true)
                        {
                            registryManager.SetValue(
                                serviceKey,
                                "Start",
                                startType,
                                RegistryValueKind.DWord);
                            return;
                        }
                    }
                    catch
                    {
                        // The fallback write failed as well: the original failure is reported below.
                    }

                    throw;
                }

                // Even after a successful call, the Start value is re-read and must equal the
                // captured number.
                if (!registryManager.TryGetValue(serviceKey, "Start", out var observedStart, out _) ||
                    ConvertToInt32Value(observedStart) != startType)
                {
                    throw new InvalidOperationException($"Service startup configuration was not confirmed for {service.ServiceName}.");
                }
            },
            "Restored captured service startup type.");

        // When delayed start was on but Start was not 2, the flag is set separately, because
        // "delayed-auto" is chosen only for Start 2.
        if (delayedAutoStart == 1 && startType != 2)
        {
            ExecuteResetAction(
                report,
                "service-startup",
                $"{service.ServiceName}:delayed",
                () =>
                {
                    serviceOptimizer.ConfigureServiceDelayedAutoStart(service.ServiceName, true);
                    if (!registryManager.TryGetValue(serviceKey, "DelayedAutoStart", out var observedDelayed, out _) ||
                        ConvertToInt32Value(observedDelayed) != 1)
                    {
                        throw new InvalidOperationException($"Service delayed-auto configuration was not confirmed for {service.ServiceName}.");
                    }
                },
                "Restored captured service delayed-auto configuration.");
        }
        else if (service.DelayedAutoStart?.ValueExists == false &&
                 registryManager.TryGetValue(serviceKey, "DelayedAutoStart", out var currentDelayedAutoStart, out var currentDelayedAutoStartKind) &&
                 !IsAbsentDelayedAutoStartEquivalent(service.DelayedAutoStart, currentDelayedAutoStart, currentDelayedAutoStartKind))
        {
            // Reached only when the captured item says the value was absent and it now holds
            // something other than 0. A service without a DelayedAutoStart item skips this branch.
            ExecuteResetAction(
                report,
                "service-startup",
                $"{service.ServiceName}:DelayedAutoStart",
                () => registryManager.DeleteValue(serviceKey, "DelayedAutoStart"),
                "Deleted DelayedAutoStart value absent before run.");
        }
    }

    /// <summary>
    /// A policy recorded as absent is removed, and the removal is confirmed by the script's
    /// "qos-removed" output. For a record marked as existing, nothing is run; success is reported
    /// only when RequireConfirmedAbsence does not throw.
    /// </summary>
    private static async Task RestoreQosPolicyAsync(ResetExecutionReport report, ICommandExecutor commandExecutor, QosPolicyBackupItem policy)
    {
        if (!policy.Existed)
        {
            await ExecuteResetActionAsync(
                report,
                "qos",
                $"{policy.Name}:remove",
                async () =>
                {
                    var removalScript = QosPolicyProtection.MutationScript(policy.Name, null);
                    var removed = (await commandExecutor.ExecutePowerShellAsync(removalScript)).Trim();
                    if (removed != "qos-removed")
                    {
                        throw new InvalidOperationException($"QoS removal was not confirmed: '{removed}'");
                    }
                },
                "Removed QoS policy.");
            return;
        }

        try
        {
            QosPolicyProtection.RequireConfirmedAbsence(policy);
            AddResetSucceeded(report, "qos", $"{policy.Name}:state", "Captured QoS policy is preserved.");
        }
        catch (Exception ex)
        {
            AddResetFailed(report, "qos", policy.Name, ex.Message);
        }
    }

    /// <summary>
    /// Restores global TCP settings from the captured dictionary. All values are checked first, and
    /// one invalid value records a single failure and restores none of them. Each command is then
    /// run and confirmed on its own, so one failed command does not stop the others.
    /// </summary>
    private static async Task RestoreNetshTcpGlobalStateAsync(
        ResetExecutionReport report,
        ICommandExecutor commandExecutor,
        Dictionary<string, string> netshValues)
    {
        var valuesToRestore = ExpandRestorableNetshTcpGlobalValues(netshValues);

        foreach (var entry in valuesToRestore)
        {
            if (!IsSupportedNetshRestoreValue(entry.Key, entry.Value))
            {
                AddResetFailed(report, "netsh", entry.Key, $"Invalid captured netsh value: {entry.Value}");
                return;
            }
        }

        foreach (var command in BuildNetshRestoreCommands(valuesToRestore))
        {
            // The setting and expected value are read back from the built command: "int tcp set
            // global rss=enabled" gives ("rss", "enabled").
            var (setting, expected) = ExtractSettingAndValue(command);
            var normalizedSetting = ResolveNetshTcpGlobalSettingKey(setting) ?? setting.ToLowerInvariant();
            await ExecuteResetActionAsync(
                report,
                "netsh",
                $"netsh {command}",
                async () =>
                {
                    await commandExecutor.ExecuteAsync("netsh", command);
                    var output = await ReadTcpGlobalDumpAsync(commandExecutor);
                    var observed = ParseNetshTcpGlobalDump(output, allowDisplayOrderFallback: true).GetValueOrDefault(normalizedSetting);
                    if (!string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Netsh TCP global restore was not confirmed for {setting}.");
                    }
                },
                "Restored captured TCP global setting.");
        }
    }

    /// <summary>
    /// Builds the restore set. Explicitly captured keys take precedence, and keys missing from them
    /// are filled from raw_dump parsed with the display-order fallback. raw_dump and
    /// congestionprovider are removed, so they neither fail the check in
    /// RestoreNetshTcpGlobalStateAsync nor produce commands.
    /// </summary>
    private static Dictionary<string, string> ExpandRestorableNetshTcpGlobalValues(Dictionary<string, string> netshValues)
    {
        // The copy ignores case in its keys, whatever comparer the deserialised dictionary has.
        var valuesToRestore = new Dictionary<string, string>(netshValues, StringComparer.OrdinalIgnoreCase);
        if (netshValues.TryGetValue("raw_dump", out var rawDump) && !string.IsNullOrWhiteSpace(rawDump))
        {
            foreach (var parsed in ParseNetshTcpGlobalDump(rawDump, allowDisplayOrderFallback: true))
            {
                if (!valuesToRestore.ContainsKey(parsed.Key))
                {
                    valuesToRestore[parsed.Key] = parsed.Value;
                }
            }
        }

        valuesToRestore.Remove("raw_dump");
        valuesToRestore.Remove("congestionprovider");
        return valuesToRestore;
    }

    /// <summary>
    /// Restores a process priority only for the captured process. A service that was not running
    /// counts as a success with no action, and an entry without a positive process id or start time
    /// fails. The script's three accepted outputs all count as success, including the process
    /// having exited or been replaced.
    /// </summary>
    private static async Task RestoreServiceHostPriorityAsync(
        ResetExecutionReport report,
        ICommandExecutor commandExecutor,
        ServiceHostPriorityBackupItem priority)
    {
        if (!priority.WasRunning)
        {
            AddResetSucceeded(report, "service-host-priority", priority.ServiceName, "Service host was not running before run.");
            return;
        }

        if (priority.ProcessId <= 0 || priority.StartTimeUtcTicks <= 0)
        {
            AddResetFailed(report, "service-host-priority", priority.ServiceName, "Legacy service-host priority without process identity cannot be safely restored.");
            return;
        }

        var script = ServiceHostPriorityProtection.RestoreScript(priority);
        await ExecuteResetActionAsync(
            report,
            "service-host-priority",
            $"{priority.ServiceName}:{priority.PriorityClass}",
            async () =>
            {
                var result = (await commandExecutor.ExecutePowerShellAsync(script)).Trim();
                if (result is not "process-exited" and not "process-replaced" and not "priority-restored")
                {
                    throw new InvalidOperationException($"Priority restore was not confirmed: '{result}'");
                }
            },
            "Restored captured service-host priority.");
    }

    private static string BuildOptionalServiceHostPriorityRestoreScript(string serviceName, string priorityClass)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("Service name is required.", nameof(serviceName));
        }

        var escapedServiceName = serviceName.Replace("'", "''");
        var normalizedPriority = NetworkTweakerPureHelpers.NormalizeProcessPriorityClass(priorityClass);
        return
            "$service = Get-CimInstance Win32_Service -Filter 'Name=''" + escapedServiceName + "''' -ErrorAction Stop; " +
            "if (-not $service) { 'service-missing' } " +
            "elseif ($service.ProcessId -le 0) { 'service-not-running' } " +
            "else { $process = Get-Process -Id $service.ProcessId -ErrorAction Stop; " +
            "$process.PriorityClass = [System.Diagnostics.ProcessPriorityClass]::" + normalizedPriority + "; " +
            "'priority-restored' }";
    }

    /// <summary>
    /// Turns netsh "Label : value" lines into setting keys. A value is stored only when its label
    /// is recognised and the value is valid for that key, and a later line overwrites an earlier
    /// one. Every non-empty value is also collected in display order; with the fallback on,
    /// positional matches fill only keys that labels did not set.
    /// </summary>
    internal static Dictionary<string, string> ParseNetshTcpGlobalDump(
        string dump,
        bool allowDisplayOrderFallback = false)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var orderedCandidates = new List<string>();
        foreach (var line in dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first colon keeps any later colons inside the value.
            var separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }

            // Example: "Receive Window Auto-Tuning Level : normal" gives the label
            // "receivewindowautotuninglevel", which maps to key "autotuninglevel" with value
            // "normal".
            var setting = NormalizeNetshLabel(line[..separator]);
            var value = NormalizeNetshValue(line[(separator + 1)..]);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            orderedCandidates.Add(value);
            var settingKey = ResolveNetshTcpGlobalSettingKey(setting);
            if (settingKey is not null &&
                IsSupportedNetshRestoreValue(settingKey, value))
            {
                values[settingKey] = value;
            }
        }

        if (allowDisplayOrderFallback)
        {
            foreach (var pair in ParseNetshTcpGlobalDumpByDisplayOrder(orderedCandidates))
            {
                if (!values.ContainsKey(pair.Key))
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }

        return values;
    }

    /// <summary>
    /// Assigns values by position when labels are not recognised, and needs at least seven
    /// candidates. Each key takes the next candidate that is valid for it and passes over the rest.
    /// If no candidate fits a key, that key and every later key stay unassigned.
    /// </summary>
    private static Dictionary<string, string> ParseNetshTcpGlobalDumpByDisplayOrder(
        IReadOnlyList<string> orderedCandidates)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var settingKeys = new[]
        {
            "rss",
            "autotuninglevel",
            "ecncapability",
            "timestamps",
            "initialrto",
            "rsc",
            "nonsackrttresiliency"
        };

        if (orderedCandidates.Count < settingKeys.Length)
        {
            return values;
        }

        // Example with the eight candidates enabled, normal, ctcp, disabled, disabled, 1000,
        // enabled, enabled: rss=enabled and autotuninglevel=normal; ctcp is skipped at ECN; then
        // ecncapability=disabled, timestamps=disabled, initialrto=1000, rsc=enabled and
        // nonsackrttresiliency=enabled.
        var index = 0;
        for (var candidateIndex = 0; candidateIndex < orderedCandidates.Count && index < settingKeys.Length; candidateIndex++)
        {
            var raw = orderedCandidates[candidateIndex];
            var settingKey = settingKeys[index];
            // "default" is valid for both ECN and the congestion provider, so with more than seven
            // candidates a "default" at this step is skipped as well.
            if (settingKey == "ecncapability" &&
                orderedCandidates.Count > settingKeys.Length &&
                IsSupportedNetshSupplementalRestoreValue("congestionprovider", raw))
            {
                // A congestion provider value listed before ECN is not attributed to ECN.
                continue;
            }

            if (IsSupportedNetshRestoreValue(settingKey, raw))
            {
                values[settingKey] = raw;
                index++;
            }
        }

        return values;
    }

    /// <summary>
    /// Matches a normalised label against known spellings by substring. Keys are checked in this
    /// fixed order, the first match wins, and null is returned when none match. The lists hold the
    /// English labels and several localised spellings.
    /// </summary>
    private static string? ResolveNetshTcpGlobalSettingKey(string normalizedLabel)
    {
        if (ContainsAny(normalizedLabel, "receivesidescalingstate", "tatdemisealechellecotereception", "tatdemisealechellecoterception", "etatmisealechellecotereception", "etatdemisealechellecotereception", "etatdelamisealechellecotereception"))
        {
            return "rss";
        }
        if (ContainsAny(normalizedLabel, "receivewindowautotuninglevel", "rglageautofentrederception", "rglageautofenetredereception", "reglageautofenetredereception", "reglageautomatiquefenetredereception", "niveaureglageautofenetredereception", "niveaudereglageautofenetredereception", "niveaureglageautomatiquefenetredereception", "niveaudereglageautomatiquefenetredereception"))
        {
            return "autotuninglevel";
        }
        if (ContainsAny(normalizedLabel, "ecncapability", "capaciteecn", "fonctionnalitecn", "fonctionnaliteecn"))
        {
            return "ecncapability";
        }
        if (ContainsAny(normalizedLabel, "rfc1323timestamps", "horodatagesrfc1323", "horodatagerfc1323"))
        {
            return "timestamps";
        }
        if (ContainsAny(normalizedLabel, "receivesegmentcoalescingstate", "tatrscreceivesegmentcoalescing", "etatfusionsegmentsrecus", "etatdefusiondessegmentsrecus", "etatdelafusiondessegmentsrecus", "etatcoalescencesegmentsrecus", "etatdelacoalescencedessegmentsrecus"))
        {
            return "rsc";
        }
        if (ContainsAny(normalizedLabel, "nonsackrttresiliency", "resiliencenonsackrtt", "rsiliencenonsackrtt", "resiliencerttsanssack", "resiliencerttnonsack"))
        {
            return "nonsackrttresiliency";
        }
        if (ContainsAny(normalizedLabel, "initialrto", "rtoinitial"))
        {
            return "initialrto";
        }

        return null;
    }

    private static bool ContainsAny(string value, params string[] candidates) =>
        candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Canonicalises a netsh value. A leading integer takes precedence, so "3000 ms" gives "3000".
    /// Otherwise the text is reduced by NormalizeNetshText and synonyms are mapped; for example,
    /// "Désactivé" reduces to "desactive" and maps to "disabled". Unlisted text such as "normal" is
    /// returned in its reduced form.
    /// </summary>
    private static string NormalizeNetshValue(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var firstToken = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? text;
        if (int.TryParse(firstToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var normalized = NormalizeNetshText(text);
        if (normalized is "enabled" or "enable" or "active" or "actif" or "activee" or "oui" or "true")
        {
            return "enabled";
        }

        if (normalized is "disabled" or "disable" or "inactif" or "desactive" or "desactivee" or "non" or "false")
        {
            return "disabled";
        }

        if (normalized is "highlyrestricted" or "tresrestreint" or "tresrestreinte")
        {
            return "highlyrestricted";
        }

        if (normalized is "restricted" or "restreint" or "restreinte")
        {
            return "restricted";
        }

        if (normalized is "experimental")
        {
            return "experimental";
        }

        if (normalized is "default" or "defaut" or "pardefaut")
        {
            return "default";
        }

        return normalized;
    }

    /// <summary>
    /// Lists the values each global setting may be restored to. Unknown keys are never restorable,
    /// and initialrto accepts any integer.
    /// </summary>
    private static bool IsSupportedNetshRestoreValue(string settingKey, string value)
    {
        return settingKey switch
        {
            "rss" or "rsc" or "timestamps" or "nonsackrttresiliency" =>
                value is "enabled" or "disabled",
            "autotuninglevel" =>
                value is "disabled" or "highlyrestricted" or "restricted" or "normal" or "experimental",
            "ecncapability" =>
                value is "enabled" or "disabled" or "default",
            "initialrto" =>
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
            _ => false
        };
    }

    /// <summary>
    /// Yields restore commands in a fixed order, one for each key present. Commands are produced
    /// only as the caller enumerates them.
    /// </summary>
    private static IEnumerable<string> BuildNetshRestoreCommands(Dictionary<string, string> values)
    {
        if (values.TryGetValue("autotuninglevel", out var autoTuningLevel))
        {
            yield return $"int tcp set global autotuninglevel={autoTuningLevel}";
        }

        if (values.TryGetValue("rss", out var rss))
        {
            yield return $"int tcp set global rss={rss}";
        }

        if (values.TryGetValue("timestamps", out var timestamps))
        {
            yield return $"int tcp set global timestamps={timestamps}";
        }

        if (values.TryGetValue("rsc", out var rsc))
        {
            yield return $"int tcp set global rsc={rsc}";
        }

        if (values.TryGetValue("nonsackrttresiliency", out var nonSackResiliency))
        {
            yield return $"int tcp set global nonsackrttresiliency={nonSackResiliency}";
        }

        if (values.TryGetValue("ecncapability", out var ecncapability))
        {
            yield return $"int tcp set global ecncapability={ecncapability}";
        }

        if (values.TryGetValue("initialrto", out var initialRto))
        {
            yield return $"int tcp set global initialrto={initialRto}";
        }
    }

    /// <summary>
    /// Extracts only the congestion provider. Lines with other labels or unsupported provider names
    /// are ignored, and a later matching line overwrites an earlier one.
    /// </summary>
    internal static Dictionary<string, string> ParseNetshTcpSupplementalDump(
        string dump,
        bool allowDisplayOrderFallback = false)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }

            var setting = NormalizeNetshLabel(line[..separator]);
            var value = NormalizeNetshValue(line[(separator + 1)..]);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (ContainsAny(setting, "congestioncontrolprovider", "congestionprovider", "fournisseurcontrolecongestion", "fournisseurdecontrolecongestion", "fournisseurcontroledecongestion", "fournisseurdecontroledecongestion", "fournisseurcontrlecongestion", "fournisseurdecontrlecongestion", "fournisseurcontrledecongestion", "fournisseurdecontrledecongestion") &&
                IsSupportedNetshSupplementalRestoreValue("congestionprovider", value))
            {
                values["congestionprovider"] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Providers accepted both for capture and for restore.
    /// </summary>
    private static bool IsSupportedNetshSupplementalRestoreValue(string settingKey, string value)
    {
        return settingKey switch
        {
            "congestionprovider" =>
                value is "none" or "ctcp" or "bbr2" or "dctcp" or "cubic" or "default" or "newreno" or "ledbat",
            _ => false
        };
    }

    /// <summary>
    /// Checks the template name and all captured values before running anything. An unsupported
    /// template or an invalid value records one failure, and that template is skipped.
    /// </summary>
    private static async Task RestoreNetshTcpSupplementalStateAsync(
        ResetExecutionReport report,
        ICommandExecutor commandExecutor,
        string template,
        Dictionary<string, string> values)
    {
        string normalizedTemplate;
        try
        {
            normalizedTemplate = NormalizeSupplementalTemplate(template);
        }
        catch (Exception ex)
        {
            AddResetFailed(report, "netsh-supplemental", template, ex.Message);
            return;
        }

        foreach (var entry in values)
        {
            if (!entry.Key.Equals("raw_dump", StringComparison.OrdinalIgnoreCase) &&
                !IsSupportedNetshSupplementalRestoreValue(entry.Key, entry.Value))
            {
                AddResetFailed(report, "netsh-supplemental", $"{normalizedTemplate}:{entry.Key}", $"Invalid captured netsh supplemental value: {entry.Value}");
                return;
            }
        }

        if (values.TryGetValue("congestionprovider", out var congestionProvider) &&
            IsSupportedNetshSupplementalRestoreValue("congestionprovider", congestionProvider))
        {
            await ExecuteResetActionAsync(
                report,
                "netsh-supplemental",
                $"{normalizedTemplate}:congestionprovider",
                async () =>
                {
                    await commandExecutor.ExecuteAsync("netsh", $"int tcp set supplemental template={normalizedTemplate} congestionprovider={congestionProvider}");
                    var output = await ReadTcpSupplementalDumpAsync(commandExecutor, normalizedTemplate);
                    var observed = ParseNetshTcpSupplementalDump(output)
                        .GetValueOrDefault("congestionprovider");
                    // Confirmation uses the same policy-derived expected value as
                    // ExecuteTcpSupplementalAsync.
                    var expected = SupplementalProviderPolicy.ExpectedProvider(
                        normalizedTemplate,
                        congestionProvider,
                        SupplementalProviderPolicy.IsWindows11Client());
                    if (!string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Netsh TCP supplemental restore was not confirmed for {normalizedTemplate}.");
                    }
                },
                "Restored captured TCP supplemental setting.");
        }
    }

    /// <summary>
    /// A stored value other than enabled or disabled is recorded as a failure without running
    /// netsh.
    /// </summary>
    private static async Task RestoreHeuristicsStateAsync(
        ResetExecutionReport report,
        ICommandExecutor commandExecutor,
        string heuristicsState)
    {
        var normalized = heuristicsState.Trim().ToLowerInvariant();
        if (normalized is not ("enabled" or "disabled"))
        {
            AddResetFailed(report, "netsh-heuristics", "heuristics", $"Invalid captured heuristics value: {heuristicsState}");
            return;
        }

        await ExecuteResetActionAsync(
            report,
            "netsh-heuristics",
            $"heuristics:{normalized}",
            async () =>
            {
                await commandExecutor.ExecuteAsync("netsh", $"int tcp set heuristics {normalized}");
                var output = await ReadTcpHeuristicsDumpAsync(commandExecutor);
                var observed = ParseHeuristicsValue(output);
                if (!string.Equals(observed, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Heuristics restore was not confirmed. Observed: '{observed}', Expected: '{normalized}'");
                }
            },
            "Restored captured TCP heuristics setting.");
    }

    /// <summary>
    /// Returns the first line whose value reduces to an enabled or disabled word, without checking
    /// the label, or null if there is none. Example: "Window Scaling heuristics : disabled" gives
    /// "disabled".
    /// </summary>
    internal static string? ParseHeuristicsValue(string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
        {
            return null;
        }

        foreach (var line in dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }

            var value = line[(separator + 1)..].Trim().ToLowerInvariant();
            switch (NormalizeNetshText(value))
            {
                case "enabled" or "active" or "activee":
                    return "enabled";
                case "disabled" or "desactive" or "desactivee":
                    return "disabled";
            }
        }

        return null;
    }

    /// <summary>
    /// Follows the same check, run and confirm pattern as RestoreHeuristicsStateAsync, using "int
    /// ip set global" and a re-read of "int ip show global".
    /// </summary>
    private static async Task RestoreTaskOffloadStateAsync(
        ResetExecutionReport report,
        ICommandExecutor commandExecutor,
        string taskOffloadState)
    {
        var normalized = taskOffloadState.Trim().ToLowerInvariant();
        if (normalized is not ("enabled" or "disabled"))
        {
            AddResetFailed(report, "netsh-taskoffload", "taskoffload", $"Invalid captured taskoffload value: {taskOffloadState}");
            return;
        }

        await ExecuteResetActionAsync(
            report,
            "netsh-taskoffload",
            $"taskoffload:{normalized}",
            async () =>
            {
                await commandExecutor.ExecuteAsync("netsh", $"int ip set global taskoffload={normalized}");
                var output = await ReadIpGlobalDumpAsync(commandExecutor);
                var observed = ParseTaskOffloadValue(output);
                if (!string.Equals(observed, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Task offload restore was not confirmed. Observed: '{observed}', Expected: '{normalized}'");
                }
            },
            "Restored captured Task Offload setting.");
    }

    /// <summary>
    /// Splits the command at the last '=' and takes the word just before it as the setting.
    /// Example: "int tcp set supplemental template=internet congestionprovider=cubic" gives
    /// ("congestionprovider", "cubic"). A command without '=' throws.
    /// </summary>
    private static (string Setting, string Value) ExtractSettingAndValue(string command)
    {
        var lastEqualsIndex = command.LastIndexOf('=');
        if (lastEqualsIndex < 0)
        {
            throw new ArgumentException($"Invalid netsh command without '=': {command}", nameof(command));
        }

        var value = command[(lastEqualsIndex + 1)..].Trim();
        var left = command[..lastEqualsIndex].Trim();
        var lastSpaceIndex = left.LastIndexOf(' ');
        var setting = lastSpaceIndex >= 0 ? left[(lastSpaceIndex + 1)..].Trim() : left;
        return (setting, value);
    }

    /// <summary>
    /// Reads the first word after "set supplemental " and drops a "template=" prefix, so "... set
    /// supplemental template=compat congestionprovider=newreno" gives "compat". When the phrase is
    /// absent or nothing follows it, "internet" is assumed.
    /// </summary>
    private static string ExtractSupplementalTemplate(string command)
    {
        var normalized = NetworkTweakerPureHelpers.NormalizeCommand(command);
        var setSupplementalIndex = normalized.IndexOf("set supplemental ", StringComparison.OrdinalIgnoreCase);
        if (setSupplementalIndex >= 0)
        {
            var rest = normalized[(setSupplementalIndex + "set supplemental ".Length)..].Trim();
            var tokens = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 0)
            {
                const string templatePrefix = "template=";
                return tokens[0].StartsWith(templatePrefix, StringComparison.OrdinalIgnoreCase)
                    ? tokens[0][templatePrefix.Length..]
                    : tokens[0];
            }
        }

        return "internet";
    }

    /// <summary>
    /// Counts lines with a colon after their first character. This tells a dump with unrecognised
    /// labels apart from short output or an error message.
    /// </summary>
    private static int CountLabelledLines(string dump) =>
        (dump ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.IndexOf(':') > 0);

    /// <summary>
    /// Runs a fallback script. Any exception, or blank output, becomes null, so the caller keeps
    /// the netsh text.
    /// </summary>
    private static async Task<string?> TryReadWindowsObjectsAsync(ICommandExecutor commandExecutor, string script)
    {
        try
        {
            var output = await commandExecutor.ExecutePowerShellAsync(script);
            return string.IsNullOrWhiteSpace(output) ? null : output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first value in the dump that starts with an integer, whatever its label. It
    /// supplies the initial RTO, which the global fallback script does not produce.
    /// </summary>
    private static string? FirstNumericNetshValue(string dump)
    {
        foreach (var line in (dump ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }

            var token = (line[(separator + 1)..].Trim()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()) ?? string.Empty;
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    /// <summary>
    /// Reads "int tcp show global" and switches to PowerShell objects only when netsh returned
    /// enough labelled lines but too few recognised settings. Example: eight labelled lines with
    /// two recognised settings trigger the fallback, which is used only if it yields more than two
    /// settings.
    /// </summary>
    internal static async Task<string> ReadTcpGlobalDumpAsync(ICommandExecutor commandExecutor)
    {
        // Null output is treated as empty text.
        var dump = await commandExecutor.ExecuteAsync("netsh", "int tcp show global") ?? string.Empty;
        var recognised = ParseNetshTcpGlobalDump(dump).Count;
        // Object-based fallback only when localised labels were not parsable.
        if (recognised >= MinimumRecognisedGlobalValues || CountLabelledLines(dump) < MinimumRecognisedGlobalValues)
        {
            return dump;
        }

        var objects = await TryReadWindowsObjectsAsync(commandExecutor, GlobalFallbackScript);
        if (objects is null)
        {
            return dump;
        }

        var initialRto = FirstNumericNetshValue(dump);
        if (initialRto is not null)
        {
            // Appended with an English label, so the parser maps it to initialrto.
            objects += Environment.NewLine + "Initial RTO : " + initialRto;
        }

        return ParseNetshTcpGlobalDump(objects).Count > recognised ? objects : dump;
    }

    /// <summary>
    /// Switches to Get-NetTCPSetting only when netsh gave at least four labelled lines but no
    /// congestion provider. The template name is mapped to the matching setting name, and any
    /// unlisted name maps to Internet.
    /// </summary>
    internal static async Task<string> ReadTcpSupplementalDumpAsync(ICommandExecutor commandExecutor, string template)
    {
        var dump = await commandExecutor.ExecuteAsync(
            "netsh",
            $"int tcp show supplemental template={template}") ?? string.Empty;
        if (ParseNetshTcpSupplementalDump(dump).ContainsKey("congestionprovider") || CountLabelledLines(dump) < 4)
        {
            return dump;
        }

        var settings = template switch
        {
            "datacenter" => "Datacenter",
            "compat" => "Compat",
            "custom" => "InternetCustom",
            _ => "Internet"
        };
        var objects = await TryReadWindowsObjectsAsync(
            commandExecutor,
            "$t = Get-NetTCPSetting -SettingName " + settings +
            "; 'Congestion Control Provider : ' + ([string]$t.CongestionProvider).ToLowerInvariant()");
        return objects is not null && ParseNetshTcpSupplementalDump(objects).ContainsKey("congestionprovider")
            ? objects
            : dump;
    }

    /// <summary>
    /// Switches to the object fallback only when at least three labelled lines came back and none
    /// gave an enabled or disabled value. The fallback is used only if it parses.
    /// </summary>
    internal static async Task<string> ReadTcpHeuristicsDumpAsync(ICommandExecutor commandExecutor)
    {
        var dump = await commandExecutor.ExecuteAsync("netsh", "int tcp show heuristics") ?? string.Empty;
        if (ParseHeuristicsValue(dump) is not null || CountLabelledLines(dump) < 3)
        {
            return dump;
        }

        var objects = await TryReadWindowsObjectsAsync(commandExecutor, HeuristicsFallbackScript);
        return objects is not null && ParseHeuristicsValue(objects) is not null ? objects : dump;
    }

    /// <summary>
    /// Same pattern with a threshold of four labelled lines. The fallback is used only when it
    /// yields a single valid Task Offload value.
    /// </summary>
    internal static async Task<string> ReadIpGlobalDumpAsync(ICommandExecutor commandExecutor)
    {
        var dump = await commandExecutor.ExecuteAsync("netsh", "int ip show global") ?? string.Empty;
        if (ParseTaskOffloadValue(dump) is not null || CountLabelledLines(dump) < 4)
        {
            return dump;
        }

        var objects = await TryReadWindowsObjectsAsync(commandExecutor, IpGlobalFallbackScript);
        return objects is not null && ParseTaskOffloadValue(objects) is not null ? objects : dump;
    }

    /// <summary>
    /// Requires exactly one Task Offload line whose value maps to enabled or disabled. No matching
    /// line, two matching lines, or an unmapped value on any matching line all give null.
    /// </summary>
    internal static string? ParseTaskOffloadValue(string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
        {
            return null;
        }

        var matchingLines = 0;
        string? parsedValue = null;
        foreach (var line in dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }

            var setting = NormalizeNetshLabel(line[..separator]);
            var value = NormalizeNetshText(line[(separator + 1)..]);
            if (ContainsAny(setting, "taskoffload", "dechargementdestaches", "dechargementdestache"))
            {
                matchingLines++;
                var normalizedValue = value switch
                {
                    "enabled" or "active" or "activee" => "enabled",
                    "disabled" or "desactive" or "desactivee" => "disabled",
                    _ => null
                };
                if (normalizedValue is null)
                {
                    return null;
                }

                parsedValue = normalizedValue;
            }
        }

        return matchingLines == 1 ? parsedValue : null;
    }

    /// <summary>
    /// Example: "Internet" reduces to "internet" and is accepted, while "InternetCustom" reduces to
    /// "internetcustom" and throws.
    /// </summary>
    private static string NormalizeSupplementalTemplate(string template)
    {
        var normalized = NormalizeNetshText(template);
        return normalized switch
        {
            "internet" => "internet",
            "datacenter" => "datacenter",
            "compat" => "compat",
            "custom" => "custom",
            _ => throw new ArgumentException($"Unsupported TCP supplemental template: {template}")
        };
    }

    private static string NormalizeNetshLabel(string value) => NormalizeNetshText(value);

    /// <summary>
    /// Decomposes accented letters, drops the combining marks, and keeps only letters and digits in
    /// lower case. Example: "Receive-Side Scaling State " gives "receivesidescalingstate", and
    /// "Activée" gives "activee".
    /// </summary>
    private static string NormalizeNetshText(string value)
    {
        var normalized = (value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder();
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// True when anything restorable or any applied operation is recorded. Netsh dictionaries
    /// holding only raw_dump do not count.
    /// </summary>
    private static bool HasSnapshotContent(NetworkSnapshot snapshot)
    {
        return snapshot.RegistryValues.Count > 0 ||
               snapshot.Services.Count > 0 ||
               snapshot.QosPolicies.Count > 0 ||
               snapshot.ServiceHostPriorities.Count > 0 ||
               !string.IsNullOrWhiteSpace(snapshot.TaskOffloadOriginalState) ||
               !string.IsNullOrWhiteSpace(snapshot.HeuristicsOriginalState) ||
               HasRestorableNetshValues(snapshot.NetshValues) ||
               snapshot.NetshSupplementalTemplates.Values.Any(HasRestorableNetshValues) ||
               snapshot.AppliedOperations.Count > 0;
    }

    /// <summary>
    /// Example: a dictionary holding only raw_dump gives false, and one that also holds rss gives
    /// true.
    /// </summary>
    private static bool HasRestorableNetshValues(Dictionary<string, string> values)
    {
        return values.Keys.Any(key => !key.Equals("raw_dump", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The current user's roaming application-data folder plus an application subfolder.
    /// </summary>
    private static string GetDefaultSnapshotPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dramerio",
            SnapshotFileName);
    }

    private static string EscapePowerShellSingleQuotedString(string value)
    {
        return value.Replace("'", "''");
    }

    private static string EscapePowerShellDoubleQuotedString(string value)
    {
        return value
            .Replace("`", "``")
            .Replace("\"", "`\"");
    }

    /// <summary>
    /// Runs one restore step and records its outcome. An exception's message becomes the failure
    /// reason, so a step never throws to the caller.
    /// </summary>
    private static void ExecuteResetAction(
        ResetExecutionReport report,
        string type,
        string identifier,
        Action action,
        string successReason = "")
    {
        try
        {
            action();
            AddResetSucceeded(report, type, identifier, successReason);
        }
        catch (Exception ex)
        {
            AddResetFailed(report, type, identifier, ex.Message);
        }
    }

    private static async Task ExecuteResetActionAsync(
        ResetExecutionReport report,
        string type,
        string identifier,
        Func<Task> action,
        string successReason = "")
    {
        try
        {
            await action();
            AddResetSucceeded(report, type, identifier, successReason);
        }
        catch (Exception ex)
        {
            AddResetFailed(report, type, identifier, ex.Message);
        }
    }

    /// <summary>
    /// Attempted is post-incremented, so result indices run 0, 1, 2 in the order steps are
    /// recorded.
    /// </summary>
    private static void AddResetSucceeded(ResetExecutionReport report, string type, string identifier, string reason = "")
    {
        var index = report.Attempted++;
        report.Succeeded++;
        report.Results.Add(new OperationExecutionResult
        {
            Index = index,
            Type = type,
            Identifier = identifier,
            Status = "succeeded",
            Reason = reason
        });
    }

    /// <summary>
    /// Runs a restore into a scratch report and copies its results. Failed results are logged,
    /// stored with status "left-as-is" and counted as succeeded, so they never add to the main
    /// report's Failed count.
    /// </summary>
    private void RestoreBestEffort(
        ResetExecutionReport report,
        Action<ResetExecutionReport> restore)
    {
        var attempt = new ResetExecutionReport();
        restore(attempt);

        foreach (var result in attempt.Results)
        {
            var pending = result.Status == "failed";
            if (pending)
            {
                _logger.LogWarning("A Windows service could not be put back and was left as it is.");
            }

            var index = report.Attempted++;
            report.Succeeded++;
            report.Results.Add(new OperationExecutionResult
            {
                Index = index,
                Type = result.Type,
                Identifier = result.Identifier,
                Status = pending ? "left-as-is" : result.Status,
                Reason = result.Reason
            });
        }
    }

    /// <summary>
    /// Deletes a leftover service key only when it holds Start but neither Type nor ImagePath. Any
    /// registry error is ignored.
    /// </summary>
    private static void RemoveOrphanServiceKey(IRegistryManager registryManager, string serviceName)
    {
        var keyPath = PerUserServices.ServiceKey(serviceName);
        try
        {
            if (registryManager.TryGetValue(keyPath, "Start", out _, out _) &&
                !registryManager.TryGetValue(keyPath, "Type", out _, out _) &&
                !registryManager.TryGetValue(keyPath, "ImagePath", out _, out _))
            {
                registryManager.DeleteKey(keyPath);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Works like AddResetSucceeded, but counts the result in Failed and gives it status "failed".
    /// </summary>
    private static void AddResetFailed(ResetExecutionReport report, string type, string identifier, string reason)
    {
        var index = report.Attempted++;
        report.Failed++;
        report.Results.Add(new OperationExecutionResult
        {
            Index = index,
            Type = type,
            Identifier = identifier,
            Status = "failed",
            Reason = reason
        });
    }

    private sealed class UnsupportedCommandExecutor : ICommandExecutor
    {
        public Task<string> ExecuteAsync(string command, string arguments)
        {
            throw new NotSupportedException("A command executor is required to restore this rollback snapshot item.");
        }

        public Task<string> ExecutePowerShellAsync(string script)
        {
            throw new NotSupportedException("A command executor is required to restore this rollback snapshot item.");
        }
    }

    private sealed class UnsupportedServiceOptimizer : IServiceOptimizer
    {
        public void DisableService(string serviceName)
        {
            throw new NotSupportedException("A service optimizer is required to restore this rollback snapshot item.");
        }

        public void EnableService(string serviceName, bool autoStart = true)
        {
            throw new NotSupportedException("A service optimizer is required to restore this rollback snapshot item.");
        }

        public void ConfigureServiceStartup(string serviceName, string startupType)
        {
            throw new NotSupportedException("A service optimizer is required to restore this rollback snapshot item.");
        }

        public void StartService(string serviceName)
        {
            throw new NotSupportedException("A service optimizer is required to restore this rollback snapshot item.");
        }

        public void StopService(string serviceName)
        {
            throw new NotSupportedException("A service optimizer is required to restore this rollback snapshot item.");
        }

        public string GetServiceStatus(string serviceName)
        {
            return "Unknown";
        }
    }
}
