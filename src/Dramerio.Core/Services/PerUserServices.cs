using System.Text.RegularExpressions;

namespace Dramerio.Core.Services;

/// <summary>
/// Per-user service instances (a template name, '_', a hex suffix such as CDPUserSvc_3b7a1) live only as long as
/// the Windows session that created them.
/// </summary>
internal static class PerUserServices
{
    private static readonly Regex InstanceName = new("^[A-Za-z][A-Za-z0-9]*_[0-9A-Fa-f]+$", RegexOptions.CultureInvariant);

    internal static bool IsInstance(string? serviceName) => InstanceName.IsMatch(serviceName ?? string.Empty);

    internal static string ServiceKey(string serviceName) => $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{serviceName}";
}
