/*
 * Builds a fixed-width window with a logo, status line, progress bar and Cancel button, and
 * implements IStudioUi so StudioSession drives it. The constructor reads a year and a place id
 * from the arguments. When the window opens, it tries MacOpenUrl for a place id if none was given,
 * then runs the session with this window and a cancellation token. The Cancel button and closing
 * the window both cancel that token. Every UI method is posted to the UI thread and dropped once
 * _closed is set.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace AlmeTia;

sealed class StudioWindow : Window, IStudioUi
{
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// The token handed to the session; both the Cancel button and OnClosed trip it.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set only in OnClosed; Post, CloseWindow and Dialog read it to drop work aimed at a closed
    /// window.
    /// </summary>
    private bool _closed;

    public bool IsClosed => _closed;

    public StudioWindow(string[] args)
    {
        Title = "LorriLia";
        Width = 400;
        // MinWidth and MaxWidth pin the width at 400 while height follows content, so wrapped
        // status text grows the window downward.
        MinWidth = 400;
        MaxWidth = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        FontFamily = new FontFamily("Inter");

        var logo = new Image
        {
            Width = 200,
            Height = 80,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 8)
        };
        // Each consumer opens its own stream because a using block disposes the first one; if the
        // asset is missing, the window runs without icon or logo.
        try
        {
            using (Stream s = AssetLoader.Open(new Uri("avares://LorriLia/Assets/logo.png")))
                Icon = new WindowIcon(s);
            using (Stream s = AssetLoader.Open(new Uri("avares://LorriLia/Assets/logo.png")))
                logo.Source = new Bitmap(s);
        }
        catch { }

        _status = new TextBlock
        {
            Text = "Preparing LorriLia...",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 4, 20, 8),
            FontSize = 13,
            Foreground = Brushes.Black
        };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18,
            Margin = new Thickness(20, 0, 20, 8) };

        var cancel = new Button
        {
            Content = "Cancel",
            Width = 90,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 16),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // OnClosed cancels again; a second Cancel on the same source has no further effect.
        cancel.Click += (_, _) => { _cancel.Cancel(); Close(); };

        Content = new StackPanel
        {
            Children = { logo, _status, _progress, cancel }
        };

        string year = Program.ResolveYear(args);
        // Each argument containing "://" is parsed, so the last such argument sets place.
        string place = "";
        foreach (var arg in args)
            if (arg.Contains("://", StringComparison.Ordinal))
                place = Program.ParsePlaceId(arg);

        // Once the window is open, pick up a place id from the opened URL
        // (if none came with the arguments), then run the session.
        Opened += async (_, _) =>
        {
            // Fills place only while it is still empty, so an id from the arguments wins; a URL
            // arriving after the session is built changes only this local, not the session's copy.
            MacOpenUrl.Install(url =>
            {
                if (string.IsNullOrEmpty(place))
                    place = Program.ParsePlaceId(url);
            });
            // Polls up to 25 times with 100 ms between tries, about 2.5 s at most; the session
            // then runs even if place is still empty.
            for (int attempt = 0; attempt < 25 && string.IsNullOrEmpty(place); attempt++)
            {
                place = Program.ParsePlaceId(MacOpenUrl.CurrentUrl());
                if (!string.IsNullOrEmpty(place)) break;
                // Resumes on the UI thread, where the window and session are created.
                await Task.Delay(100).ConfigureAwait(true);
            }

            var session = new StudioSession(this, _cancel.Token, year, place);
            await session.RunAsync().ConfigureAwait(true);
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling, so any Post made from cancellation callbacks is discarded.
        _closed = true;
        _cancel.Cancel();
        base.OnClosed(e);
    }

    // IStudioUi
    public void SetTitle(string title)
        => Post(() => Title = title);
    public void SetStatus(string text)
        => Post(() => _status.Text = text);
    public void SetProgress(double? percent)
        => Post(() =>
           {
               // Null switches to an indeterminate bar; otherwise the value is clamped, e.g. 130
               // shows 100 and -5 shows 0.
               if (percent == null)
               {
                   _progress.IsIndeterminate = true;
               }
               else
               {
                   _progress.IsIndeterminate = false;
                   _progress.Value = Math.Clamp(percent.Value, 0, 100);
               }
           });
    public void CloseWindow()
        => Post(() => { if (!_closed) Close(); });

    /// <summary>
    /// ShowInfo and ShowError render the same dialog; note Dialog takes title first.
    /// </summary>
    public Task ShowInfo(string message, string title)
        => Dialog(title, message);

    public Task ShowError(string message, string title)
        => Dialog(title, message);

    // Modal dialogue owned by this window.
    private Task Dialog(string title, string message)
    {
        // A closed window yields an already completed task so an awaiting caller does not hang.
        if (_closed) return Task.CompletedTask;
        // Keeps the caller's continuation from running inline inside the UI callback that
        // completes the task.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var window = new Window
                {
                    Title = title,
                    Width = 440,
                    SizeToContent = SizeToContent.Height,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brushes.White
                };

                var ok = new Button
                {
                    Content = "OK",
                    Width = 88,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(16)
                };
                ok.Click += (_, _) => window.Close();

                window.Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = message,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(16, 16, 16, 0),
                            Foreground = Brushes.Black
                        },
                        ok
                    }
                };

                // Completes when the user presses OK or closes the dialog; any failure reaches the
                // awaiting caller through tcs.
                await window.ShowDialog(this).ConfigureAwait(true);
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private void Post(Action action)
    {
        if (_closed) return;
        // _closed is checked again when the action runs because the window may close between
        // posting and running.
        Dispatcher.UIThread.Post(() => { if (!_closed) action(); });
    }
}
