using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace AlmeTia;

/// <summary>
/// The links that macOS opens the app with, which come as activations rather than as arguments.
/// </summary>
internal static class MacOpenUrl
{
    private static string? _current;

    /// <summary>
    /// The last link opened, or null until one came.
    /// </summary>
    public static string? CurrentUrl() => _current;

    /// <summary>
    /// Hands each link opened from now on to the callback. Does nothing where the platform has no activations (Linux).
    /// </summary>
    public static void Install(Action<string> onUrl)
    {
        if (Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime lifetime) return;
        lifetime.Activated += (_, e) =>
        {
            if (e is ProtocolActivatedEventArgs { Kind: ActivationKind.OpenUri } opened)
            {
                _current = opened.Uri.ToString();
                onUrl(_current);
            }
        };
    }
}
