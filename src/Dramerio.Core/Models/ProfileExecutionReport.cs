/*
 * Holds per-outcome operation counts and a result list; the counts are set separately and are not
 * derived from Results.
 */
using System.Collections.Generic;

namespace Dramerio.Core.Models;

public class ProfileExecutionReport
{
    public int Requested { get; set; }
    public int Applied { get; set; }
    public int Blocked { get; set; }
    public int Failed { get; set; }
    public int NotApplicable { get; set; }
    public List<OperationExecutionResult> Results { get; set; } = new();
}
