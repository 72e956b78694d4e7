/*
 * Turns execution reports into the anonymous objects sent back to clients, with fixed messages and
 * error codes for run, stop, failure and network-confirmation outcomes. FailedStages supplies the
 * failure list inside the run response.
 */
namespace Dramerio.Core.Services;

using Dramerio.Core.Models;

/// <summary>
/// Shapes operation/reset executions into the anonymous objects returned to
/// clients. Depends only on the execution report DTOs
/// (ProfileExecutionReport, ResetExecutionReport).
/// </summary>
internal static class OperationClientResponse
{
    /// <summary>
    /// Only these result types can appear in failedStages; a failed result of any other type is
    /// left out.
    /// </summary>
    private static readonly HashSet<string> ReportableStages = new(StringComparer.Ordinal)
    {
        "registry",
        "netsh",
        "service",
        "service-host-priority",
        "adapter-power",
        "qos",
        "task",
        "ipconfig",
        "powershell"
    };

    /// <summary>
    /// Collects distinct stage names whose status is exactly "failed" (case-sensitive) and sorts
    /// them ordinally. For example, failures of qos, registry and registry give ["qos",
    /// "registry"].
    /// </summary>
    internal static string[] FailedStages(ProfileExecutionReport report)
    {
        return report.Results
            .Where(result => string.Equals(result.Status, "failed", StringComparison.Ordinal)
                && result.Type is not null
                && ReportableStages.Contains(result.Type))
            .Select(result => result.Type!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(stage => stage, StringComparer.Ordinal)
            .ToArray();
    }

    internal static object Run(ProfileExecutionReport report)
    {
        return new
        {
            success = "Applied Remote Settings",
            report = new
            {
                requested = report.Requested,
                applied = report.Applied,
                blocked = report.Blocked,
                failed = report.Failed,
                notApplicable = report.NotApplicable,
                failedStages = FailedStages(report)
            }
        };
    }

    /// <summary>
    /// A failed reset still returns the counts, but under an error message and code with
    /// reset_completed false, instead of a success string.
    /// </summary>
    internal static object Stop(ResetExecutionReport report)
    {
        var resetSummary = new
        {
            attempted = report.Attempted,
            succeeded = report.Succeeded,
            failed = report.Failed,
            success = report.Success
        };
        return report.Success
            ? new { success = "Optimizations Reset", reset_completed = true, reset = resetSummary }
            : new
            {
                error = "Reset completed with failures. Please try Stop again before closing Dramerio.",
                errorCode = "DRAMERIO_STOP_INCOMPLETE",
                reset_completed = false,
                reset = resetSummary
            };
    }

    internal static object RunFailure() => new
    {
        error = "Dramerio could not start optimizations. Please try again.",
        errorCode = "DRAMERIO_RUN_FAILED"
    };

    /// <summary>
    /// Uses the same message as an incomplete Stop, but a different code and no reset summary.
    /// </summary>
    internal static object StopFailure() => new
    {
        error = "Reset completed with failures. Please try Stop again before closing Dramerio.",
        errorCode = "DRAMERIO_STOP_FAILED",
        reset_completed = false
    };

    internal static object NetworkConfirmationRequired() => new
    {
        errorCode = "NETWORK_INTERRUPTION_CONFIRMATION_REQUIRED",
        error = "This action will briefly interrupt your network connection. Confirmation is required."
    };
}
