/*
 * Runs StudioWindow on the headless platform against a fresh sandbox and checks what it leaves
 * behind: its title, launcher.log, the dialogs it opens as owned windows, and whether it closes.
 * Each test waits until the window has closed, which the session does once its dialog is dismissed
 * or the client ends.
 */
using AlmeTia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using BriveLix;
using Xunit;

namespace LorriLia.Tests;

public sealed class StudioWindowTests
{
    /// <summary>
    /// Asks for the 2016 client and place 1818; that client file exists only in tests that call
    /// PutClient.
    /// </summary>
    private const string Link = "dalratra://play?year=2016&placeId=1818";

    [AvaloniaFact]
    public async Task LinkStartsTheYearsClientWithItsPlaceAndClosesWhenItEnds()
    {
        var data = Sandbox.Begin();
        var exe = Sandbox.PutClient(data, "2016", "DalratraPlayer2016.exe");
        var window = new StudioWindow(new[] { Link });
        window.Show();

        // The client's output reaches the log when its stream ends, which may be just after the window closes.
        await Sandbox.Until(() => window.IsClosed && Sandbox.Log(data).Contains("wine stand-in: " + exe + " --place 1818"));

        Assert.Equal("Dalratra 2016", window.Title);
        // Read after the wait, because this line is written before the window closes.
        Assert.Contains("The client exited with code 0", Sandbox.Log(data));
    }

    [AvaloniaFact]
    public async Task NoWineShowsHowToInstallIt()
    {
        var data = Sandbox.Begin();
        Sandbox.PutClient(data, "2016", "DalratraPlayer2016.exe");
        // With DALRATRA_WINE cleared and PATH holding only the sandbox folder, the test expects
        // Find to come back empty.
        Environment.SetEnvironmentVariable("DALRATRA_WINE", null);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", data);
        try
        {
            Assert.Equal(WineHost.MissingWineMessage(), await DialogText(new StudioWindow(new[] { Link })));
        }
        finally
        {
            // Restored so that later tests, which run one at a time, find their programs on PATH
            // again.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task NoPlaceSendsTheUserToTheWebsite()
    {
        Sandbox.Begin();
        // A bare year with no link gives an empty place id, so the session ends at the info
        // dialog.
        Assert.Contains("Dalratra website", await DialogText(new StudioWindow(new[] { "2016" })));
    }

    [AvaloniaFact]
    public async Task AYearWithNoClientOrAMissingClientFileIsNamed()
    {
        var data = Sandbox.Begin();
        // Both windows share one sandbox: 1999 has no exe name, and 2016 has a name but no file
        // yet.
        Assert.Contains("1999", await DialogText(new StudioWindow(new[] { "dalratra://play?year=1999&placeId=1818" })));
        var missing = await DialogText(new StudioWindow(new[] { Link }));
        Assert.Contains("DalratraPlayer2016.exe", missing);
        Assert.Contains(Path.Combine(data, "Clients", "2016"), missing);
    }

    [AvaloniaFact]
    public async Task CancelBeforeTheClientStartsStartsNone()
    {
        var data = Sandbox.Begin();
        Sandbox.PutClient(data, "2016", "DalratraPlayer2016.exe");
        var window = new StudioWindow(new[] { Link });
        window.Show();

        ((StackPanel)window.Content!).Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Sandbox.Until(() => window.IsClosed && Sandbox.Log(data).Contains("Cancelled."));

        // No --place in the log shows that StartClient was never reached.
        Assert.DoesNotContain("--place", Sandbox.Log(data));
        // No error dialog either, because Fail and the catch show nothing once stopped.
        Assert.Empty(window.OwnedWindows);
    }

    // Shows the window, waits for its dialog, dismisses it and returns its text; the window closes after it.
    private static async Task<string> DialogText(StudioWindow window)
    {
        window.Show();
        await Sandbox.Until(() => window.OwnedWindows.Count > 0);
        var dialog = window.OwnedWindows[0];
        // The dialog's content is read as a StackPanel with exactly one TextBlock, the message.
        var text = ((StackPanel)dialog.Content!).Children.OfType<TextBlock>().Single().Text!;
        dialog.Close();
        // Closing the dialog lets the session go on to CloseWindow.
        await Sandbox.Until(() => window.IsClosed);
        return text;
    }
}
