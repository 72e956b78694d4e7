using System.Collections.Generic;

namespace Dramerio.Core.Models;

/// <summary>
/// Success is derived only from Failed, so a run with zero attempts also reports success; the other
/// flags record which reset path was taken.
/// </summary>
public class ResetExecutionReport
{
    public int Attempted { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public bool Success => Failed == 0;
    public bool UsedSnapshot { get; set; }
    public bool UsedFallbackReset { get; set; }
    public bool SnapshotMissing { get; set; }
    public List<OperationExecutionResult> Results { get; set; } = new();
}
