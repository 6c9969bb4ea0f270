/*
 * Tests CompanyTheme parsing of a theme document and an update feed, and its colour map. Parse
 * returns null when version or company_id is missing, throws FormatException for a malformed
 * colour and JsonException for broken JSON. ParseFeed returns null when size is absent. BuildMap
 * and MapColor swap exact or near colours within a tolerance.
 */
using System.Text.Json;
using NeoFiles.Core.Branding;

namespace NeoFiles.Core.Tests;

public class CompanyThemeTests
{
    [Fact]
    public void ParsesThemeAndFeedAndRejectsMissingValues()
    {
        var theme = CompanyTheme.Parse("""
            {"version": 3, "company_id": "acme", "company_name": "Acme GmbH",
             "colors": {"AccentColor": "#FF112233", "TextColor": "#445566"}}
            """);
        Assert.NotNull(theme);
        Assert.Equal((3, "acme", "Acme GmbH"), (theme.Version, theme.CompanyId, theme.CompanyName));
        Assert.Equal(0xFF112233u, theme.Colors["AccentColor"]);
        // A six-digit colour gets opaque alpha, so #445566 becomes 0xFF445566.
        Assert.Equal(0xFF445566u, theme.Colors["TextColor"]);
        Assert.Null(CompanyTheme.Parse("""{"company_id": "acme", "colors": {}}"""));
        Assert.Null(CompanyTheme.Parse("""{"version": 1, "colors": {}}"""));
        // "#12" has too few digits and is rejected rather than padded.
        Assert.Throws<FormatException>(() => CompanyTheme.Parse("""{"version": 1, "company_id": "a", "colors": {"X": "#12"}}"""));
        // A numeric colour value is rejected; colours must be strings.
        Assert.Throws<FormatException>(() => CompanyTheme.Parse("""{"version": 1, "company_id": "a", "colors": {"X": 12345678}}"""));
        Assert.ThrowsAny<JsonException>(() => CompanyTheme.Parse("{not json"));

        var feed = CompanyTheme.ParseFeed("""{"version": 4, "pack_url": "https://x/theme.zip", "sha256": "ab", "size": 1234}""");
        Assert.Equal(new CompanyThemeFeed(4, "https://x/theme.zip", "ab", 1234), feed);
        Assert.Null(CompanyTheme.ParseFeed("""{"version": 4, "pack_url": "https://x/theme.zip", "sha256": "ab"}"""));
    }

    [Fact]
    public void MapsExactAndNearColoursAndKeepsAlpha()
    {
        var map = CompanyTheme.BuildMap(
            new Dictionary<string, uint> { ["AccentColor"] = 0xFF2BE4FF, ["TextColor"] = 0xFFECEAF6, ["LineColor"] = 0xFF3A3458 },
            new Dictionary<string, uint> { ["AccentColor"] = 0xFFFF8000, ["TextColor"] = 0xFFECEAF6, ["OtherColor"] = 0xFF000000 });
        // Only keys both hold, with different values.
        Assert.Equal([(0xFF2BE4FFu, 0xFFFF8000u)], map);

        // An exact match returns the mapped colour unchanged.
        Assert.Equal(0xFFFF8000u, CompanyTheme.MapColor(0xFF2BE4FF, map, 48));
        // Alpha of the input stays; a near colour keeps its offset (-11, -4, -15), clamped to 0..255.
        Assert.Equal(0x80FF8000u, CompanyTheme.MapColor(0x802BE4FF, map, 48));
        // Applying the offset to FF8000 gives FF-11=F4, 80-4=7C, and 00-15 clamped to 00, hence
        // F47C00.
        Assert.Equal(0xFFF47C00u, CompanyTheme.MapColor(0xFF20E0F0, map, 48));
        // Colours outside the tolerance stay.
        Assert.Equal(0xFF102030u, CompanyTheme.MapColor(0xFF102030, map, 48));
    }
}
