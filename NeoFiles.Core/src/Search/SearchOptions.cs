/*
 * Carries the criteria for a file search as init-only properties with no logic of its own; by
 * default the mask is "*", MaxDepth is int.MaxValue, and files, directories and hidden entries are
 * all included.
 */
namespace NeoFiles.Core.Search;

public sealed class SearchOptions
{
    public List<string> Roots { get; init; } = [];
    /// <summary>Namensmaske(n) oder regulärer Ausdruck, je nach NameIsRegex</summary>
    public string NamePattern { get; init; } = "*";
    public bool NameIsRegex { get; init; }
    public int MaxDepth { get; init; } = int.MaxValue;
    public bool IncludeDirectories { get; init; } = true;
    public bool IncludeFiles { get; init; } = true;
    public bool SearchHidden { get; init; } = true;
    /// <summary>Text in Dateien</summary>
    public string? ContainsText { get; init; }
    public bool TextMatchCase { get; init; }
    public bool TextWholeWord { get; init; }
    public bool TextIsRegex { get; init; }
    public bool TextNegate { get; init; }
    /// <summary>Auch innerhalb von Archiven</summary>
    public bool SearchInArchives { get; init; }
    /// <summary>Kodierung für die Textsuche</summary>
    public System.Text.Encoding? TextEncoding { get; init; }
    /// <summary>
    /// The size and date bounds are nullable, so each one stays unset unless given.
    /// </summary>
    public long? MinSize { get; init; }
    public long? MaxSize { get; init; }
    public DateTime? ModifiedAfter { get; init; }
    public DateTime? ModifiedBefore { get; init; }
    /// <summary>
    /// Defaults to 0, meaning no attribute flags are set.
    /// </summary>
    public FileAttributes AttributesRequired { get; init; }
}
