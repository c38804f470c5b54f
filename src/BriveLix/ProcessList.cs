using System.Diagnostics;

namespace BriveLix;

/// <summary>
/// Finds running processes by their command line, where Wine leaves the Windows program's name.
/// </summary>
internal static class ProcessList
{
    /// <summary>
    /// Stops every process, other than this one, whose command line names one of the given exe names.
    /// </summary>
    public static void StopMatching(IEnumerable<string> names, Action<string> log)
    {
        var startInfo = new ProcessStartInfo("ps")
        {
            ArgumentList = { "-axo", "pid=,command=" },
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using var ps = Process.Start(startInfo) ?? throw new IOException("ps could not be started.");
        var lines = ps.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        ps.WaitForExit();
        foreach (var line in lines)
        {
            var parts = line.Trim().Split(' ', 2);
            if (parts.Length < 2 || !int.TryParse(parts[0], out var pid) || pid == Environment.ProcessId) continue;
            // Windows file names ignore case, so the match does too.
            if (!names.Any(name => parts[1].Contains(name, StringComparison.OrdinalIgnoreCase))) continue;
            // The process may have ended since ps listed it.
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
                log("Stopped an earlier client (" + pid + "): " + parts[1]);
            }
            catch { }
        }
    }
}
