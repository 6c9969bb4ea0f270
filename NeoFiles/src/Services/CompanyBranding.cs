/*
 * Adapts the app to a company edition when assembly metadata supplies a company id and an HTTPS
 * feed root. Initialize picks the newest valid theme pack from the disk cache and the embedded
 * resource and stores it in Theme. LoadTheme then loads each XAML theme dictionary and remaps its
 * colors, brushes and drop shadows toward that pack's palette. CheckForUpdateAsync polls the feed,
 * downloads a newer pack, verifies its size and SHA-256 hash, and writes it to the first writable
 * cache directory, where a later Initialize finds it. Cached, embedded and downloaded packs all
 * pass through ReadPack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NeoFiles.Core.Branding;

namespace NeoFiles.Services;

/// <summary>
/// Company edition hooks. Company id and feed come from the assembly metadata; the theme ships
/// embedded, may be replaced by a newer cached update, and is mapped onto the theme dictionaries.
/// </summary>
public static class CompanyBranding
{
    /// <summary>Company identifier, metadata NeoCompanyId.</summary>
    public static string CompanyId { get; } = Metadata("NeoCompanyId");

    /// <summary>HTTPS feed root, metadata NeoCompanyFeed.</summary>
    public static string Feed { get; } = Metadata("NeoCompanyFeed");

    /// <summary>True only when a company id and an HTTPS feed are compiled in.</summary>
    public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

    private const string EmbeddedPack = "NeoCompanyTheme.zip";
    private const string CacheFile = "theme.zip";
    /// <summary>
    /// A single client, with its timeout and user agent, serves every feed request for the life of
    /// the process.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Effective remote theme: the newest of the cached and the embedded one.</summary>
    public static CompanyThemeData? Theme { get; private set; }

    /// <summary>Automatic update source, or null for the unchanged base build.</summary>
    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>Load the remote theme once at startup; a damaged or mismatched pack is ignored.</summary>
    public static void Initialize()
    {
        // In the base build Theme stays null, which makes LoadTheme return dictionaries unchanged.
        if (!IsCompanyBuild) return;
        // OfType drops null results and the highest Version wins. OrderByDescending is stable, so
        // when both packs have equal versions the cached one wins because it is listed first. If
        // both are null, Theme is null.
        Theme = new[] { ReadCache(), ReadEmbedded() }
            .OfType<CompanyThemeData>()
            .OrderByDescending(t => t.Version)
            .FirstOrDefault();
    }

    /// <summary>
    /// Load a XAML theme dictionary and repaint its colors, brushes and drop shadows with the
    /// company theme palette. No-op for the base build.
    /// </summary>
    public static ResourceDictionary LoadTheme(Uri source)
    {
        // The returned dictionary is edited in place. Recipe is a second load from the same source
        // that is only read, so the map is built from unmodified values while the first copy
        // changes.
        ResourceDictionary dictionary = new() { Source = source };
        // A theme with an empty palette is treated like no theme at all.
        if (Theme is not { Colors.Count: > 0 } theme) return dictionary;
        ResourceDictionary recipe = new() { Source = source };
        Dictionary<string, uint> originals = [];
        foreach (string key in recipe.Keys.OfType<string>())
        {
            // Only keys ending in "Color" that hold a Color contribute to the original palette
            // passed to BuildMap.
            if (key.EndsWith("Color", StringComparison.Ordinal) && recipe[key] is Color color)
                originals[key] = ToArgb(color);
        }
        IReadOnlyList<(uint From, uint To)> map = CompanyTheme.BuildMap(originals, theme.Colors);
        List<object> keys = [];
        // Reference equality makes each brush or effect object be recolored once, even when it is
        // reachable from several keys or from inside a DrawingBrush. Without it a shared brush
        // would have the map applied twice.
        HashSet<object> done = new(ReferenceEqualityComparer.Instance);
        foreach (object key in recipe.Keys.Cast<object>().ToList())
        {
            object? value = recipe[key];
            switch (value)
            {
                // Color values are structs, so they are collected here and replaced by assignment
                // in the second pass. Every Color entry is remapped, including keys not ending in
                // "Color".
                case Color: keys.Add(key); break;
                // The object is looked up in the returned dictionary, not in recipe, so the
                // changes land in the copy the caller receives.
                case Brush or DropShadowEffect: Recolor(dictionary[key], map, done); break;
                default: continue;
            }
        }
        foreach (object key in keys)
            if (dictionary[key] is Color color) dictionary[key] = Map(color, map);
        return dictionary;
    }

    /// <summary>Repaint colors that are still live; Freeze() locks them and throws on mutation.</summary>
    private static void Recolor(object? value, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
    {
        // Null values, values already seen and frozen values are all skipped.
        if (value is null || value is Freezable { IsFrozen: true } || !done.Add(value)) return;
        switch (value)
        {
            case SolidColorBrush brush:
                brush.Color = Map(brush.Color, map);
                break;
            case GradientBrush gradient:
                foreach (GradientStop stop in gradient.GradientStops)
                    if (!stop.IsFrozen) stop.Color = Map(stop.Color, map);
                break;
            case DrawingBrush brush:
                RecolorDrawing(brush.Drawing, map, done);
                break;
            case DropShadowEffect effect:
                effect.Color = Map(effect.Color, map);
                break;
        }
    }

    private static void RecolorDrawing(Drawing drawing, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
    {
        switch (drawing)
        {
            // Frozen groups are skipped as a whole. GeometryDrawing needs no frozen check here
            // because Recolor skips frozen brushes itself.
            case DrawingGroup { IsFrozen: false, Children: { } children }:
                foreach (Drawing child in children) RecolorDrawing(child, map, done);
                break;
            case GeometryDrawing geometry:
                Recolor(geometry.Brush, map, done);
                // Pen may be null, and Recolor returns early on a null brush.
                Recolor(geometry.Pen?.Brush, map, done);
                break;
        }
    }

    /// <summary>Newer version number from the feed, or null if up to date or unreachable.</summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild) return null;
        try
        {
            CompanyThemeFeed? feed = CompanyTheme.ParseFeed(await Http.GetStringAsync(Feed + "theme/theme.json", ct));
            // A missing Theme counts as version 0. For example, with Theme at version 3, a feed
            // advertising 3 returns null and a feed advertising 4 continues.
            if (feed is null || feed.Version <= (Theme?.Version ?? 0)) return null;
            CompanyThemeData? cached = ReadCache();
            // A pack that was already downloaded but not yet loaded is reported without fetching
            // it again. For example, cached 4 and feed 4 returns 4.
            if (cached is not null && cached.Version >= feed.Version) return cached.Version;
            byte[] data = await Http.GetByteArrayAsync(feed.PackUrl, ct);
            // Convert.ToHexString emits uppercase, so the hash is compared case-insensitively
            // against the feed value.
            if (data.Length != feed.Size
                || !Convert.ToHexString(SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
            CompanyThemeData? pack = ReadPack(data);
            // The pack's own version must match the one the feed advertised, or it is rejected.
            if (pack is null || pack.Version != feed.Version) return null;
            // Directories are tried in order and the method returns after the first successful
            // write. If every directory fails, control falls through to return null. This method
            // never changes Theme.
            foreach (string dir in CacheDirectories())
                try
                {
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, CacheFile);
                    string tmp = path + ".tmp";
                    await File.WriteAllBytesAsync(tmp, data, ct);
                    // Moving a fully written temp file means ReadCache never sees a half-written
                    // pack.
                    File.Move(tmp, path, overwrite: true);
                    return feed.Version;
                }
                catch (IOException) { /* try the next directory */ }
                catch (UnauthorizedAccessException) { /* same */ }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or FormatException or JsonException or InvalidDataException) { }
        return null;
    }

    /// <summary>
    /// Lazily yields AppPaths.Root first, then a per-user folder under LocalApplicationData.
    /// </summary>
    private static IEnumerable<string> CacheDirectories()
    {
        yield return AppPaths.Root;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalvoVel", "NeoFiles");
    }

    private static CompanyThemeData? ReadCache()
    {
        CompanyThemeData? best = null;
        foreach (string dir in CacheDirectories())
            try
            {
                string path = Path.Combine(dir, CacheFile);
                if (!File.Exists(path)) continue;
                CompanyThemeData? data = ReadPack(File.ReadAllBytes(path));
                // Packs for a different CompanyId are ignored, and the highest version among the
                // directories wins.
                if (data is not null && data.CompanyId == CompanyId && (best is null || data.Version > best.Version)) best = data;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        return best;
    }

    /// <summary>
    /// No CompanyId comparison is made for the embedded pack, unlike ReadCache.
    /// </summary>
    private static CompanyThemeData? ReadEmbedded()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPack);
        if (stream is null) return null;
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return ReadPack(memory.ToArray());
    }

    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Archives over 41,943,040 bytes are refused before opening. Separately, the uncompressed
        // theme.json is capped at 1,048,576 bytes.
        const long Limit = 40L * 1024 * 1024;
        if (data.Length > Limit) return null;
        try
        {
            using ZipArchive archive = new(new MemoryStream(data), ZipArchiveMode.Read);
            ZipArchiveEntry? entry = archive.GetEntry("theme.json");
            if (entry is null || entry.Length > 1024 * 1024) return null;
            using StreamReader reader = new(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch (Exception e) when (e is InvalidDataException or FormatException or JsonException or IOException) { return null; }
    }

    /// <summary>Trimmed value of an AssemblyMetadata attribute of this assembly, or empty.</summary>
    private static string Metadata(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

    private static HttpClient CreateClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NeoFiles/" + version + " (Firmen-Edition)");
        return client;
    }

    /// <summary>
    /// Packs the channels as 0xAARRGGBB, so A=FF, R=12, G=34, B=56 gives 0xFF123456.
    /// </summary>
    private static uint ToArgb(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    private static Color Map(Color c, IReadOnlyList<(uint From, uint To)> map)
    {
        // The byte casts in the next line keep the low 8 bits of each shift, reversing ToArgb.
        uint pixel = CompanyTheme.MapColor(ToArgb(c), map, 48);
        return Color.FromArgb((byte)(pixel >> 24), (byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel);
    }

    private static Brush? MapBrush(Brush brush, IReadOnlyList<(uint From, uint To)> map)
    {
        switch (brush)
        {
            case SolidColorBrush solid:
            {
                SolidColorBrush mapped = new(Map(solid.Color, map)) { Opacity = solid.Opacity };
                mapped.Freeze();
                return mapped;
            }
            case GradientBrush gradient:
            {
                GradientBrush clone = gradient.Clone();
                foreach (GradientStop stop in clone.GradientStops) stop.Color = Map(stop.Color, map);
                clone.Freeze();
                return clone;
            }
            case DrawingBrush drawingBrush:
            {
                DrawingBrush clone = drawingBrush.Clone();
                MapDrawing(clone.Drawing, map);
                clone.Freeze();
                return clone;
            }
            default:
                return null;
        }
    }

    private static void MapDrawing(Drawing drawing, IReadOnlyList<(uint From, uint To)> map)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                foreach (Drawing child in group.Children) MapDrawing(child, map);
                break;
            case GeometryDrawing geometry:
                if (geometry.Brush is not null) geometry.Brush = MapBrush(geometry.Brush, map) ?? geometry.Brush;
                if (geometry.Pen?.Brush is not null) geometry.Pen.Brush = MapBrush(geometry.Pen.Brush, map) ?? geometry.Pen.Brush;
                break;
        }
    }

    private static DropShadowEffect MapEffect(DropShadowEffect e, IReadOnlyList<(uint From, uint To)> map)
    {
        DropShadowEffect clone = e.Clone();
        clone.Color = Map(e.Color, map);
        clone.Freeze();
        return clone;
    }
}
