/*
 * Produces and parses PowerShell text for saving and restoring the priority class of a service's
 * host process. Capture prints missing, not-running, or running|pid|ticks|priority. ParseCapture
 * turns that output into a backup item and rejects anything else. RestoreScript sets the priority
 * again only if the process id still exists with the same start time rounded to the second, and it
 * prints a marker for each outcome.
 */
using System.Diagnostics;
using System.Globalization;
using Dramerio.Core.Models;

namespace Dramerio.Core.Services;

/// <summary>
/// Captures a service host's priority together with its process identity (id and start time), so that a
/// restore never touches a process that replaced it.
/// </summary>
internal static class ServiceHostPriorityProtection
{
    // Start times are compared to the second: off Windows .NET derives them from the boot time, and they drift by
    // milliseconds from one read to the next.
    private const string StartTicks = "$ticks = $process.StartTime.ToUniversalTime().Ticks; $ticks = $ticks - ($ticks % 10000000); ";

    internal static string CaptureScript(string serviceName)
    {
        // Single quotes in the name are doubled because the filter is itself a single-quoted
        // PowerShell string.
        var escapedServiceName = serviceName.Replace("'", "''");
        return "$service = Get-CimInstance Win32_Service -Filter 'Name=''" + escapedServiceName + "''' -ErrorAction Stop; " +
            "if (-not $service) { 'missing' } " +
            "elseif ($service.ProcessId -le 0) { 'not-running' } " +
            "else { $process = Get-Process -Id $service.ProcessId -ErrorAction Stop; " + StartTicks +
            "'running|' + $process.Id + '|' + $ticks + '|' + $process.PriorityClass }";
    }

    internal static ServiceHostPriorityBackupItem ParseCapture(string serviceName, string output)
    {
        // Null output is treated as empty text, which then fails the parse below.
        var text = (output ?? string.Empty).Trim();
        if (text is "missing" or "not-running")
        {
            return new ServiceHostPriorityBackupItem { ServiceName = serviceName, WasRunning = false };
        }

        var parts = text.Split('|');
        // An accepted example is 'running|1234|638000000000000000|Normal'. NumberStyles.None
        // rejects signs, spaces and separators. The priority name must match case exactly and be a
        // defined member.
        if (parts.Length != 4 || parts[0] != "running" ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) || processId <= 0 ||
            !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var startTicks) || startTicks <= 0 ||
            !Enum.TryParse<ProcessPriorityClass>(parts[3], ignoreCase: false, out var priorityClass) ||
            !Enum.IsDefined(priorityClass))
        {
            throw new InvalidOperationException($"Service host priority capture for '{serviceName}' was not understood.");
        }

        return new ServiceHostPriorityBackupItem
        {
            ServiceName = serviceName,
            ProcessId = processId,
            StartTimeUtcTicks = startTicks,
            PriorityClass = priorityClass.ToString(),
            WasRunning = true
        };
    }

    internal static string RestoreScript(ServiceHostPriorityBackupItem item)
    {
        // Parsing and printing the stored text keeps what is spliced into the script to a
        // ProcessPriorityClass member.
        var priorityClass = Enum.Parse<ProcessPriorityClass>(item.PriorityClass).ToString();
        // The script prints process-exited, or process-replaced when the start ticks differ.
        // Otherwise it sets the priority and, after re-reading the class, prints priority-restored
        // or priority-unchanged.
        return "$process = Get-Process -Id " + item.ProcessId.ToString(CultureInfo.InvariantCulture) + " -ErrorAction SilentlyContinue; " +
            "if (-not $process) { 'process-exited' } " +
            "else { " + StartTicks +
            "if ($ticks -ne " + item.StartTimeUtcTicks.ToString(CultureInfo.InvariantCulture) + ") { 'process-replaced' } " +
            "else { $process.PriorityClass = [System.Diagnostics.ProcessPriorityClass]::" + priorityClass + "; $process.Refresh(); " +
            "if ([string]$process.PriorityClass -eq '" + priorityClass + "') { 'priority-restored' } else { 'priority-unchanged' } } }";
    }
}
