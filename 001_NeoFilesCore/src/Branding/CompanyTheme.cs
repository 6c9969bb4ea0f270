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
