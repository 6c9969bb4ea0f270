/*
 * Orders panel entries with the ".." entry first, then folders ahead of files, and within each
 * group by the chosen column. Ties are broken by name, and descending order reverses only the
 * column step.
 */
using NeoFiles.Core.Model;

namespace NeoFiles.Core.IO;

/// <summary>"..", dann Ordner, dann Dateien – Ordner/Dateien nach der gewaehlten Spalte.</summary>
public sealed class FileEntryComparer(SortColumn column, bool descending, bool natural = true, bool directoriesByName = true) : IComparer<FileEntry>
{
    public SortColumn Column { get; } = column;
    public bool Descending { get; } = descending;
    public bool Natural { get; } = natural;
    public bool DirectoriesByName { get; } = directoriesByName;

    private int CompareNames(string a, string b) => Natural
        ? NaturalComparer.Instance.Compare(a, b)
        : string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);

    public int Compare(FileEntry? x, FileEntry? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        // The parent entry is handled before the folder/file split and before Descending is
        // applied, so it stays on top in both directions.
        if (x.IsParent) return -1;
        if (y.IsParent) return 1;

        if (x.IsDirectory != y.IsDirectory)
            return x.IsDirectory ? -1 : 1;

        // Ordner bei Endung/Groesse nach dem Namen sortieren, immer aufsteigend.
        if (x.IsDirectory && DirectoriesByName && Column is SortColumn.Extension or SortColumn.Size)
            return CompareNames(x.Name, y.Name);

        int byName = Column switch
        {
            SortColumn.Extension => string.Compare(x.Extension, y.Extension, StringComparison.CurrentCultureIgnoreCase),
            SortColumn.Size => x.Size.CompareTo(y.Size),
            SortColumn.Date => x.Modified.CompareTo(y.Modified),
            SortColumn.Attributes => string.CompareOrdinal(x.AttributeText, y.AttributeText),
            _ => CompareNames(x.Name, y.Name),
        };

        // Ties on extension, size, date or attributes fall back to the name. For example, two
        // 10-byte files b.txt and a.txt give a.txt first; the Name column needs no second pass.
        if (byName == 0 && Column != SortColumn.Name)
            byName = CompareNames(x.Name, y.Name);

        // Negation reaches only the column comparison. The earlier returns for nulls, "..", the
        // folder/file split and name-sorted folders keep their order.
        return Descending ? -byName : byName;
    }
}
