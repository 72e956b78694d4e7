/*
 * Reports the running version as a four-part string, using the entry assembly and falling back to
 * this assembly when there is none.
 */
using System;
using System.Reflection;

namespace Dramerio.Core.Services;

internal static class AppVersionProvider
{
    public static string GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version
                      ?? typeof(AppVersionProvider).Assembly.GetName().Version;

        return FormatVersion(version);
    }

    internal static string FormatVersion(Version? version)
    {
        if (version == null)
        {
            return "0.0.0.0";
        }

        var major = Math.Max(version.Major, 0);
        var minor = Math.Max(version.Minor, 0);
        var build = Math.Max(version.Build, 0);
        var revision = Math.Max(version.Revision, 0);

        return $"{major}.{minor}.{build}.{revision}";
    }
}
