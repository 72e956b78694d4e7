using Microsoft.Win32;

namespace Dramerio.Core.Services;

/// <summary>
/// What `netsh int tcp show supplemental` reads back after a congestion provider was set.
/// </summary>
internal static class SupplementalProviderPolicy
{
    internal static bool IsWindows11Client()
    {
        return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
            && string.Equals(
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string,
                "Client",
                StringComparison.OrdinalIgnoreCase);
    }

    // Windows 11 clients show the provider that "default" stands for (CUBIC) rather than the word itself.
    internal static string ExpectedProvider(string template, string requested, bool isWindows11Client)
    {
        var provider = (requested ?? string.Empty).Trim().ToLowerInvariant();
        return provider == "default" && isWindows11Client ? "cubic" : provider;
    }
}
