namespace BriveLix;

/// <summary>
/// One Wine that WineHost.Find found: the program to start and what goes before the Windows program's name.
/// </summary>
internal sealed class WineInstallation
{
    public string FileName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Flatpak Wine gets its prefix and settings as --env lead arguments instead of an environment.
    /// </summary>
    public bool Flatpak { get; init; }
    public IReadOnlyList<string> LeadArguments { get; init; } = Array.Empty<string>();
}
