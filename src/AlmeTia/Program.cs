using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;

namespace AlmeTia;

/// <summary>
/// The start, and the reading of the game's links and arguments.
/// </summary>
internal static class Program
{
    // The window asks for "Inter", which is seldom installed, so the bundled Inter is also the fallback it gets.
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// The digits after placeId=, placeid: or place/ in any case; "" when there are none or no URL came yet.
    /// </summary>
    public static string ParsePlaceId(string? url)
    {
        var match = Regex.Match(url ?? "", @"(?:placeid[=:]|place/)(\d+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// The client's year: an argument that is a four-digit year by itself, or year=, year: or year/ with one inside an
    /// argument. The last one wins; 2020, the newest client, when none is given.
    /// </summary>
    public static string ResolveYear(string[] args)
    {
        var year = "2020";
        foreach (var arg in args)
            foreach (Match match in Regex.Matches(arg, @"^(\d{4})$|year[=:/](\d{4})(?!\d)", RegexOptions.IgnoreCase))
                year = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        return year;
    }
}
