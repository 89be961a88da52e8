using System.Diagnostics;

namespace LansaNex.Helpers;

/// <summary>Lance un programme sans fenêtre et lit sa sortie. Ne lève jamais : programme absent ou
/// délai dépassé donnent le code -1 et une sortie vide.</summary>
public static class ProcessRunner
{
    public static (int ExitCode, string Output) Run(string fileName, string arguments, int timeoutMs)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                }
            };
            p.Start();
            // Both streams are drained asynchronously so a full stderr pipe cannot block the child.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (-1, "");
            }
            return (p.ExitCode, output.Wait(5000) ? output.Result : "");
        }
        catch { return (-1, ""); }
    }
}
