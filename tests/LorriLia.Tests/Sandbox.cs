using Avalonia.Threading;

namespace LorriLia.Tests;

/// <summary>
/// A fresh data folder for each test, with the Wine stand-in from stubs/ as the launcher's Wine.
/// </summary>
internal static class Sandbox
{
    public static readonly string StubWine = FindStubWine();

    /// <summary>
    /// Points XDG_DATA_HOME at a new folder and DALRATRA_WINE at stubs/wine; returns the launcher's data folder.
    /// </summary>
    public static string Begin()
    {
        var home = Directory.CreateTempSubdirectory("lorrilia-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("DALRATRA_WINE", StubWine);
        Environment.SetEnvironmentVariable("WINE_STUB_SECONDS", "1");
        return Path.Combine(home, "Dalratra");
    }

    /// <summary>
    /// Puts a file where the year's client belongs; returns its path.
    /// </summary>
    public static string PutClient(string dataDir, string year, string exeName)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dataDir, "Clients", year)).FullName;
        var exe = Path.Combine(folder, exeName);
        File.WriteAllText(exe, "");
        return exe;
    }

    public static string Log(string dataDir)
    {
        var log = Path.Combine(dataDir, "launcher.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    /// <summary>
    /// Runs the UI thread's work until the condition holds, failing after 30 seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition never held.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    private static string FindStubWine()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stub = Path.Combine(dir.FullName, "stubs", "wine");
            if (File.Exists(stub)) return stub;
        }
        throw new FileNotFoundException("stubs/wine was not found above the test folder.");
    }
}
