using System.Diagnostics;

namespace BriveLix;

/// <summary>
/// Finds and drives Wine, the thing the native macOS and Linux client uses to run the Windows-only client builds.
/// </summary>
internal static class WineHost
{
    private static readonly string[] ClientExeNames =
        { "DalratraPlayer2016.exe", "DalratraPlayer2018.exe", "DalratraPlayer2021.exe", "DalratraPlayer.exe", "DevDalratraPlayerBeta.exe", "DalratraVoice.exe" };

    /// <summary>
    /// The search order is DALRATRA_WINE, then PATH, then fixed install locations, then Flatpak.
    /// The first match wins, and null means no Wine was found.
    /// </summary>
    public static WineInstallation? Find()
    {
        var fromEnv = Environment.GetEnvironmentVariable("DALRATRA_WINE");
        if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv))
            return new WineInstallation { FileName = fromEnv, DisplayName = fromEnv };

        foreach (var name in new[] { "wine", "wine64" })
        {
            var onPath = Which(name);
            if (onPath != null) return new WineInstallation { FileName = onPath, DisplayName = onPath };
        }
        foreach (var known in KnownBinaries())
            if (File.Exists(known)) return new WineInstallation { FileName = known, DisplayName = known };

        // For Flatpak, the prefix and Wine settings are passed as --env arguments, so StartInfo
        // sets no environment for it.
        if (Which("flatpak") != null && FlatpakWineInstalled())
            return new WineInstallation
            {
                FileName = "flatpak",
                Flatpak = true,
                DisplayName = "Flatpak Wine",
                LeadArguments = new[]
                {
                    "run", "--filesystem=host", "--env=WINEPREFIX=" + AppPaths.WinePrefix, "--env=WINEDEBUG=-all",
                    "--env=WINEDLLOVERRIDES=mscoree,mshtml=", "org.winehq.Wine"
                }
            };

        return null;
    }

    public static string MissingWineMessage()
    {
        if (OperatingSystem.IsMacOS())
            return "Wine was not found, so the game cannot start yet.\n\nThe 2016, 2018 and 2020 clients are Windows programs. On a Mac, install one of these and open Dalratra again:\n\n" +
                   "  • Whisky (free, works on Apple Silicon and Intel)\n  • CrossOver\n  • Wine 9 or newer, for example: brew install --cask --no-quarantine gcenx/wine/wine-crossover\n\n" +
                   "If Wine is already installed in a custom location, set DALRATRA_WINE to that wine binary.";
        return "Wine was not found, so the game cannot start yet.\n\nThe 2016, 2018 and 2020 clients are Windows programs. Install Wine 9 or newer, then open Dalratra again.\n\n" +
               "  Debian, Ubuntu and Mint:\n    sudo dpkg --add-architecture i386\n    sudo apt update\n    sudo apt install wine\n\n" +
               "  Fedora: sudo dnf install wine\n  Arch: sudo pacman -S wine\n\n" +
               "These clients are 32-bit. Wine 10 can run them directly. If Wine says it cannot run a 32-bit program, also install the 32-bit Wine package (wine32 on Debian and Ubuntu).";
    }

    public static void StopClients(Action<string> log) => ProcessList.StopMatching(ClientExeNames, log);

    /// <summary>
    /// Creates the Wine prefix on first use. Wineboot is slow (up to a couple of minutes) and prints a lot of
    /// fixme noise even when it succeeds, so its output is read to keep the pipes from filling up.
    /// </summary>
    public static void EnsurePrefix(WineInstallation wine, Action<string> log, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.WinePrefix);
        var systemRegistry = Path.Combine(AppPaths.WinePrefix, "system.reg");
        // An existing system.reg means the prefix is already set up, so later calls return at
        // once.
        if (File.Exists(systemRegistry)) return;

        log("Creating a Wine prefix at " + AppPaths.WinePrefix);
        var startInfo = StartInfo(wine, "wineboot", "--init");
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using var process = Process.Start(startInfo) ?? throw new IOException("Wine could not be started.");
        // Both pipes are read before waiting, so a chatty wineboot cannot block on a full pipe
        // while this waits for it to exit.
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        // The limit is 180,000 ms, or three minutes. On timeout the whole process tree is killed
        // so no half-started Wine processes stay behind.
        if (!process.WaitForExit(180_000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("Wine took too long to set up its prefix.");
        }
        // The token reaches only the reads. Cancelling does not stop wineboot, and it is checked
        // only after wineboot has exited.
        cancellationToken.ThrowIfCancellationRequested();
        var output = (stdout.GetAwaiter().GetResult() + "\n" + stderr.GetAwaiter().GetResult()).Trim();
        // Only the last 2000 characters are logged.
        if (output.Length > 0) log("wineboot: " + (output.Length > 2000 ? output[^2000..] : output));
        // An exit code of 0 is not enough. system.reg must also exist, because that file is the
        // ready marker checked here and in StartInfo.
        if (process.ExitCode != 0 || !File.Exists(systemRegistry))
            throw new IOException("Wine could not create a prefix for the Dalratra client.\n\n" + MissingWineMessage());
    }

    public static Process StartClient(WineInstallation wine, string exePath, string workingDirectory,
        IReadOnlyList<string> arguments, Action<string> log)
    {
        var startInfo = StartInfo(wine, exePath, arguments.ToArray());
        startInfo.WorkingDirectory = workingDirectory;
        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardOutput = true;
        // The caller owns the returned process. The two pumps run in the background and end when
        // the client closes its output.
        var process = Process.Start(startInfo) ?? throw new IOException("Wine could not start the Dalratra client.");
        Pump(process.StandardOutput, log);
        Pump(process.StandardError, log);
        return process;
    }

    public static ProcessStartInfo StartInfo(WineInstallation wine, string windowsProgram, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = wine.FileName,
            UseShellExecute = false,
            WorkingDirectory = AppPaths.DataDir
        };
        var prefixReady = File.Exists(Path.Combine(AppPaths.WinePrefix, "system.reg"));
        // This works on a copy, so the insert never changes the installation's shared
        // LeadArguments.
        var lead = wine.LeadArguments.ToList();
        // The Flatpak options have to come before the application id, which is the last lead
        // argument, so WINEARCH is inserted just ahead of it.
        if (wine.Flatpak && !prefixReady && lead.Count > 0)
            lead.Insert(lead.Count - 1, "--env=WINEARCH=win64");
        foreach (var argument in lead) startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add(windowsProgram);
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        if (!wine.Flatpak)
        {
            startInfo.Environment["WINEPREFIX"] = AppPaths.WinePrefix;
            // Wine would otherwise throw fixme noise, and a dialog for every missing .NET stub some client ships.
            startInfo.Environment["WINEDEBUG"] = "-all";
            startInfo.Environment["WINEDLLOVERRIDES"] = "mscoree,mshtml=";
            // WINEARCH is set only while the prefix does not exist yet, because it only matters
            // when the prefix is created.
            if (!prefixReady) startInfo.Environment["WINEARCH"] = "win64";
        }
        return startInfo;
    }

    /// <summary>
    /// The drive_c/users/&lt;name&gt; folder of the Wine prefix, where the clients keep their logins and per-user
    /// state. Null when the prefix has not been created yet or no such folder exists.
    /// </summary>
    public static string? WineUserDir()
    {
        var users = Path.Combine(AppPaths.WinePrefix, "drive_c", "users");
        if (!Directory.Exists(users)) return null;
        // This returns the first folder other than Public. If there are several user folders, the
        // one returned depends on directory listing order.
        foreach (var directory in Directory.GetDirectories(users))
            if (!Path.GetFileName(directory).Equals("Public", StringComparison.OrdinalIgnoreCase))
                return directory;
        return null;
    }

    private static void Pump(StreamReader reader, Action<string> log)
    {
        // Wine writes a constant stream of "fixme" lines. Nothing here needs them, but leaving a pipe unread can
        // stall the child, so they are drained and only the tail is reported for diagnosis.
        _ = Task.Run(async () =>
        {
            var kept = new System.Text.StringBuilder();
            var buffer = new char[2048];
            try
            {
                while (true)
                {
                    var read = await reader.ReadAsync(buffer);
                    if (read <= 0) break;
                    // At most 4000 characters are kept, the last ones read: each read is appended and
                    // the oldest characters past 4000 are dropped.
                    kept.Append(buffer, 0, read);
                    if (kept.Length > 4000) kept.Remove(0, kept.Length - 4000);
                }
            }
            catch { }
            // The log call runs once, after the stream ends or fails, not line by line.
            if (kept.Length > 0) log(kept.ToString().Trim());
        });
    }

    private static IEnumerable<string> KnownBinaries()
    {
        var home = AppPaths.Home();
        var paths = new List<string>
        {
            "/opt/homebrew/bin/wine",
            "/usr/local/bin/wine",
            "/usr/bin/wine",
            "/Applications/CrossOver.app/Contents/SharedSupport/CrossOver/bin/wine",
        };
        paths.Add(Path.Combine(home, "Applications", "CrossOver.app", "Contents", "SharedSupport", "CrossOver", "bin", "wine"));
        paths.Add("/Applications/Whisky.app/Contents/Resources/Libraries/Wine/bin/wine64");
        paths.Add("/Applications/Whisky.app/Contents/Resources/Wine/bin/wine64");
        paths.Add("/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine");
        paths.Add("/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine64");
        paths.Add("/usr/local/opt/game-porting-toolkit/bin/wine64");
        return paths;
    }

    private static bool FlatpakWineInstalled()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "flatpak",
                ArgumentList = { "info", "org.winehq.Wine" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            if (process == null) return false;
            // If flatpak info runs longer than 8 seconds, Flatpak Wine is treated as missing.
            if (!process.WaitForExit(8000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static string? Which(string name)
    {
        // An unset or empty PATH gives no candidates, so the result is null.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
