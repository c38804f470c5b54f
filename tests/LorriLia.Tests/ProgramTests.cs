/*
 * Checks the two readers of launch arguments against links, bare arguments and input that must not
 * count.
 */
using AlmeTia;
using Xunit;

namespace LorriLia.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void ResolveYearTakesTheLastYearGivenAndDefaultsToTheNewestClient()
    {
        Assert.Equal("2020", Program.ResolveYear(Array.Empty<string>()));
        Assert.Equal("2020", Program.ResolveYear(new[] { "dalratra://play?placeId=1818" }));
        Assert.Equal("2016", Program.ResolveYear(new[] { "2016" }));
        Assert.Equal("2018", Program.ResolveYear(new[] { "dalratra://play?YEAR=2018&placeId=1818" }));
        Assert.Equal("2016", Program.ResolveYear(new[] { "dalratra://year:2016" }));
        Assert.Equal("2016", Program.ResolveYear(new[] { "dalratra://year/2016/place/1818" }));
        // A later bare year beats an earlier year=, because the last match across all arguments
        // wins.
        Assert.Equal("2018", Program.ResolveYear(new[] { "year=2016", "2018" }));
        // Any four digits count here; turning down years that have no client is StudioSession's
        // job.
        Assert.Equal("1999", Program.ResolveYear(new[] { "1999" }));
        // Neither a bare five-digit argument nor year= with five digits matches, so the default
        // 2020 stays.
        Assert.Equal("2020", Program.ResolveYear(new[] { "20161", "year=20161" }));
    }

    [Fact]
    public void ParsePlaceIdReadsTheDigitsAfterAnyOfItsThreeForms()
    {
        Assert.Equal("1818", Program.ParsePlaceId("dalratra://play?year=2016&placeId=1818&x=1"));
        Assert.Equal("42", Program.ParsePlaceId("dalratra://PLACEID:42"));
        Assert.Equal("7", Program.ParsePlaceId("https://example.invalid/games/place/7/play"));
        // Letters after placeId= give no match, and "" means no place.
        Assert.Equal("", Program.ParsePlaceId("dalratra://play?placeId=abc"));
        Assert.Equal("", Program.ParsePlaceId("dalratra://play?year=2016"));
        Assert.Equal("", Program.ParsePlaceId(null));
    }
}
