/*
 * Builds PowerShell text for capturing and changing a named QoS policy. Each script counts the
 * policies with that exact name and prints one marker word. Names are single-quoted, with any
 * embedded quotes doubled.
 */
using Dramerio.Core.Models;

namespace Dramerio.Core.Services;

/// <summary>
/// PowerShell scripts that capture, create and remove a QoS policy, each printing a marker only once its
/// result is confirmed by reading the policies back.
/// </summary>
internal static class QosPolicyProtection
{
    internal static string CaptureScript(string policyName)
    {
        return "try { $count = " + CountScript(policyName) + "; " +
            "if ($count -eq 0) { 'qos-absent' } else { 'qos-present' } } catch { 'qos-unknown' }";
    }

    internal static string MutationScript(string policyName, string? createCommand)
    {
        var quotedName = Quote(policyName);
        // A removal of the existing policy is always tried first with its errors ignored, so a
        // create replaces any earlier policy. Success means exactly one policy after a create or
        // none after a removal.
        var create = createCommand is null ? string.Empty : createCommand + " -ErrorAction Stop | Out-Null; ";
        var confirmation = createCommand is null
            ? "if ($count -eq 0) { 'qos-removed' } else { 'qos-still-present' }"
            : "if ($count -eq 1) { 'qos-created' } else { 'qos-not-created' }";
        return "try { Remove-NetQosPolicy -Name " + quotedName + " -Confirm:$false -ErrorAction SilentlyContinue; " +
            create +
            "$count = " + CountScript(policyName) + "; " +
            confirmation + " } catch { 'qos-failed' }";
    }

    internal static void RequireConfirmedAbsence(QosPolicyBackupItem item)
    {
        // Restoring by removal is allowed only for items captured as absent with a capture version
        // of 1 or higher.
        if (item.Existed || item.CaptureVersion < 1)
        {
            throw new InvalidOperationException($"QoS policy '{item.Name}' was not captured as absent and cannot be restored.");
        }
    }

    private static string CountScript(string policyName)
    {
        return "@(Get-NetQosPolicy -ErrorAction Stop | Where-Object { $_.Name -eq " + Quote(policyName) + " }).Count";
    }

    /// <summary>
    /// For example, it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
