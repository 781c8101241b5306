using System.Diagnostics;

namespace TF3520.Tests.Tools
{
    /// <summary>
    /// A tool or client program started as the user starts it: `dotnet <folder>/<name>.dll args`, its
    /// input closed; its output lines and exit code (the startup hook makes out/ its installed layout).
    /// </summary>
    static class ToolProcesses
    {
        internal static async Task<(int ExitCode, List<string> Lines)> Run(string folder, string name, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(folder, name + ".dll"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            var lines = new List<string>();
            using var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await process.WaitForExitAsync(cts.Token);
            }
            finally
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            lock (lines)
                return (process.ExitCode, lines.ToList());
        }
    }
}
