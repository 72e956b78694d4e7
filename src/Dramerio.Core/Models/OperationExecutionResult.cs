namespace Dramerio.Core.Models;

public class OperationExecutionResult
{
    public int Index { get; set; }
    public string? Type { get; set; }
    public string Identifier { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
