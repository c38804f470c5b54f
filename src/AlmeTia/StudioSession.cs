/*
 * Drives one launch, from the window's year and place id to the client's exit. RunAsync wraps
 * RunStepsAsync: a cancellation while stopped is only logged, any other exception is logged and
 * shown unless stopped, and then the window closes. RunStepsAsync checks the place id, maps the
 * year to an exe name and checks that the file exists. It then finds Wine, prepares the prefix and
 * stops earlier clients on worker threads, checking Stopped after each, and finally starts the
 * client and waits for it. Each step's message also goes to launcher.log in the data folder.
 */
using System.Diagnostics;
using BriveLix;

namespace AlmeTia;

/// <summary>
/// The launcher's whole flow: finds the year's client and Wine, prepares the prefix, starts the client with the place
/// id and waits for it, telling the user through IStudioUi and writing every step to launcher.log.
/// </summary>
internal sealed class StudioSession
{
    // Wine's output pumps log from their own threads, so appends to launcher.log take turns.
    private static readonly object LogLock = new();

    private readonly IStudioUi _ui;
    private readonly CancellationToken _cancellationToken;
    private readonly string _year;
    private readonly string _place;

    public StudioSession(IStudioUi ui, CancellationToken cancellationToken, string year, string place)
    {
        _ui = ui;
        _cancellationToken = cancellationToken;
        _year = year;
        _place = place;
    }

    /// <summary>
    /// True once the token is cancelled or the window is closed; either one silences error dialogs
    /// and makes ThrowIfStopped end the steps.
    /// </summary>
    private bool Stopped => _cancellationToken.IsCancellationRequested || _ui.IsClosed;

    public async Task RunAsync()
    {
        _ui.SetTitle("Dalratra " + _year);
        // The steps below raise this to a third after the prefix, two thirds after earlier clients
        // are stopped, and 100 once the client has started.
        _ui.SetProgress(null);
        try
        {
            // A cancellation thrown while not Stopped fails the filter below, so it falls to the
            // general catch and is shown as an error.
            await RunStepsAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (Stopped)
        {
            Log("Cancelled.");
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            if (!Stopped) await _ui.ShowError(ex.Message, "Dalratra could not start").ConfigureAwait(true);
        }
        // Reached after success, after the error dialog is dismissed, or after a cancellation.
        _ui.CloseWindow();
    }

    private async Task RunStepsAsync()
    {
        Log("Session for the " + _year + " client, place " + (_place.Length > 0 ? _place : "(none)"));
        // With no place id nothing is launched, and the year is not checked at all.
        if (_place.Length == 0)
        {
            await _ui.ShowInfo("To play, press Play on a game on the Dalratra website.", "Dalratra").ConfigureAwait(true);
            return;
        }

        // The names that WineHost.StopClients stops; the 2020 client ships as DalratraPlayer2021.exe.
        var exeName = _year switch
        {
            "2016" => "DalratraPlayer2016.exe",
            "2018" => "DalratraPlayer2018.exe",
            "2020" => "DalratraPlayer2021.exe",
            _ => null
        };
        // A year outside the three, such as 1999 from a link, ends here with its number in the
        // message.
        if (exeName == null)
        {
            await Fail("There is no Dalratra client for " + _year + ". The clients are 2016, 2018 and 2020.");
            return;
        }
        var folder = Path.Combine(AppPaths.DataDir, "Clients", _year);
        var exe = Path.Combine(folder, exeName);
        if (!File.Exists(exe))
        {
            await Fail("The Dalratra " + _year + " client is not installed: " + exeName + " was not found in " + folder + ".");
            return;
        }

        _ui.SetStatus("Looking for Wine...");
        // Find runs on the thread pool; ConfigureAwait(true) brings the rest back to the captured
        // UI context, so the _ui calls stay there.
        var wine = await Task.Run(WineHost.Find).ConfigureAwait(true);
        // Find and StopClients get no token, so a cancel or close during them is only noticed at
        // these checks.
        ThrowIfStopped();
        if (wine == null)
        {
            await Fail(WineHost.MissingWineMessage());
            return;
        }
        Log("Using Wine: " + wine.DisplayName);

        _ui.SetStatus("Preparing Wine. The first start can take a few minutes...");
        await Task.Run(() => WineHost.EnsurePrefix(wine, Log, _cancellationToken)).ConfigureAwait(true);
        ThrowIfStopped();
        _ui.SetProgress(100.0 / 3);

        _ui.SetStatus("Starting Dalratra " + _year + "...");
        await Task.Run(() => WineHost.StopClients(Log)).ConfigureAwait(true);
        ThrowIfStopped();
        _ui.SetProgress(200.0 / 3);

        Log("Starting " + exe + " --place " + _place);
        using Process client = WineHost.StartClient(wine, exe, folder, new[] { "--place", _place }, Log);
        // Set once StartClient returns, before the wait, so a full bar means started, not
        // finished.
        _ui.SetProgress(100);
        _ui.SetStatus("Dalratra " + _year + " is running.");
        // The token ends the wait, not the client: cancelling throws OperationCanceledException
        // here and nothing in this method kills the process.
        await client.WaitForExitAsync(_cancellationToken).ConfigureAwait(true);
        Log("The client exited with code " + client.ExitCode);
    }

    private void ThrowIfStopped()
    {
        // Caught by the Stopped filter in RunAsync, which logs Cancelled. and opens no dialog.
        if (Stopped) throw new OperationCanceledException(_cancellationToken);
    }

    private Task Fail(string message)
    {
        Log(message);
        // Once stopped the message is only logged and no dialog opens.
        return Stopped ? Task.CompletedTask : _ui.ShowError(message, "Dalratra could not start");
    }

    private static void Log(string line)
    {
        lock (LogLock)
        {
            // Created on each call, because DataDir is read anew and may not exist yet on a first
            // run.
            Directory.CreateDirectory(AppPaths.DataDir);
            // Each line starts with the local time to the second and a space.
            File.AppendAllText(Path.Combine(AppPaths.DataDir, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
        }
    }
}
