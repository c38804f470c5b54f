/*
 * Calls WineHost directly, with ordinary programs in Wine's place: the sandbox's Wine for the
 * prefix, /bin/false for a failed prefix setup, and /bin/sh both as processes to stop and as a
 * client whose output is logged. Each prefix test first calls Sandbox.Begin for a fresh data
 * folder.
 */
using System.Diagnostics;
using BriveLix;
using Xunit;

namespace LorriLia.Tests;

public sealed class WineHostTests
{
    [Fact]
    public void EnsurePrefixMakesThePrefixOnce()
    {
        Sandbox.Begin();
        var log = new List<string>();
        var wine = new WineInstallation { FileName = Sandbox.StubWine };

        WineHost.EnsurePrefix(wine, log.Add, CancellationToken.None);
        var linesAfterFirst = log.Count;
        // The second call adds no log line, so the prefix is only made on the first call.
        WineHost.EnsurePrefix(wine, log.Add, CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(AppPaths.WinePrefix, "system.reg")));
        Assert.NotNull(WineHost.WineUserDir());
        Assert.Equal(linesAfterFirst, log.Count);
    }

    [Fact]
    public void EnsurePrefixThrowsWhenWinebootFails()
    {
        Sandbox.Begin();
        // /bin/false exits non-zero at once, and EnsurePrefix must turn that into an IOException.
        var wine = new WineInstallation { FileName = "/bin/false" };

        Assert.Throws<IOException>(() => WineHost.EnsurePrefix(wine, _ => { }, CancellationToken.None));
    }

    [Fact]
    public void StopClientsStopsOnlyProcessesWhoseCommandLineNamesAClient()
    {
        // The trailing ":" keeps the shell from replacing itself with sleep, so its command line stays.
        using var client = Process.Start("/bin/sh", new[] { "-c", "sleep 30; :", "DalratraPlayer2018.exe" });
        // Each shell carries an exe name as $0 in its command line; only the first one matches a
        // client name.
        using var other = Process.Start("/bin/sh", new[] { "-c", "sleep 30; :", "Notepad.exe" });
        var log = new List<string>();
        try
        {
            WineHost.StopClients(log.Add);

            // The stopped shell should exit within five seconds, and its pid should show up in a
            // log line.
            Assert.True(client.WaitForExit(5000));
            Assert.False(other.HasExited);
            Assert.Contains(log, line => line.Contains(client.Id.ToString()));
        }
        finally
        {
            // The other shell is killed here, because StopClients left it running.
            other.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void FlatpakWineGetsItsSettingsAsLeadArgumentsPlainWineAsEnvironment()
    {
        Sandbox.Begin();
        var flatpak = new WineInstallation
        {
            FileName = "flatpak", Flatpak = true, LeadArguments = new[] { "run", "--env=WINEDEBUG=-all", "org.winehq.Wine" }
        };

        // StartInfo only builds the ProcessStartInfo; nothing is started.
        var viaFlatpak = WineHost.StartInfo(flatpak, "game.exe", "--place", "1");
        var plain = WineHost.StartInfo(new WineInstallation { FileName = "/usr/bin/wine" }, "game.exe", "--place", "1");

        // For Flatpak, --env=WINEARCH=win64 goes in just before the last lead argument, and the
        // program's arguments follow.
        Assert.Equal(new[] { "run", "--env=WINEDEBUG=-all", "--env=WINEARCH=win64", "org.winehq.Wine", "game.exe", "--place", "1" },
            viaFlatpak.ArgumentList);
        // Still three: StartInfo builds a new list and leaves the installation's own lead
        // arguments unchanged.
        Assert.Equal(3, flatpak.LeadArguments.Count);
        Assert.False(viaFlatpak.Environment.ContainsKey("WINEPREFIX"));
        Assert.Equal(new[] { "game.exe", "--place", "1" }, plain.ArgumentList);
        // Plain Wine gets WINEPREFIX and WINEARCH through its environment instead.
        Assert.Equal(AppPaths.WinePrefix, plain.Environment["WINEPREFIX"]);
        Assert.Equal("win64", plain.Environment["WINEARCH"]);
    }

    [Fact]
    public async Task StartClientLogsTheTailOfALongOutput()
    {
        Sandbox.Begin();
        var logged = new TaskCompletionSource<string>();
        var script = "echo FIRST-LINE; i=0; while [ $i -lt 500 ]; do echo \"filler line $i\"; i=$((i+1)); done; echo LAST-LINE";

        // /bin/sh as the Wine, -c as the exe and the script as its one argument make this run sh
        // -c with the script.
        using var process = WineHost.StartClient(new WineInstallation { FileName = "/bin/sh" }, "-c",
            Path.GetTempPath(), new[] { script }, line => logged.TrySetResult(line));
        // Only the first log call counts, because TrySetResult ignores any later ones.
        var output = await logged.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.EndsWith("LAST-LINE", output);
        // FIRST-LINE being absent shows that only the tail of the output is logged.
        Assert.DoesNotContain("FIRST-LINE", output);
    }
}
