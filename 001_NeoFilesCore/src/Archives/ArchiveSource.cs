namespace NeoFiles.Core.Archives;

/// <summary>Der Inhalt eines Archivs als schreibgeschützter Ordner.</summary>
public sealed class ArchiveSource
{
    private static readonly string[] Extensions =
        [".zip", ".7z", ".rar", ".tar", ".tar.gz", ".tgz", ".gz", ".tar.bz2", ".bz2", ".tar.xz", ".xz"];

    /// <summary>By extension: the archive types SharpCompress opens.</summary>
    public static bool IsArchiveFile(string path) =>
        Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
}
