using Dramerio.Core.Infrastructure;
using Microsoft.Win32;

namespace Dramerio.Core.Services;

/// <summary>
/// Run at startup: a value in the current user's Run key holding the quoted path of this executable.
/// </summary>
public class StartUpManager(IRegistryManager registryManager) : IStartUpManager
{
    private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Dramerio";

    public void SetRunAtStartup(bool enabled)
    {
        if (enabled)
        {
            registryManager.SetValue(RunKey, ValueName, QuotedExecutablePath(), RegistryValueKind.String);
        }
        else
        {
            registryManager.DeleteValue(RunKey, ValueName);
        }
    }

    public bool IsRunAtStartup()
    {
        return string.Equals(registryManager.GetValue<string>(RunKey, ValueName), QuotedExecutablePath(), StringComparison.OrdinalIgnoreCase);
    }

    private static string QuotedExecutablePath() => "\"" + Environment.ProcessPath + "\"";
}
