using System;
using System.Diagnostics;

namespace DALTAVIO.Core;

/// <summary>Runs an outside program and hands back its exit code and output; it never throws.</summary>
internal static class Shell
{
    private const int TimeoutMs = 120_000;

    public static (int code, string output) Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each argument, so passwords and paths with spaces pass through unchanged.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(TimeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (-1, $"{file}: timed out");
            }
            return (p.ExitCode, (stdout.Result + stderr.Result).Trim());
        }
        catch (Exception ex)
        {
            // A program that cannot be started (not installed, not Windows) reports like a failed run.
            return (-1, $"{file}: {ex.Message}");
        }
    }
}
