/*
 * Keeps a per-user settings dictionary in memory and persists it as schema-versioned JSON,
 * encrypted through IDataProtectionService, in a single file. SetSetting and GetSetting work on
 * the in-memory dictionary under a lock. LoadAsync replaces that dictionary wholesale from disk,
 * and SaveAsync writes a snapshot of it; a one-slot semaphore keeps the two from running at the
 * same time. Only booleans, integer types, decimals, strings and finite floating-point numbers are
 * kept, and keys that look credential- or session-related are refused on set, on load and on save.
 * A failed load leaves an empty dictionary instead of throwing, and a failed save is only logged.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dramerio.Core.Services
{
    /// <summary>
    /// Stores only non-sensitive, user-owned local UI/account configuration.
    /// </summary>
    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Written into every saved file; LoadAsync discards a file whose version differs, so
        /// changing this number makes existing files load as empty defaults.
        /// </summary>
        private const int CurrentSchemaVersion = 1;
        private const string ConfigFileName = "config.local.dpapi";

        private readonly ILogger<ConfigManager> _logger;
        private readonly IDataProtectionService _dataProtectionService;
        private readonly object _sync = new();
        /// <summary>
        /// Serializes LoadAsync and SaveAsync against each other; SetSetting and GetSetting never
        /// wait on it, so they can run while file I/O is in progress.
        /// </summary>
        private readonly SemaphoreSlim _ioGate = new(1, 1);
        /// <summary>
        /// Camel casing applies to the PersistedConfig property names only; dictionary keys are
        /// written exactly as stored.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        private readonly string _configFilePath;

        /// <summary>
        /// Case-insensitive map of trimmed keys to normalized primitive values. It starts empty, so
        /// reads before LoadAsync return their defaults, and loading swaps in a new instance rather
        /// than mutating this one.
        /// </summary>
        private Dictionary<string, object> _settings;

        public ConfigManager(ILogger<ConfigManager> logger, IDataProtectionService dataProtectionService)
            : this(logger, dataProtectionService, GetDefaultConfigPath())
        {
        }

        internal ConfigManager(
            ILogger<ConfigManager> logger,
            IDataProtectionService dataProtectionService,
            string configFilePath)
        {
            _logger = logger;
            _dataProtectionService = dataProtectionService;
            _configFilePath = configFilePath;
            _settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public async Task LoadAsync()
        {
            await _ioGate.WaitAsync();
            try
            {
                // A missing file is the normal first-run case, so it is logged as information
                // rather than as a warning.
                if (!File.Exists(_configFilePath))
                {
                    ReplaceSettings(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                    _logger.LogInformation("No local configuration file found; using defaults.");
                    return;
                }

                var encryptedData = await File.ReadAllBytesAsync(_configFilePath);
                // An empty result is how the data protection service reports a failed decrypt; an
                // empty file also ends up here.
                var decryptedData = _dataProtectionService.Decrypt(encryptedData);
                if (decryptedData.Length == 0)
                {
                    ResetToDefaultsWithWarning("Local configuration could not be decrypted.");
                    return;
                }

                PersistedConfig? persistedConfig;
                try
                {
                    // Values inside Settings deserialize as JsonElement because the dictionary is
                    // typed as object; the loop below converts them back to primitives.
                    persistedConfig = JsonSerializer.Deserialize<PersistedConfig>(decryptedData, _jsonOptions);
                }
                catch (JsonException exception)
                {
                    ResetToDefaultsWithWarning("Local configuration is corrupted; using defaults.", exception);
                    return;
                }

                // A literal JSON null and a file with no schemaVersion, which reads as 0, both
                // count as unsupported.
                if (persistedConfig is null || persistedConfig.SchemaVersion != CurrentSchemaVersion)
                {
                    ResetToDefaultsWithWarning("Local configuration has an unsupported version; using defaults.");
                    return;
                }

                var loadedSettings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Entries that fail a filter are dropped one at a time, so one bad value does not
                // stop the rest from loading. Keys that differ only in case or surrounding spaces
                // collapse into one entry, and the last one read wins.
                foreach (var setting in persistedConfig.Settings)
                {
                    if (IsSensitiveKey(setting.Key))
                    {
                        _logger.LogWarning("Ignoring sensitive key from local configuration: {Key}", setting.Key);
                        continue;
                    }

                    if (!TryNormalizePersistableValue(setting.Value, out var normalizedValue))
                    {
                        continue;
                    }

                    loadedSettings[setting.Key.Trim()] = normalizedValue!;
                }

                ReplaceSettings(loadedSettings);
                _logger.LogInformation(
                    "Loaded local configuration from {Path} with {SettingCount} settings.",
                    _configFilePath,
                    loadedSettings.Count);
            }
            catch (Exception exception)
            {
                // Any other failure, such as an I/O error, also discards what was in memory,
                // including values set before this load.
                ResetToDefaultsWithWarning("Failed to load local configuration; using defaults.", exception);
            }
            finally
            {
                _ioGate.Release();
            }
        }

        public async Task SaveAsync()
        {
            await _ioGate.WaitAsync();
            try
            {
                Dictionary<string, object> settingsSnapshot;
                lock (_sync)
                {
                    // The copy is taken under the lock so that serialization never enumerates a
                    // dictionary that SetSetting is changing.
                    settingsSnapshot = _settings
                        .Where(kvp => !IsSensitiveKey(kvp.Key))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
                }

                var persistedConfig = new PersistedConfig
                {
                    SchemaVersion = CurrentSchemaVersion,
                    Settings = settingsSnapshot
                };

                var jsonPayload = JsonSerializer.SerializeToUtf8Bytes(persistedConfig, _jsonOptions);
                var encryptedPayload = _dataProtectionService.Encrypt(jsonPayload);
                // An empty payload means encryption failed; returning here leaves any existing
                // file untouched.
                if (encryptedPayload.Length == 0)
                {
                    _logger.LogWarning("Local configuration encryption returned an empty payload; settings were not persisted.");
                    return;
                }

                var directoryPath = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The payload is written to a sibling temp file and then moved over the target, so
                // the config file is replaced in one step and a failed write leaves the previous
                // file in place.
                var tempPath = _configFilePath + ".tmp";
                await File.WriteAllBytesAsync(tempPath, encryptedPayload);
                File.Move(tempPath, _configFilePath, true);

                _logger.LogInformation(
                    "Saved local configuration to {Path} with {SettingCount} settings.",
                    _configFilePath,
                    settingsSnapshot.Count);
            }
            catch (Exception exception)
            {
                // Errors are swallowed, so callers cannot tell from the returned task whether
                // anything was written.
                _logger.LogWarning(exception, "Failed to persist local configuration.");
            }
            finally
            {
                _ioGate.Release();
            }
        }

        /// <summary>
        /// Returns silently for a blank key or a null value. Setting an existing key in another
        /// case replaces the value but keeps the first spelling: SetSetting(" Theme ", "dark")
        /// followed by SetSetting("theme", "light") leaves the single entry Theme = "light".
        /// </summary>
        public void SetSetting<T>(string key, T value)
        {
            if (string.IsNullOrWhiteSpace(key) || value is null)
            {
                return;
            }

            var normalizedKey = key.Trim();
            if (IsSensitiveKey(normalizedKey))
            {
                _logger.LogWarning("Refusing to store sensitive local configuration key: {Key}", normalizedKey);
                return;
            }

            if (!TryNormalizePersistableValue(value, out var normalizedValue))
            {
                _logger.LogWarning("Ignoring unsupported local configuration value for key: {Key}", normalizedKey);
                return;
            }

            lock (_sync)
            {
                _settings[normalizedKey] = normalizedValue!;
            }
        }

        /// <summary>
        /// Falls back to defaultValue for a blank key, a missing key or a failed conversion. The
        /// lookup ignores case.
        /// </summary>
        public T? GetSetting<T>(string key, T? defaultValue = default)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return defaultValue;
            }

            object? value;
            lock (_sync)
            {
                if (!_settings.TryGetValue(key, out value))
                {
                    return defaultValue;
                }
            }

            if (value is null)
            {
                return defaultValue;
            }

            if (value is T typedValue)
            {
                return typedValue;
            }

            if (value is JsonElement jsonElement)
            {
                try
                {
                    var deserializedValue = JsonSerializer.Deserialize<T>(jsonElement);
                    return deserializedValue ?? defaultValue;
                }
                catch
                {
                    return defaultValue;
                }
            }

            try
            {
                // Covers numeric widening after a reload. For example, a long saved as 5 comes
                // back as int 5, and GetSetting<long> converts it to 5L. An unconvertible value,
                // such as "abc" read as int, throws and yields defaultValue.
                return (T?)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Swapping the reference under the lock means readers see either the whole old map or the
        /// whole new one.
        /// </summary>
        private void ReplaceSettings(Dictionary<string, object> settings)
        {
            lock (_sync)
            {
                _settings = settings;
            }
        }

        private void ResetToDefaultsWithWarning(string message, Exception? exception = null)
        {
            ReplaceSettings(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            if (exception is null)
            {
                _logger.LogWarning("{Message}", message);
            }
            else
            {
                _logger.LogWarning(exception, "{Message}", message);
            }
        }

        /// <summary>
        /// Rejects every type not listed below, for example DateTime, char or a custom class, so
        /// such values must be stored as strings.
        /// </summary>
        private static bool TryNormalizePersistableValue(object value, out object? normalizedValue)
        {
            normalizedValue = null;
            if (value is null)
            {
                return false;
            }

            if (value is JsonElement jsonElement)
            {
                return TryNormalizeJsonElement(jsonElement, out normalizedValue);
            }

            var valueType = Nullable.GetUnderlyingType(value.GetType()) ?? value.GetType();
            // An enum passes this check because GetTypeCode reports its underlying integer type.
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Decimal:
                case TypeCode.String:
                    normalizedValue = value;
                    return true;
                // NaN and infinities are rejected because System.Text.Json by default refuses to
                // serialize them, and one such value would make SaveAsync fail.
                case TypeCode.Single:
                    var floatValue = Convert.ToSingle(value);
                    if (float.IsFinite(floatValue))
                    {
                        normalizedValue = floatValue;
                        return true;
                    }

                    return false;
                case TypeCode.Double:
                    var doubleValue = Convert.ToDouble(value);
                    if (double.IsFinite(doubleValue))
                    {
                        normalizedValue = doubleValue;
                        return true;
                    }

                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// JSON numbers are narrowed to the smallest type that fits: 42 becomes int, 3000000000
        /// becomes long, and 1.5 or anything beyond the long range becomes double. A float or
        /// decimal saved earlier therefore comes back as a double. Arrays, objects and null are
        /// dropped.
        /// </summary>
        private static bool TryNormalizeJsonElement(JsonElement element, out object? normalizedValue)
        {
            normalizedValue = null;
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    normalizedValue = element.GetString();
                    return normalizedValue is not null;
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out var intValue))
                    {
                        normalizedValue = intValue;
                        return true;
                    }

                    if (element.TryGetInt64(out var longValue))
                    {
                        normalizedValue = longValue;
                        return true;
                    }

                    if (element.TryGetDouble(out var doubleValue) && double.IsFinite(doubleValue))
                    {
                        normalizedValue = doubleValue;
                        return true;
                    }

                    return false;
                case JsonValueKind.True:
                    normalizedValue = true;
                    return true;
                case JsonValueKind.False:
                    normalizedValue = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches by substring after trimming and lowercasing. "AuthorName" and "lastSessionCount"
        /// are therefore refused along with "authToken".
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            var normalized = key.Trim().ToLowerInvariant();
            return normalized.Contains("token", StringComparison.Ordinal)
                || normalized.Contains("jwt", StringComparison.Ordinal)
                || normalized.Contains("auth", StringComparison.Ordinal)
                || normalized.Contains("secret", StringComparison.Ordinal)
                || normalized.Contains("password", StringComparison.Ordinal)
                || normalized.Contains("session", StringComparison.Ordinal)
                || normalized.Contains("snapshot", StringComparison.Ordinal)
                || normalized.Contains("rollback", StringComparison.Ordinal);
        }

        /// <summary>
        /// On Windows this resolves to something like %LOCALAPPDATA%\Dramerio\config.local.dpapi,
        /// one file per user.
        /// </summary>
        private static string GetDefaultConfigPath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Dramerio", ConfigFileName);
        }

        private sealed class PersistedConfig
        {
            public int SchemaVersion
            {
                get;
                set;
            }

            public Dictionary<string, object> Settings
            {
                get;
                set;
            } = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
