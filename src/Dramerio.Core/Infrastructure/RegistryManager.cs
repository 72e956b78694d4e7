/*
 * Reads, writes and deletes Windows registry values through paths that name their root hive. Each
 * RegistryManager call first checks that the OS is Windows, then passes the path through
 * GetRootKey, which normalizes it, picks the hive and strips the hive prefix before the subkey is
 * opened. Failures are logged and rethrown unchanged. The interface supplies fallback bodies for
 * TryGetValue and GetSubKeyNames, which RegistryManager replaces with real registry reads.
 */
using System;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace Dramerio.Core.Infrastructure;

public interface IRegistryManager
{
    void SetValue(string keyPath, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.String);
    T? GetValue<T>(string keyPath, string valueName);
    void DeleteValue(string keyPath, string valueName);
    void DeleteKey(string keyPath);
    /// <summary>
    /// The fallback is built on GetValue&lt;object&gt;, so it cannot report the value kind and
    /// always returns Unknown; a missing value and a missing key both give false.
    /// </summary>
    bool TryGetValue(string keyPath, string valueName, out object? value, out RegistryValueKind valueKind)
    {
        value = GetValue<object>(keyPath, valueName);
        valueKind = RegistryValueKind.Unknown;
        return value != null;
    }
    IEnumerable<string> GetSubKeyNames(string keyPath) => Array.Empty<string>();
}

public class RegistryManager : IRegistryManager
{
    private readonly ILogger<RegistryManager> _logger;

    public RegistryManager(ILogger<RegistryManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Every public operation calls this first, so no registry API is touched off Windows.
    /// </summary>
    private void EnsureWindows()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogWarning("Attempted to access Registry on non-Windows platform.");
            throw new PlatformNotSupportedException("Registry operations are only supported on Windows.");
        }
    }

    /// <summary>
    /// CreateSubKey opens the key writable and creates any missing path segments, so a write
    /// succeeds even when the key did not exist yet.
    /// </summary>
    public void SetValue(string keyPath, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.String)
    {
        EnsureWindows();
        _logger.LogInformation("Writing saved system setting.");
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            using var key = rootKey.CreateSubKey(keyPath, true);
            key.SetValue(valueName, value, valueKind);
        }
        catch (Exception)
        {
            _logger.LogError("Failed to set registry value.");
            throw;
        }
    }

    public bool TryGetValue(string keyPath, string valueName, out object? value, out RegistryValueKind valueKind)
    {
        EnsureWindows();
        value = null;
        valueKind = RegistryValueKind.Unknown;
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            using var key = rootKey.OpenSubKey(keyPath, false);
            if (key == null) return false;
            // DoNotExpandEnvironmentNames returns expandable strings with their %VAR% text intact,
            // so a value read here can be written back unchanged.
            value = key.GetValue(
                valueName,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A null result is ambiguous. If the name is listed (registry names compare
            // case-insensitively) the value exists but came back unreadable, and this throws
            // instead of reporting it as absent; only a truly missing name returns false.
            if (value == null)
            {
                if (key.GetValueNames().Any(name => string.Equals(name, valueName, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Existing registry value could not be read safely.");
                return false;
            }
            valueKind = key.GetValueKind(valueName);
            return true;
        }
        catch (Exception)
        {
            _logger.LogError("Failed to get registry value.");
            throw;
        }
    }

    public T? GetValue<T>(string keyPath, string valueName)
    {
        EnsureWindows();
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            using var key = rootKey.OpenSubKey(keyPath, false);
            if (key == null) return default;

            // Unlike TryGetValue, this read expands environment names. Convert.ChangeType turns,
            // for example, a DWORD 1 into "1" when T is string, and throws when no conversion
            // exists.
            var val = key.GetValue(valueName);
            return val != null ? (T)Convert.ChangeType(val, typeof(T)) : default;
        }
        catch (Exception)
        {
            _logger.LogError("Failed to get registry value.");
            throw;
        }
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        EnsureWindows();
        _logger.LogInformation("Removing saved system setting.");
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            using var key = rootKey.OpenSubKey(keyPath, true);
            // A missing key is a no-op, and the false argument keeps a missing value from
            // throwing.
            key?.DeleteValue(valueName, false);
        }
        catch (Exception)
        {
            _logger.LogError("Failed to delete registry value.");
            throw;
        }
    }

    public void DeleteKey(string keyPath)
    {
        EnsureWindows();
        _logger.LogInformation("Removing system settings key.");
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            // Removes the key with all its subkeys; the false argument makes a missing key a
            // no-op.
            rootKey.DeleteSubKeyTree(keyPath, false);
        }
        catch (Exception)
        {
            _logger.LogError("Failed to delete registry key.");
            throw;
        }
    }

    public IEnumerable<string> GetSubKeyNames(string keyPath)
    {
        EnsureWindows();
        try
        {
            var rootKey = GetRootKey(ref keyPath);
            using var key = rootKey.OpenSubKey(keyPath, false);
            // The names are copied into an array before the key is disposed; a missing key yields
            // an empty sequence.
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch (Exception)
        {
            _logger.LogError("Failed to enumerate registry subkeys.");
            throw;
        }
    }

    /// <summary>
    /// Rewrites keyPath to the part below the hive. Example: "SOFTWARE\Foo" normalizes to
    /// "HKEY_LOCAL_MACHINE\SOFTWARE\Foo", which returns LocalMachine and leaves keyPath as
    /// "SOFTWARE\Foo". Only the LocalMachine, CurrentUser and ClassesRoot hives, in long or short
    /// form, are accepted; any other root throws.
    /// </summary>
    private RegistryKey GetRootKey(ref string keyPath)
    {
        keyPath = NormalizeKeyPath(keyPath);
        if (TryStripRoot(keyPath, "HKEY_LOCAL_MACHINE", out string local)
            || TryStripRoot(keyPath, "HKLM", out local))
        { keyPath = local; return Registry.LocalMachine; }
        if (TryStripRoot(keyPath, "HKEY_CURRENT_USER", out string current)
            || TryStripRoot(keyPath, "HKCU", out current))
        { keyPath = current; return Registry.CurrentUser; }
        if (TryStripRoot(keyPath, "HKEY_CLASSES_ROOT", out string classes)
            || TryStripRoot(keyPath, "HKCR", out classes))
        { keyPath = classes; return Registry.ClassesRoot; }
        throw new ArgumentException($"Invalid registry root in path: {keyPath}");
    }

    /// <summary>
    /// Example: " /Software/X/ " is trimmed and becomes "Software\X", and its upper-case form
    /// starts with SOFTWARE\, so the result is "HKEY_LOCAL_MACHINE\Software\X". A bare "SOFTWARE"
    /// without a backslash is not prefixed and later fails root resolution.
    /// </summary>
    public static string NormalizeKeyPath(string keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
            throw new ArgumentException("Registry path is required.", nameof(keyPath));
        string trimmed = keyPath.Trim().Replace('/', '\\').Trim('\\');
        string upper = trimmed.ToUpperInvariant();
        if (upper.StartsWith("SYSTEM\\", StringComparison.Ordinal)
            || upper.StartsWith("SOFTWARE\\", StringComparison.Ordinal))
            return "HKEY_LOCAL_MACHINE\\" + trimmed;
        return trimmed;
    }

    /// <summary>
    /// A path that is only the root throws instead of returning false, so a hive by itself is never
    /// accepted. Requiring the trailing backslash keeps "HKLMX\..." from matching HKLM.
    /// </summary>
    private static bool TryStripRoot(string keyPath, string rootName, out string subKeyPath)
    {
        if (keyPath.Equals(rootName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid registry path format (missing subkey): " + keyPath);
        string prefix = rootName + "\\";
        if (keyPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            subKeyPath = keyPath[prefix.Length..];
            return true;
        }
        subKeyPath = string.Empty;
        return false;
    }
}
