/*
 * Plain data holders for comparing two folder trees. SyncItem carries one relative path's sizes
 * and dates from each side, and SyncOptions carries the switches that steer the comparison.
 */
namespace NeoFiles.Core.Sync;

public sealed class SyncItem
{
    public required string RelativePath { get; init; }
    public bool IsDirectory { get; init; }
    public long? LeftSize { get; init; }
    public long? RightSize { get; init; }
    public DateTime? LeftDate { get; init; }
    public DateTime? RightDate { get; init; }
    /// <summary>
    /// State and Action have setters while every other member is init-only, so only these two can
    /// change after an item is built.
    /// </summary>
    public SyncState State { get; set; }
    public SyncAction Action { get; set; }
}

public sealed class SyncOptions
{
    public bool CompareContent { get; init; }                 // CRC vergleichen
    public TimeSpan Tolerance { get; init; } = TimeSpan.FromSeconds(2);
    public bool IgnoreDate { get; init; }                     // nur Name+Größe
    public bool IgnoreHourShift { get; init; }
    public bool Asymmetric { get; init; }                     // Kopier-Parität statt Symmetrie
    public bool Recursive { get; init; } = true;
    public string Mask { get; init; } = "*";
}
