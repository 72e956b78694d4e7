/*
 * Runs an external program with both output streams redirected and returns its trimmed standard
 * output, throwing when the exit code is nonzero. ExecutePowerShellAsync wraps a script as one
 * quoted -Command argument and passes it through ExecuteAsync. Before the process starts, netsh
 * output decoding is switched to strict UTF-8 when the Windows build is 26100 or later.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;

namespace Dramerio.Core.Infrastructure;

public class CommandExecutor : ICommandExecutor
{
    private readonly ILogger<CommandExecutor> _logger;

    public CommandExecutor(ILogger<CommandExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<string> ExecuteAsync(string command, string arguments)
    {
        _logger.LogDebug("Executing optimization step.");

        var startInfo = new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        ConfigureNetshOutputEncoding(startInfo, OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100));

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Both streams are drained concurrently before waiting for exit, so a child that fills one
        // pipe buffer cannot block while this side waits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();

        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        if (process.ExitCode != 0)
        {
            // stderr is preferred for the message, and stdout is used only when stderr is blank.
            var errorMsg = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            _logger.LogError("Optimization step failed with exit code {ExitCode}.", process.ExitCode);
            throw new Exception($"Command failed: {errorMsg}");
        }

        return stdout.Trim();
    }

    /// <summary>
    /// GetFileName drops any directory, so "C:\Windows\System32\netsh.exe" matches as well as bare
    /// "netsh". UTF8Encoding(false, true) means no byte-order mark and an exception on invalid
    /// bytes instead of silent replacement.
    /// </summary>
    internal static void ConfigureNetshOutputEncoding(ProcessStartInfo startInfo, bool usesUtf8Netsh)
    {
        string executableName = System.IO.Path.GetFileName(startInfo.FileName);
        if (usesUtf8Netsh
            && (executableName.Equals("netsh", StringComparison.OrdinalIgnoreCase)
                || executableName.Equals("netsh.exe", StringComparison.OrdinalIgnoreCase)))
        {
            startInfo.StandardOutputEncoding = new System.Text.UTF8Encoding(false, true);
            startInfo.StandardErrorEncoding = new System.Text.UTF8Encoding(false, true);
        }
    }

    public async Task<string> ExecutePowerShellAsync(string script)
    {
        // Win32NT selects Windows PowerShell, and every other platform uses pwsh.
        string shell = Environment.OSVersion.Platform == PlatformID.Win32NT ? "powershell.exe" : "pwsh";
        // The script is one quoted argument: quotes are escaped, and the backslashes before a quote or the end are doubled.
        string quotedScript = Regex.Replace(script, @"(\\*)(""|\z)", match => match.Groups[1].Value + match.Groups[1].Value + (match.Groups[2].Length > 0 ? "\\\"" : string.Empty));
        // Example: a script ending in a backslash, such as c:\, becomes c:\\, so the closing quote
        // added here stays a real delimiter. An embedded \" becomes \\\".
        string args = $"-NoProfile -NonInteractive -Command \"{quotedScript}\"";
        return await ExecuteAsync(shell, args);
    }
}
