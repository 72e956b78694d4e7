/*
 * Contract for running a command or PowerShell script and returning its output.
 */
using System.Threading.Tasks;

namespace Dramerio.Core.Infrastructure;

public interface ICommandExecutor
{
    Task<string> ExecuteAsync(string command, string arguments);
    Task<string> ExecutePowerShellAsync(string script);
}
