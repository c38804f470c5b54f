namespace BriveLix;

/// <summary>
/// Where the launcher keeps its files. Read anew on each call, so a changed XDG_DATA_HOME takes effect.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// The game's per-user data folder: $XDG_DATA_HOME or ~/.local/share on Linux, ~/Library/Application Support on
    /// macOS, each with Dalratra inside.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalratra");

    public static string WinePrefix => Path.Combine(DataDir, "wine");

    public static string Home() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
