using System.Diagnostics;

namespace Lornevex.Library.Certificates.Platform;

/// <summary>
/// Runs a system tool and collects what it prints.
/// </summary>
internal static class CommandRunner
{
    /// <summary>
    /// Runs the tool to its end; a tool that cannot be started gives exit code -1 and the reason.
    /// </summary>
    public static (int ExitCode, string Output) Run(string file, params string[] args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
