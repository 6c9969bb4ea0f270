using System.Globalization;
using System.Text.Json;

namespace NeoFiles.Core.Branding;

/// <summary>
/// Data firemního barevného motivu.
/// </summary>
public sealed class CompanyThemeData
{
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>ARGB uint (0xAARRGGBB).</summary>
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}

/// <summary>
/// Theme pack entry with its version, location, SHA-256 hash and size.
/// </summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

/// <summary>
/// Liest Firmen-Motive (theme.json, snake_case wie latest.json) und bildet die Farben des
/// Programm-Motivs auf die Firmenpalette ab.
/// </summary>
public static class CompanyTheme
{
    /// <summary>
    /// version, company_id and colors are required; null when one is missing. Malformed JSON
    /// throws JsonException, a malformed colour FormatException.
    /// </summary>
    public static CompanyThemeData? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version)
            || Str(root, "company_id") is not { Length: > 0 } id
            || !root.TryGetProperty("colors", out var colors) || colors.ValueKind != JsonValueKind.Object)
            return null;
        var map = new Dictionary<string, uint>();
        foreach (var c in colors.EnumerateObject())
            map[c.Name] = c.Value.ValueKind == JsonValueKind.String
                ? ParseColor(c.Value.GetString()!) : throw new FormatException("Ungültige Farbe: " + c.Value.GetRawText());
        return new CompanyThemeData { Version = version, CompanyId = id, CompanyName = Str(root, "company_name") ?? "", Colors = map };
    }

    /// <summary>version, pack_url, sha256 and size are all required; null when one is missing.</summary>
    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version)
            || Str(root, "pack_url") is not { Length: > 0 } url
            || Str(root, "sha256") is not { Length: > 0 } sha
            || !root.TryGetProperty("size", out var s) || !s.TryGetInt64(out var size))
            return null;
        return new CompanyThemeFeed(version, url, sha, size);
    }

    /// <summary>"#AARRGGBB" or "#RRGGBB" (opaque) as 0xAARRGGBB.</summary>
    public static uint ParseColor(string text)
    {
        var hex = text.Trim().TrimStart('#');
        if (hex.Length is not (6 or 8)) throw new FormatException("Ungültige Farbe: " + text);
        var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return hex.Length == 6 ? 0xFF000000 | value : value;
    }

    /// <summary>(From, To) for every colour key both hold with different values.</summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(IReadOnlyDictionary<string, uint> originals, IReadOnlyDictionary<string, uint> colors)
        => originals.Where(o => colors.TryGetValue(o.Key, out var to) && to != o.Value)
                    .Select(o => (o.Value, colors[o.Key])).ToList();

    /// <summary>
    /// An exact From becomes its To; a colour within tolerance (per channel) of a From keeps its
    /// offset from it, moved to To. The alpha of argb is kept; anything else stays unchanged.
    /// </summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int tolerance)
    {
        (uint From, uint To)? best = null;
        int bestDistance = int.MaxValue;
        foreach (var m in map)
        {
            int d = Math.Max(Math.Abs(R(argb) - R(m.From)), Math.Max(Math.Abs(G(argb) - G(m.From)), Math.Abs(B(argb) - B(m.From))));
            if (d <= tolerance && d < bestDistance) { best = m; bestDistance = d; }
        }
        if (best is not { } hit) return argb;
        static uint Clamp(int c) => (uint)Math.Clamp(c, 0, 255);
        return (argb & 0xFF000000)
            | Clamp(R(hit.To) + R(argb) - R(hit.From)) << 16
            | Clamp(G(hit.To) + G(argb) - G(hit.From)) << 8
            | Clamp(B(hit.To) + B(argb) - B(hit.From));
    }

    private static int R(uint c) => (int)(c >> 16) & 0xFF;
    private static int G(uint c) => (int)(c >> 8) & 0xFF;
    private static int B(uint c) => (int)c & 0xFF;

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
